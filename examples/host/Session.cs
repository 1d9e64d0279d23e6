/*
 * Runs the built Camerium mod outside the game from a text script. The constructor loads
 * Camerium.dll from the host's folder, initialises it, builds the player rig and raises a level
 * load. Run then turns each line into input on that rig, on the keyboard or in the menu, followed
 * by frames. Every input command ends by running at least one frame through Frames, which steps
 * the mod by a fixed 1/60 s and, in real-time mode, sleeps to hold that pace. Grab and Poke work
 * on the mod's device, so they fail until it exists, and Poke uses the hand that is not holding
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Camerium.Host
{
    /// <summary>
    /// The game's and MelonLoader's part: the built mod loaded and started on a stand-in player,
    /// frames run at 60 per second, and the commands of PLAN.md ("The start") fed in one a line.
    /// </summary>
    public sealed class Session
    {
        public MelonMod Mod;
        public PlayerRig Rig;

        readonly TextWriter _out;
        /// <summary>
        /// When false, frames run as fast as they can. When true, Frames sleeps to hold 60 per
        /// second.
        /// </summary>
        readonly bool _realTime;
        /// <summary>
        /// Started once for the whole session; each call of Frames measures its own pacing against
        /// it.
        /// </summary>
        readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// _heldRight is the hand of the last grab that took, and Poke reads it. _quit lets
        /// OnApplicationQuit run at most once.
        /// </summary>
        bool _heldRight, _quit;

        public Session(TextWriter output, bool realTime)
        {
            _out = output;
            _realTime = realTime;
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            // A missing Camerium.dll in the host's folder throws here, so no session is made.
            var assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Camerium.dll"));
            Mod = MelonHost.Load(assembly);
            Mod.OnInitializeMelon();
            Rig = PlayerRig.Build();
            // Raised after initialisation and after the rig is built. The level command raises the
            // same title again.
            Hooking.RaiseLevelLoaded(new LevelInfo { title = "Host" });
        }

        public void Frames(int n)
        {
            // Paced from the start of this run of frames, so time spent waiting for the next
            // command is not caught up with a burst of frames.
            var start = _clock.Elapsed;
            for (int i = 1; i <= n; i++)
            {
                MelonHost.RunFrame(Mod, 1f / 60f);
                if (!_realTime) continue;
                // Frame i is due i/60 s after start. If the first two frames took 10 ms, frame 2
                // is due at 33.3 ms and the loop sleeps about 23 ms. A frame already late gets a
                // negative wait and no sleep.
                var wait = start + TimeSpan.FromSeconds(i / 60.0) - _clock.Elapsed;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
        }

        public void Quit()
        {
            // Later calls return here, so the mod's quit callback runs once even if both the quit
            // command and the host call this.
            if (_quit) return;
            _quit = true;
            Mod.OnApplicationQuit();
        }

        /// <summary>Runs one command; false once it was quit.</summary>
        public bool Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped and count as success.
            if (line.Length == 0 || line.StartsWith("#")) return true;
            // a[0] always exists because the trimmed line is not empty. rest is all the text after
            // the command word with its inner spaces kept, so menu paths and file names may hold
            // spaces.
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = line.Substring(a[0].Length).Trim();
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    // Arguments are read by position. A missing one throws
                    // IndexOutOfRangeException and a bad number throws FormatException, and both
                    // are caught below. For example, "hold K 30" holds key K for 30 frames and
                    // then runs one frame with it released.
                    case "frames": Frames(Int(a, 1)); break;
                    case "key": Hold(a[1], 1); break;
                    case "hold": Hold(a[1], Int(a, 2)); break;
                    case "sticks": Sticks(Int(a, 1)); break;
                    case "menu": MenuCommand(rest); break;
                    case "dialog": BoneLib.BoneMenu.Menu.Answer(Side(a, "yes", "no")); break;
                    case "grab": Grab(Side(a, "right", "left")); break;
                    case "release": Rig.ControllerOf(Side(a, "right", "left")).GripForce = 0f; Frames(1); break;
                    case "poke": Poke(a[1]); break;
                    case "walk": Rig.Walk(Float(a, 1), Float(a, 2)); Frames(1); break;
                    case "turn": Rig.Turn(Float(a, 1)); Frames(1); break;
                    // Unload comes before load, as in a level change.
                    case "level": Hooking.RaiseLevelUnloaded(); Hooking.RaiseLevelLoaded(new LevelInfo { title = "Host" }); break;
                    case "status": Status(); break;
                    case "screen": GUI.SaveScreen(rest); _out.WriteLine("screen saved to " + Path.GetFullPath(rest)); break;
                    case "quit": Quit(); return false;
                    default: throw new ArgumentException("unknown command");
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A wrong menu path makes Page.Find throw KeyNotFoundException with the path as
                // its message, so it prints "not found: " followed by the path.
                string why = e is IndexOutOfRangeException ? "missing argument" : e is KeyNotFoundException ? "not found: " + e.Message : e.Message;
                _out.WriteLine($"error: {line}: {why}");
            }
            return true;
        }

        /// <summary>
        /// The invariant culture makes "0.5" parse the same under every system locale.
        /// </summary>
        static int Int(string[] a, int i) => int.Parse(a[i], CultureInfo.InvariantCulture);
        static float Float(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);

        static bool Side(string[] a, string yes, string no)
        {
            // The first word gives true and the second gives false, ignoring case. Anything else,
            // or no word, throws: "grab" alone reports "say right or left".
            if (a.Length > 1 && a[1].Equals(yes, StringComparison.OrdinalIgnoreCase)) return true;
            if (a.Length > 1 && a[1].Equals(no, StringComparison.OrdinalIgnoreCase)) return false;
            throw new ArgumentException($"say {yes} or {no}");
        }

        void Hold(string key, int n)
        {
            var k = Keyboard.current.Keys[key];
            // The key stays down for n frames, then one more frame runs with it up so the mod sees
            // the release.
            k.Set(true); Frames(n); k.Set(false); Frames(1);
        }

        void Sticks(int n)
        {
            // Both thumbsticks are pressed together for n frames, then let go for one frame.
            Rig.LeftController.ThumbStickDown = Rig.RightController.ThumbStickDown = true;
            Frames(n);
            Rig.LeftController.ThumbStickDown = Rig.RightController.ThumbStickDown = false;
            Frames(1);
        }

        void MenuCommand(string text)
        {
            // With "A/B = 2" the path is "A/B" and the text "2" goes to the element. A bare path
            // presses a button, or for a page prints the names of its elements.
            int eq = text.IndexOf('=');
            var el = Page.Root.Find((eq < 0 ? text : text.Substring(0, eq)).Trim());
            if (eq >= 0) el.SetFromText(text.Substring(eq + 1).Trim());
            else if (el is FunctionElement f) f.Press();
            else if (el is Page p) _out.WriteLine(string.Join(" | ", p.Elements.Select(e => e.ElementName)));
            else throw new ArgumentException(el.ElementName + " is not a button; set it with = VALUE");
        }

        /// <summary>
        /// Device.Root is null until the mod's device exists, so Grab and Poke stop with this
        /// message rather than a null reference.
        /// </summary>
        static Transform DeviceRoot() => Device.Root != null ? Device.Root.transform : throw new InvalidOperationException("no device: turn the camera on first");

        void Grab(bool right)
        {
            var device = DeviceRoot();
            var c = Rig.ControllerOf(right);
            // The hand goes to a fixed point in the device's local space, mirrored in x for the
            // left hand.
            Rig.HandOf(right).transform.position = device.TransformPoint(new Vector3(right ? 0.205f : -0.205f, 0f, 0.004f));
            // The grab needs a rising edge of the grip, so the hand arrives open.
            c.GripForce = 0f; Frames(1);
            c.GripForce = 1f; Frames(1);
            // _heldRight changes only when the grab took, so a failed grab keeps the earlier hand.
            if (Device.Held) _heldRight = right;
        }

        void Poke(string id)
        {
            var item = FaceLayout.Items.FirstOrDefault(i => i.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (item.Id == null) throw new ArgumentException("no key " + id + "; keys: " + string.Join(" ", FaceLayout.Items.Select(i => i.Id)));
            var device = DeviceRoot();
            // The left hand pokes when the right hand holds the device, and the right hand in
            // every other case.
            bool right = !(Device.Held && _heldRight);
            var hand = Rig.HandOf(right).transform;
            var tip = Rig.Avatar.animator.GetBoneTransform(right ? HumanBodyBones.RightIndexDistal : HumanBodyBones.LeftIndexDistal);
            // Key tops are at local z -0.0215 and the face looks toward -z; the mod measures depth
            // in local units times the device scale (at least 0.4).
            float scale = Mathf.Max(0.4f, device.localScale.x);
            // The target is the centre of the key's rectangle, on the plane of the key tops.
            var top = new Vector3((item.X0 + item.X1) / 2f, (item.Y0 + item.Y1) / 2f, -0.0215f);
            void Reach(float back, int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    // The finger points straight into the face, as a person pokes a key.
                    hand.rotation = device.rotation;
                    // Moving the hand by the gap between the target and the fingertip puts the
                    // fingertip on the target, measured from where the tip is on each frame.
                    // Dividing back by scale means the finger stops 0.05 local units in front of
                    // the top at scale 1, and 0.025 at scale 2.
                    hand.position += device.TransformPoint(top - new Vector3(0f, 0f, back / scale)) - tip.position;
                    Frames(1);
                }
            }
            // 36 frames in all. The 6 press frames last 100 ms at 60 per second, longer than the
            // 35 ms a key needs, and the 20 frames after them last 333 ms, longer than the 0.3 s
            // cooldown.
            Reach(0.05f, 10);   // arm in front of the key
            Reach(0f, 6);       // press: the key wants 35 ms under the finger
            Reach(0.05f, 20);   // pull back and wait out the 0.3 s cooldown
        }

        void Status()
        {
            // Only reads state and runs no frame. The camera and device lines are left out while
            // those objects are null.
            var s = Core.S;
            var cam = CameraRig.Cam;
            _out.WriteLine($"camera {(s.Enabled ? "on" : "off")}, mode {s.Mode}, look {EffectProfile.Get(s.Effect).Name}");
            if (cam != null)
                _out.WriteLine($"camera position {cam.transform.position}, rotation {cam.transform.eulerAngles}, fov {cam.fieldOfView.ToString("0.0", CultureInfo.InvariantCulture)}");
            _out.WriteLine($"render {(CameraRig.RT != null ? CameraRig.RT.width + "x" + CameraRig.RT.height : "none")}, recording {CameraRig.Recording}");
            if (Device.Root != null)
                _out.WriteLine($"device position {Device.Root.transform.position}, rotation {Device.Root.transform.eulerAngles}, held {Device.Held}");
        }
    }
}
