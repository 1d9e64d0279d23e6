using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The mod keeps its state in statics, as MelonLoader runs one copy of it: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Camerium.Tests
{
    /// <summary>
    /// The host's part for the tests: the mod loaded once through the stand-in loader on a
    /// stand-in player rig, frames run at 60 per second, and a reset between tests.
    /// </summary>
    public static class Harness
    {
        public static MelonMod Mod;
        public static PlayerRig Rig;
        public static string UserData;
        public static Host.Session Session;

        /// <summary>Loads and starts the mod through MelonLoader's stand-in, as the game does.</summary>
        public static MelonMod Load()
        {
            var mod = MelonHost.Load(typeof(Core).Assembly);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>A loaded mod with the camera off, default settings, a fresh rig and no notifications.</summary>
        public static void Reset()
        {
            if (Mod == null)
            {
                UserData = Path.Combine(Path.GetTempPath(), "camerium-tests-" + Environment.ProcessId);
                Directory.CreateDirectory(UserData);
                MelonEnvironment.UserDataDirectory = UserData;
                Session = new Host.Session(TextWriter.Null, false);
                Mod = Session.Mod;
                Rig = Session.Rig;
            }
            if (Core.S.Enabled) Actions.ToggleCamera();
            Frames(1);
            if (Rig != null) UnityEngine.Object.Destroy(Rig.Root);
            Rig = PlayerRig.Build();
            Session.Rig = Rig;
            Core.S = new Settings();
            BoneLib.Hooking.RaiseLevelLoaded(new BoneLib.LevelInfo { title = "Test" });
            Keyboard.current = new Keyboard();
            Notifier.Sent.Clear();
        }

        public static void Frames(int n) => Session.Frames(n);

        /// <summary>Presses a key for one frame.</summary>
        public static void Key(string name) => Run("key " + name);

        /// <summary>Runs one command of the start (examples/host), e.g. "grab right".</summary>
        public static void Run(string command) => Session.Run(command);

        public static Element Menu(string path) => Page.Root.Find(path);
        public static void Press(string path) => ((FunctionElement)Menu(path)).Press();
        public static void Set(string path, string value) => Menu(path).SetFromText(value);

        public static string LastNotification => Notifier.Sent.Count == 0 ? null : Notifier.Sent.Last().Title + ": " + Notifier.Sent.Last().Message;

        /// <summary>
        /// What HudLayout draws, read off a canvas of the test's own: the overlay keeps its text
        /// in textures drawn with the placeholder glyphs, so the words can't be read there.
        /// </summary>
        public sealed class TextCanvas : IHudCanvas
        {
            public readonly List<string> Texts = new List<string>();
            public int Boxes;
            public float Aspect => 4f / 3f;
            public bool Osd { set { } }
            public void Box(float x, float y, float w, float h, Color c) => Boxes++;
            public void Dot(float x, float y, float size, Color c) { }
            public void Text(float x, float y, string s, float size, Color c, TextAnchor anchor = TextAnchor.UpperLeft)
            {
                if (!string.IsNullOrEmpty(s)) Texts.Add(s);
            }
        }

        public static TextCanvas Hud(EffectProfile fx)
        {
            var c = new TextCanvas();
            HudLayout.Draw(c, fx);
            return c;
        }

        /// <summary>The two points are within tol metres of each other.</summary>
        public static void Near(Vector3 want, Vector3 got, float tol = 1e-3f, string what = "point") =>
            Assert.True(Vector3.Distance(want, got) < tol, $"{what} at {got}, want {want}");

        /// <summary>The child of t with the name; fails when there is none or several.</summary>
        public static Transform Child(Transform t, string name) =>
            Enumerable.Range(0, t.childCount).Select(t.GetChild).Single(c => c.name == name);

        public static void CameraOn()
        {
            Key("F6");
            Frames(2);
        }
    }
}
