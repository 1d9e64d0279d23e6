using System;
using System.IO;

namespace Camerium.Host
{
    /// <summary>dotnet run --project examples/host [-- SCRIPT]: the commands come from SCRIPT or standard input.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            var session = new Session(Console.Out, realTime: true);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // A script's commands are echoed so the output reads as a transcript.
                if (args.Length > 0 && line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Console.WriteLine("> " + line.Trim());
                if (!session.Run(line)) break;
            }
            session.Quit();
            return 0;
        }
    }
}
