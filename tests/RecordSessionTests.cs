using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Camerium.Media;
using Xunit;

namespace Camerium.Tests
{
    public class RecordSessionTests
    {
        // At 30 fps, frames stamped at slots 0, 1, 1 and 4: the second 1 comes too early for a
        // slot already written and is dropped; the gap before 4 repeats slot 1 twice, so the
        // file holds 5 frames.
        [Fact]
        public void LateStampsRepeatEarlyStampsDrop()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "camerium-" + Guid.NewGuid())).FullName;
            try
            {
                var file = Path.Combine(dir, "t.mp4");
                var s = new RecordSession(file, 64, 48, 30, 1000000, false, false, 1f, 1f);
                Assert.True(s.Start(), s.Error);
                foreach (var slot in new[] { 0, 1, 1, 4 })
                    s.PushFrame(s.Rent(), TimeSpan.FromSeconds(slot / 30.0).Ticks);
                s.Stop();
                for (var i = 0; i < 1000 && !s.Finished; i++)
                    Thread.Sleep(10);
                Assert.Null(s.Error);
                Assert.Equal((5, 1), (s.FramesWritten, s.FramesDropped));
                var probe = Process.Start(new ProcessStartInfo("ffprobe",
                    $"-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 \"{file}\"")
                    { RedirectStandardOutput = true });
                Assert.Equal("5", probe.StandardOutput.ReadToEnd().Trim());
                Assert.Equal(new[] { file }, Directory.GetFiles(dir)); // no temporary file left
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
