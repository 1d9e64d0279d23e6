// Stand-in for MelonLoader (MelonLoader, MelonLoader.Utils) as the Camerium mod and its host use
// it. Not MelonLoader's code: the mod base class, a logger that prints with its level, the
// UserData folder, and a loader that finds a mod by its MelonInfo and runs frames.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name;
        }
        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        /// <summary>Every line any logger printed, for the host and tests to read back.</summary>
        public static event Action<string> Printed;

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Print(txt);
            public void Msg(object obj) => Print(obj?.ToString());
            public void Warning(string txt) => Print("[WARNING] " + txt);
            public void Error(string txt) => Print("[ERROR] " + txt);
            void Print(string txt)
            {
                var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{_name}] {txt}";
                Console.WriteLine(line);
                Printed?.Invoke(line);
            }
        }
    }

    /// <summary>Finds a mod in an assembly and runs its frames, as MelonLoader does inside the game.</summary>
    public static class MelonHost
    {
        /// <summary>Creates the mod that the assembly's MelonInfo names and gives it its logger.</summary>
        public static MelonMod Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            return mod;
        }

        /// <summary>
        /// One frame of dt seconds: the clocks advance, then OnUpdate, OnLateUpdate, the
        /// before-render callbacks, the camera renders and OnGUI as a Repaint; the keys latch last.
        /// </summary>
        public static void RunFrame(MelonMod mod, float dt)
        {
            Time.Advance(dt);
            mod.OnUpdate();
            mod.OnLateUpdate();
            BeforeRenderHelper.Invoke();
            Camera.RenderAll();
            GUI.BeginFrame();
            Event.current = new Event { type = EventType.Repaint };
            mod.OnGUI();
            Event.current = null;
            UnityEngine.InputSystem.Keyboard.current?.EndFrame();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>UserData under the working folder; a test may point it elsewhere.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}
