/*
 * Runs a camera mod inside MelonLoader: OnInitializeMelon loads and migrates the shared Settings
 * in Core.S, forces the camera off, subscribes level hooks and builds the menu. Each frame,
 * OnUpdate counts down a debounced settings save and polls keyboard and controller shortcuts,
 * OnLateUpdate drives CameraRig, and OnGUI draws the Hud. Actions holds the commands that
 * shortcuts call. Each command changes Core.S, tells CameraRig or the menu, and usually schedules
 * a save through Core.Changed.
 */
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.InputSystem;

// MelonLoader finds the mod by this attribute and creates Core.
[assembly: MelonInfo(typeof(Camerium.Core), "Camerium", "1.0.0", "Camerium")]

namespace Camerium
{
    public class Core : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon and null before then, which is why Notify uses Log?.
        /// </summary>
        public static MelonLogger.Instance Log;
        public static Settings S = new Settings();
        /// <summary>
        /// A value of -1 means no save is pending. Changed sets it to 1.5 and OnUpdate saves once
        /// it crosses zero, so a burst of changes gives one write 1.5s after the last of them.
        /// </summary>
        static float _saveTimer = -1f;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            S = Settings.Load("settings") ?? new Settings();
            // Migrations run in order: a version-2 file passes both steps and ends at Eyes with
            // version 4, while a version-3 file only gets the second step.
            if (S.ConfigVersion < 3) { S.HeadMount = HeadMount.Forehead; S.ConfigVersion = 3; }
            if (S.ConfigVersion < 4) { S.HeadMount = HeadMount.Eyes; S.ConfigVersion = 4; }
            S.Enabled = false;                                          // never auto-open on launch

            Hooking.OnLevelLoaded   += l => CameraRig.OnLevelLoaded();
            // Recording is stopped before the rig is reset for the level change.
            Hooking.OnLevelUnloaded += () => { CameraRig.StopRecording(); CameraRig.OnLevelLoaded(); };

            Menu.Build();
            CameraRig.HookBeforeRender();
            Log.Msg("Camerium loaded. Open BoneMenu > Camerium.");
        }

        public static void Changed() { _saveTimer = 1.5f; }

        public override void OnUpdate()
        {
            // Unscaled time lets the countdown run even when the game's time scale is zero.
            if (_saveTimer > 0f) { _saveTimer -= Time.unscaledDeltaTime; if (_saveTimer <= 0f) S.Save("settings"); }
            // Errors are swallowed every frame; only the keyboard block below turns itself off.
            try { Shortcuts(); } catch { }
        }

        public override void OnLateUpdate()
        {
            try { CameraRig.LateUpdate(); }
            catch (System.Exception e) { Log.Error("Camera update: " + e.Message); }
        }

        public override void OnGUI()
        {
            try { Hud.Draw(); } catch { }
        }

        public override void OnApplicationQuit()
        {
            Recorder.Shutdown();
            S.Save("settings");
        }

        // ---------- shortcuts -------------------------------------------------
        static bool _kbFailed;

        static void Shortcuts()
        {
            if (S.KeyboardShortcuts && !_kbFailed)
            {
                // Wrapped separately with its own kill-switch: a controller hiccup (Player.*Controller
                // can be transiently null) must never switch the *keyboard* off, and vice versa.
                try
                {
                    var kb = Keyboard.current;
                    if (kb != null)
                    {
                        if (kb.f6Key.wasPressedThisFrame)   Actions.ToggleCamera();
                        if (kb.f7Key.wasPressedThisFrame)   Actions.NextMode();
                        if (kb.f8Key.wasPressedThisFrame)   Actions.NextEffect();
                        if (kb.f9Key.wasPressedThisFrame)   CameraRig.TakePhoto();
                        if (kb.f10Key.wasPressedThisFrame)  CameraRig.ToggleRecording();
                        if (kb.f5Key.wasPressedThisFrame)   Actions.CycleDesktop();
                        // Zoom is multiplicative per frame: at 60 fps the factor is about 1.025,
                        // and PageDown divides by the same factor, so equal holds cancel out;
                        // SetZoom clamps the result.
                        if (kb.pageUpKey.isPressed)         Actions.ZoomBy(1f + Time.unscaledDeltaTime * 1.5f);
                        if (kb.pageDownKey.isPressed)       Actions.ZoomBy(1f / (1f + Time.unscaledDeltaTime * 1.5f));
                        if (kb.homeKey.wasPressedThisFrame) Actions.SetZoom(1f);
                        if (kb.endKey.wasPressedThisFrame)  CameraRig.PlaceTripod();
                        if (kb.f4Key.wasPressedThisFrame)   Device.Summon();
                    }
                }
                catch (System.Exception e)
                {
                    _kbFailed = true;                       // only the keyboard path disables itself
                    Log.Warning("Keyboard shortcuts disabled: " + e.Message);
                }
            }

            // Both thumbstick buttons: a hold of more than 0.8s toggles recording,
            // a shorter press takes a photo.
            if (S.ControllerShortcuts && Player.ControllersExist)
            {
                var l = Player.LeftController; var r = Player.RightController;
                // Returning here skips the release branch, so a hold timer survives frames with
                // null controllers.
                if (l == null || r == null) return;   // controllers transiently null: no tick, no edge
                if (l.GetThumbStick() && r.GetThumbStick())
                {
                    _bothSticksHeld += Time.unscaledDeltaTime;
                    // _bothSticksFired limits a long hold to one toggle, and releasing after it
                    // neither takes a photo nor turns the camera on.
                    if (_bothSticksHeld > 0.8f && !_bothSticksFired) { _bothSticksFired = true; CameraRig.ToggleRecording(); }
                }
                else
                {
                    // Short press: photo while the camera is up, otherwise turn the camera on.
                    if (_bothSticksHeld > 0.02f && _bothSticksHeld <= 0.8f && !_bothSticksFired)
                    {
                        if (S.Enabled) CameraRig.TakePhoto(); else Actions.ToggleCamera();
                    }
                    _bothSticksHeld = 0f; _bothSticksFired = false;
                }
            }
        }
        /// <summary>
        /// Kept across frames, because a hold spans many calls to Shortcuts.
        /// </summary>
        static float _bothSticksHeld; static bool _bothSticksFired;

        // One notification funnel, falling back to the log when the notification can't be sent.
        public static void Notify(string title, string msg)
        {
            // Newlines become spaces and a null message becomes empty before sending.
            try { Notifier.Send(new Notification { Title = title, Message = (msg ?? "").Replace('\n', ' ') }); }
            catch { Log?.Msg($"{title}: {msg}"); }
        }
    }

    public static class Actions
    {
        /// <summary>
        /// A property rather than a copied field, so it sees the Settings that replaces Core.S
        /// during initialization.
        /// </summary>
        static Settings S => Core.S;

        public static void ToggleCamera() { S.Enabled = !S.Enabled; OnEnabledChanged(); Menu.Sync(); }

        public static void OnEnabledChanged()
        {
            // Turning the camera off only sends the notification; nothing is torn down here.
            if (S.Enabled) { CameraRig.Ensure(); Device.Summon(); CameraRig.OnModeChanged(); }
            Core.Notify("Camerium", S.Enabled ? $"Camera ON · {S.Mode} · {EffectProfile.Get(S.Effect).Name}" : "Camera OFF");
        }

        public static void NextMode()
        {
            // The int value is used as an array index, so the cycle works only while the enum
            // values run from 0 without gaps; the last value wraps to the first.
            var all = (CamMode[])System.Enum.GetValues(typeof(CamMode));
            S.Mode = all[((int)S.Mode + 1) % all.Length];
            CameraRig.OnModeChanged(); Core.Changed(); Menu.Sync();
            Core.Notify("Mode", S.Mode.ToString());
        }

        public static void NextEffect()
        {
            var all = (CamEffect[])System.Enum.GetValues(typeof(CamEffect));
            S.Effect = all[((int)S.Effect + 1) % all.Length];
            CameraRig.ApplyEffect(); Core.Changed(); Menu.Sync();
            Core.Notify("Effect", EffectProfile.Get(S.Effect).Name);
        }

        public static void CycleDesktop()
        {
            var all = (DesktopOutput[])System.Enum.GetValues(typeof(DesktopOutput));
            S.Desktop = all[((int)S.Desktop + 1) % all.Length];
            Core.Changed(); Menu.Sync();
        }

        public static void ZoomBy(float f) => SetZoom(S.Zoom * f);
        /// <summary>
        /// Zoom is kept within 1–10, so SetZoom(12) stores 10. Every call restarts ZoomHudTimer at
        /// 1.5 and schedules a save.
        /// </summary>
        public static void SetZoom(float z) { S.Zoom = Mathf.Clamp(z, 1f, 10f); CameraRig.ZoomHudTimer = 1.5f; Core.Changed(); }
    }
}
