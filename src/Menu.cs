/*
 * Builds the mod's BoneMenu page tree and keeps each control two-way bound to the live settings
 * object. Build creates the root page and its subpages, using small builders (Bool, Float, Int,
 * Enum, Str). Each builder seeds a control from a getter, routes user edits through a setter
 * followed by Core.Changed, and records the control with its getter in Bindings. When settings
 * change outside a control, such as reset buttons, preset loads and quick setups, Sync walks
 * Bindings and pushes each getter's value back into its control. It does this through a per-type
 * setter found by reflection and cached. Bindings is only appended to, so each Build call adds
 * another set of entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BoneLib.BoneMenu;
using UnityEngine;

// One clear page: top level holds the things you change a lot (on/off, mode,
// effect, take photo / record, summon). Everything else gets a subpage so the
// menu reads cleanly instead of one endless list.

namespace Camerium
{
    public static class Menu
    {
        /// <summary>
        /// Each created control paired with a getter that re-reads its setting and boxes it to
        /// object, so Sync can refresh controls of any value type through one loop.
        /// </summary>
        private static readonly List<(Element el, Func<object> get)> Bindings = new List<(Element, Func<object>)>();

        private static readonly Color Orange = new Color(1.00f, 0.55f, 0.15f);
        private static readonly Color Gold = new Color(1.00f, 0.82f, 0.30f);
        private static readonly Color Cyan = new Color(0.35f, 0.85f, 1.00f);
        private static readonly Color Green = new Color(0.45f, 1.00f, 0.50f);
        private static readonly Color Red = new Color(1.00f, 0.35f, 0.30f);
        private static readonly Color Pink = new Color(1.00f, 0.50f, 0.80f);
        private static readonly Color Grey = new Color(0.80f, 0.80f, 0.85f);

        /// <summary>
        /// Re-reads Core.S on every access, so the getter and setter lambdas follow the object that
        /// preset loads and resets swap into Core.S; capturing the instance once would leave
        /// controls bound to the discarded one.
        /// </summary>
        private static Settings S => Core.S;

        public static void Build()
        {
            var root = Page.Root.CreatePage("Camerium", Orange);

            // Besides storing the value, the setter tells Actions so the enabled state takes
            // effect at once; plain setters elsewhere only store and rely on Core.Changed from the
            // builder.
            Bool(root, "Camera On", Green, () => S.Enabled, v => { S.Enabled = v; Actions.OnEnabledChanged(); });
            // The Enum builder hands the setter a System.Enum, so each enum setter casts back to
            // its concrete type.
            Enum<CamMode>(root, "Mode", Gold, () => S.Mode, v => { S.Mode = (CamMode)v; CameraRig.OnModeChanged(); });
            Enum<CamEffect>(root, "Effect", Pink, () => S.Effect, v => { S.Effect = (CamEffect)v; CameraRig.ApplyEffect(); });
            root.CreateFunction("Take Photo", Cyan, () => CameraRig.TakePhoto());
            root.CreateFunction("Start / Stop REC", Red, () => CameraRig.ToggleRecording());
            root.CreateFunction("Summon Camera", Gold, () => Device.Summon());
            root.CreateFunction("Place Tripod Here", Gold, () => CameraRig.PlaceTripod());

            // ---------------- Lens
            var lens = root.CreatePage("Lens", Cyan);
            // Float builder arguments after the setter are increment, minimum and maximum: here
            // steps of 5 between 20 and 140.
            Float(lens, "Field of View", Cyan, () => S.Fov, v => { S.Fov = v; }, 5f, 20f, 140f);
            Bool(lens, "Effect Picks FOV", Cyan, () => S.UseEffectFov, v => S.UseEffectFov = v);
            // Zoom is written through Actions.SetZoom rather than assigned directly, so whatever
            // that method does with the value applies on every menu change.
            Float(lens, "Zoom", Cyan, () => S.Zoom, v => Actions.SetZoom(v), 0.5f, 1f, 10f);
            Enum<Quality>(lens, "Resolution", Cyan, () => S.Quality, v => S.Quality = (Quality)v);
            Enum<AspectChoice>(lens, "Aspect Ratio", Cyan, () => S.Aspect, v => S.Aspect = (AspectChoice)v);
            // Steps of 5 from 0 to 120; the label marks 0 as no cap.
            Int(lens, "FPS Cap (0=off)", Cyan, () => S.FpsCap, v => S.FpsCap = v, 5, 0, 120);
            Bool(lens, "Authentic Res/FPS", Cyan, () => S.AuthenticResolution, v => S.AuthenticResolution = v);
            Float(lens, "Near Clip", Cyan, () => S.NearClip, v => S.NearClip = v, 0.01f, 0.01f, 0.5f);
            Float(lens, "Dutch Tilt", Cyan, () => S.DutchTilt, v => S.DutchTilt = v, 5f, -45f, 45f);
            Bool(lens, "Auto-Focus DoF", Cyan, () => S.AutoFocus, v => { S.AutoFocus = v; CameraRig.ApplyEffect(); });
            // Aperture and auto-focus both re-run CameraRig.ApplyEffect after storing, so
            // depth-of-field changes show immediately.
            Float(lens, "Aperture f/", Cyan, () => S.Aperture, v => { S.Aperture = v; CameraRig.ApplyEffect(); }, 0.4f, 1.2f, 16f);
            Bool(lens, "Camera Light", Gold, () => S.CameraLight, v => S.CameraLight = v);
            Float(lens, "Light Intensity", Gold, () => S.LightIntensity, v => S.LightIntensity = v, 0.5f, 0.5f, 10f);

            // ---------------- Motion
            var motion = root.CreatePage("Motion", Green);
            Enum<CamHand>(motion, "Wrist Monitor Hand", Green, () => S.Hand, v => S.Hand = (CamHand)v);
            Float(motion, "Position Smoothing", Green, () => S.PositionSmoothing, v => S.PositionSmoothing = v, 0.05f, 0f, 0.95f);
            Float(motion, "Rotation Smoothing", Green, () => S.RotationSmoothing, v => S.RotationSmoothing = v, 0.05f, 0f, 0.95f);
            Float(motion, "Shake Amount", Green, () => S.ShakeAmount, v => S.ShakeAmount = v, 0.05f, 0f, 3f);
            Bool(motion, "Horizon Lock", Green, () => S.HorizonLock, v => S.HorizonLock = v);
            Bool(motion, "Handheld Stabilizer", Green, () => S.HandheldStabilizer, v => S.HandheldStabilizer = v);
            Bool(motion, "Bodycam Walk Bob", Green, () => S.BodyBob, v => S.BodyBob = v);
            Bool(motion, "Camera Collision", Green, () => S.CameraCollision, v => S.CameraCollision = v);

            // ---------------- Placement
            var place = root.CreatePage("Placement", Gold);
            Float(place, "Offset Forward", Gold, () => S.OffsetForward, v => S.OffsetForward = v, 0.02f, -1f, 1f);
            Float(place, "Offset Up", Gold, () => S.OffsetUp, v => S.OffsetUp = v, 0.02f, -1f, 1f);
            Float(place, "Offset Side", Gold, () => S.OffsetSide, v => S.OffsetSide = v, 0.02f, -1f, 1f);
            Float(place, "Pitch", Gold, () => S.PitchOffset, v => S.PitchOffset = v, 2.5f, -90f, 90f);
            Float(place, "Yaw", Gold, () => S.YawOffset, v => S.YawOffset = v, 2.5f, -180f, 180f);
            Enum<HeadMount>(place, "Headcam Mount", Gold, () => S.HeadMount, v => { S.HeadMount = (HeadMount)v; CameraRig.ApplyEffect(); });
            Bool(place, "Helmet Edge In Shot", Gold, () => S.HelmetEdge, v => S.HelmetEdge = v);
            Bool(place, "Clear Own Face (Head)", Gold, () => S.HideOwnHead, v => S.HideOwnHead = v);
            Float(place, "3rd Person Dist", Gold, () => S.ThirdPersonDistance, v => S.ThirdPersonDistance = v, 0.1f, 0.5f, 8f);
            Float(place, "3rd Person Height", Gold, () => S.ThirdPersonHeight, v => S.ThirdPersonHeight = v, 0.05f, -1f, 3f);
            Float(place, "3rd Person Side", Gold, () => S.ThirdPersonSide, v => S.ThirdPersonSide = v, 0.05f, -2f, 2f);
            Float(place, "Orbit Radius", Gold, () => S.OrbitRadius, v => S.OrbitRadius = v, 0.25f, 0.5f, 15f);
            Float(place, "Orbit Speed", Gold, () => S.OrbitSpeed, v => S.OrbitSpeed = v, 5f, -120f, 120f);
            Float(place, "Orbit Height", Gold, () => S.OrbitHeight, v => S.OrbitHeight = v, 0.1f, -2f, 5f);
            Float(place, "Drone Distance", Gold, () => S.DroneDistance, v => S.DroneDistance = v, 0.25f, 1f, 15f);
            Float(place, "Drone Height", Gold, () => S.DroneHeight, v => S.DroneHeight = v, 0.25f, 0f, 10f);
            // The chained assignment zeroes all five offsets at once; because they changed outside
            // their controls, Sync must push the zeros back into the visible sliders before
            // Core.Changed.
            place.CreateFunction("Reset Offsets", Red, () => { S.OffsetForward = S.OffsetUp = S.OffsetSide = S.PitchOffset = S.YawOffset = 0f; Sync(); Core.Changed(); });

            // ---------------- Effects
            var fxpage = root.CreatePage("Effects", Pink);
            // reapply: true makes the Float builder call CameraRig.ApplyEffect after each change,
            // so every slider on this page updates the live effect.
            Float(fxpage, "Effect Strength", Pink, () => S.EffectStrength, v => S.EffectStrength = v, 0.1f, 0f, 2f, reapply: true);
            Float(fxpage, "Bloom Boost", Pink, () => S.BloomBoost, v => S.BloomBoost = v, 0.1f, 0f, 4f, reapply: true);
            Float(fxpage, "Grain Boost", Pink, () => S.GrainBoost, v => S.GrainBoost = v, 0.1f, 0f, 3f, reapply: true);
            Float(fxpage, "Vignette Boost", Pink, () => S.VignetteBoost, v => S.VignetteBoost = v, 0.1f, 0f, 3f, reapply: true);
            Float(fxpage, "Saturation", Pink, () => S.Saturation, v => S.Saturation = v, 5f, -100f, 100f, reapply: true);
            Float(fxpage, "Exposure (EV)", Pink, () => S.Exposure, v => S.Exposure = v, 0.1f, -3f, 3f, reapply: true);
            Bool(fxpage, "Overlay FX (desktop)", Pink, () => S.OverlayFx, v => S.OverlayFx = v);
            Bool(fxpage, "Letterbox 2.39", Pink, () => S.Letterbox, v => S.Letterbox = v);
            Bool(fxpage, "Keep Map Post FX", Pink, () => S.UseMapPostFx, v => S.UseMapPostFx = v);

            // ---------------- HUD
            var hud = root.CreatePage("HUD", Grey);
            Bool(hud, "Show HUD", Grey, () => S.ShowHud, v => S.ShowHud = v);
            Bool(hud, "REC Indicator", Grey, () => S.ShowRecDot, v => S.ShowRecDot = v);
            Bool(hud, "Timestamp", Grey, () => S.ShowTimestamp, v => S.ShowTimestamp = v);
            Bool(hud, "24h Clock", Grey, () => S.Use24h, v => S.Use24h = v);
            // Steps of 1 from 0 to 2099; the label marks 0 as using the real year.
            Int(hud, "Fake Year (0=real)", Grey, () => S.FakeYear, v => S.FakeYear = v, 1, 0, 2099);
            // Writing FakeYear directly bypasses the Int control above, so Sync is needed to make
            // that control show 1996.
            hud.CreateFunction("Fake Year: 1996", Grey, () => { S.FakeYear = 1996; Sync(); Core.Changed(); });
            Bool(hud, "Battery Icon", Grey, () => S.ShowBattery, v => S.ShowBattery = v);
            Bool(hud, "Rule of Thirds", Grey, () => S.ShowGrid, v => S.ShowGrid = v);
            // The Str builder shows an empty string when the setting is null, both when created
            // and when synced.
            Str(hud, "Bodycam Unit ID", Grey, () => S.UnitId, v => S.UnitId = v);
            Str(hud, "Custom Text", Grey, () => S.CustomText, v => S.CustomText = v);

            // ---------------- Output
            var output = root.CreatePage("Output", Orange);
            Enum<DesktopOutput>(output, "Desktop View", Orange, () => S.Desktop, v => S.Desktop = (DesktopOutput)v);
            Float(output, "PiP Size", Orange, () => S.PipSize, v => S.PipSize = v, 0.05f, 0.1f, 0.9f);
            Enum<Corner>(output, "PiP Corner", Orange, () => S.PipCorner, v => S.PipCorner = (Corner)v);
            Bool(output, "Show Camera Device", Orange, () => S.ShowCameraModel, v => S.ShowCameraModel = v);
            Bool(output, "Device Live Screen", Orange, () => S.Viewfinder, v => S.Viewfinder = v);
            Bool(output, "Show Your Head On Camera", Orange, () => S.ShowOwnHead, v => S.ShowOwnHead = v);
            Bool(output, "Lock Camera Buttons", Orange, () => S.LockButtons, v => S.LockButtons = v);
            Float(output, "Device Size", Orange, () => S.DeviceSize, v => S.DeviceSize = v, 0.1f, 0.5f, 2f);
            Bool(output, "Drop When Released", Orange, () => S.DeviceGravity, v => S.DeviceGravity = v);
            output.CreateFunction("Summon Camera", Gold, () => Device.Summon());
            // Builds one status line from the graphics, device, overlay and art readiness values
            // and shows it as a notification.
            output.CreateFunction("Camera Info (debug)", Grey, () => Core.Notify("Camerium info",
                Gfx.ShaderInfo + " | " + Device.Info() + " | overlay " + Overlay.Ready + " | art " + Art.Ready));
            Bool(output, "Wrist Monitor", Orange, () => S.WristMonitor, v => S.WristMonitor = v);
            Float(output, "Wrist Monitor Size", Orange, () => S.WristMonitorSize, v => S.WristMonitorSize = v, 0.02f, 0.06f, 0.4f);
            output.CreateFunction("Open Photos Folder", Cyan, () =>
            {
                // Creating the directory first means the open call has a folder to show even
                // before anything was saved; UseShellExecute lets the OS open the path in its file
                // browser, and any failure becomes a notification instead of an exception.
                try { Directory.CreateDirectory(Settings.PhotoFolder); Process.Start(new ProcessStartInfo { FileName = Settings.PhotoFolder, UseShellExecute = true }); }
                catch (Exception e) { Core.Notify("Could not open folder", e.Message); }
            });

            // ---------------- Recording
            var rec = root.CreatePage("Recording", Red);
            rec.CreateFunction("Start / Stop Recording", Red, () => CameraRig.ToggleRecording());
            Bool(rec, "Save Video File (.mp4)", Red, () => S.RecordVideo, v => S.RecordVideo = v);
            Bool(rec, "Record Game Sound", Red, () => S.RecordAudio, v => S.RecordAudio = v);
            Float(rec, "Game Volume", Red, () => S.GameVolume, v => S.GameVolume = v, 0.1f, 0f, 2f);
            Bool(rec, "Record Voice (Mic)", Red, () => S.RecordVoice, v => S.RecordVoice = v);
            Float(rec, "Voice Volume", Red, () => S.VoiceVolume, v => S.VoiceVolume = v, 0.1f, 0f, 4f);
            Bool(rec, "Effect Changes Sound", Red, () => S.EffectAudio, v => S.EffectAudio = v);
            Bool(rec, "Voice Fades With Distance", Red, () => S.VoiceDistance, v => S.VoiceDistance = v);
            Float(rec, "Distance Falloff", Red, () => S.VoiceFalloff, v => S.VoiceFalloff = v, 0.1f, 0f, 2f);
            Enum<RecordQuality>(rec, "Video Quality", Red, () => S.RecordQuality, v => S.RecordQuality = (RecordQuality)v);
            Int(rec, "Video FPS", Red, () => S.RecordFps, v => S.RecordFps = v, 5, 10, 60);
            rec.CreateFunction("Open Videos Folder", Cyan, () => OpenFolder(Recorder.VideoFolder));

            // ---------------- Presets
            var pre = root.CreatePage("Presets", Green);
            // Creates a Save and a Load button for each of the three slots.
            for (int i = 1; i <= 3; i++)
            {
                // The for-loop variable is shared by all iterations, so without this copy every
                // button's lambda would see the final value 4 and use slot "preset4".
                int slot = i;
                pre.CreateFunction("Save Preset " + slot, Green, () => { S.Save("preset" + slot); Core.Notify("Preset " + slot + " saved", S.Mode + " · " + EffectProfile.Get(S.Effect).Name); });
                pre.CreateFunction("Load Preset " + slot, Cyan, () =>
                {
                    // A null result is treated as an empty slot and only reported.
                    var loaded = Settings.Load("preset" + slot);
                    if (loaded == null) { Core.Notify("Preset " + slot, "Empty slot."); return; }
                    // The loaded object keeps the current Enabled value, so loading a preset never
                    // switches the camera on or off; after Core.S is replaced, AfterBulkChange
                    // refreshes the rig and all controls.
                    loaded.Enabled = S.Enabled; Core.S = loaded; AfterBulkChange();
                    Core.Notify("Preset " + slot + " loaded", loaded.Mode + " · " + EffectProfile.Get(loaded.Effect).Name);
                });
            }
            pre.CreateFunction("Quick: Bodycam Footage", Pink, () => Quick(CamMode.Bodycam, CamEffect.Bodycam));
            // FakeYear is reset to 0 before the quick setup so the camcorder look uses the real
            // year.
            pre.CreateFunction("Quick: 90s Camcorder", Pink, () => { S.FakeYear = 0; Quick(CamMode.Handheld, CamEffect.Camcorder); });
            pre.CreateFunction("Quick: Old Android Phone", Pink, () => Quick(CamMode.Handheld, CamEffect.Android2009));
            pre.CreateFunction("Quick: Ancient Phone (2007)", Pink, () => Quick(CamMode.Handheld, CamEffect.Android2007));
            pre.CreateFunction("Quick: Helmet Cam", Pink, () => Quick(CamMode.Headcam, CamEffect.ActionCam));
            pre.CreateFunction("Quick: Security Footage", Pink, () => Quick(CamMode.SecurityCam, CamEffect.CCTV));
            pre.CreateFunction("Quick: Movie Shot", Pink, () => Quick(CamMode.ThirdPerson, CamEffect.Cinematic));

            // ---------------- Shortcuts
            var sc = root.CreatePage("Shortcuts", Grey);
            Bool(sc, "Controller Shortcuts", Grey, () => S.ControllerShortcuts, v => S.ControllerShortcuts = v);
            Bool(sc, "Keyboard Shortcuts", Grey, () => S.KeyboardShortcuts, v => S.KeyboardShortcuts = v);
            // Label-only buttons with empty actions: they list the shortcuts and do nothing when
            // pressed.
            sc.CreateFunction("Both Sticks Click = Photo", Grey, () => { });
            sc.CreateFunction("Hold Both Sticks = REC", Grey, () => { });
            sc.CreateFunction("F6 Cam  F7 Mode  F8 FX", Grey, () => { });
            sc.CreateFunction("F9 Photo  F10 REC  F5 View", Grey, () => { });
            sc.CreateFunction("PgUp/PgDn Zoom  End Tripod", Grey, () => { });
            sc.CreateFunction("F4 Summon Camera", Grey, () => { });
            sc.CreateFunction("Grip a handle = hold camera", Grey, () => { });
            sc.CreateFunction("Poke screen buttons w/ finger", Grey, () => { });

            // Runs only after confirmation; the new Settings keeps the current Enabled value, and
            // AfterBulkChange then resyncs every control from the defaults.
            root.CreateFunction("Reset All Settings", Red, () => Confirm("Reset Camerium?", "All settings go back to defaults.", () =>
            {
                Core.S = new Settings { Enabled = S.Enabled };
                AfterBulkChange();
            }));
        }

        /// <summary>
        /// Same create-then-open sequence as the photos button, with failures turned into a
        /// notification.
        /// </summary>
        private static void OpenFolder(string folder)
        {
            try
            {
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception e) { Core.Notify("Could not open folder", e.Message); }
        }

        /// <summary>
        /// Sets mode and effect together, turns the camera on if it was off (notifying Actions
        /// before the refresh), then applies everything through AfterBulkChange.
        /// </summary>
        private static void Quick(CamMode m, CamEffect e)
        {
            S.Mode = m; S.Effect = e;
            if (!S.Enabled) { S.Enabled = true; Actions.OnEnabledChanged(); }
            AfterBulkChange();
        }

        private static void AfterBulkChange()
        {
            // Shared refresh after many settings change at once: apply the effect, apply the mode,
            // push values into the controls with Sync, then report the change with Core.Changed.
            CameraRig.ApplyEffect(); CameraRig.OnModeChanged(); Sync(); Core.Changed();
        }

        // ---- builders that wire control values both ways --------------------

        private static void Confirm(string title, string msg, Action yes)
        {
            // If showing the dialog throws, the action runs straight away, so a reset still
            // happens without confirmation rather than being lost.
            try { BoneLib.BoneMenu.Menu.DisplayDialog(title, msg, null, yes, null); }
            catch { yes(); }
        }

        private static void Bool(Page p, string name, Color c, Func<bool> get, Action<bool> set)
        {
            // The getter is called once here for the starting value; afterwards the control only
            // receives new values from the user or from Sync.
            var el = p.CreateBool(name, c, get(), v => { set(v); Core.Changed(); });
            Bindings.Add((el, () => get()));
        }

        private static void Float(Page p, string name, Color c, Func<float> get, Action<float> set,
                                  float inc, float min, float max, bool reapply = false)
        {
            // The value from the control is rounded to three decimals before storing, so drift
            // from repeated float steps such as 1.6000001 is kept as 1.6.
            var el = p.CreateFloat(name, c, get(), inc, min, max, v =>
            {
                set((float)Math.Round(v, 3));
                if (reapply) CameraRig.ApplyEffect();
                Core.Changed();
            });
            Bindings.Add((el, () => get()));
        }

        /// <summary>
        /// Same pattern as Bool: initial value from the getter, setter plus Core.Changed on edit,
        /// and a Bindings entry for Sync.
        /// </summary>
        private static void Int(Page p, string name, Color c, Func<int> get, Action<int> set, int inc, int min, int max)
        {
            var el = p.CreateInt(name, c, get(), inc, min, max, v => { set(v); Core.Changed(); });
            Bindings.Add((el, () => get()));
        }

        /// <summary>
        /// The constraint limits T to enum types; the setter takes the non-generic Enum, which is
        /// why callers cast inside their lambdas.
        /// </summary>
        private static void Enum<T>(Page p, string name, Color c, Func<T> get, Action<Enum> set) where T : Enum
        {
            var el = p.CreateEnum(name, c, get(), v => { set(v); Core.Changed(); });
            Bindings.Add((el, () => get()));
        }

        private static void Str(Page p, string name, Color c, Func<string> get, Action<string> set)
        {
            // Null strings are shown as empty, because the control starts from this value.
            var el = p.CreateString(name, c, get() ?? "", v => { set(v); Core.Changed(); });
            Bindings.Add((el, () => get() ?? ""));
        }

        /// <summary>Push current setting values into visible controls.</summary>
        public static void Sync()
        {
            // Sync does nothing until Build has added bindings.
            foreach (var b in Bindings)
            {
                try
                {
                    // The element's change event fires only when a setter was found and used; the
                    // empty catch keeps one failing control from stopping the refresh of the rest.
                    if (SetValue(b.el, b.get())) b.el.OnElementChanged?.Invoke();
                }
                catch { }
            }
        }
        /// <summary>
        /// Cache of value setters per element type; a null entry records that none was found, so
        /// reflection runs at most once per type.
        /// </summary>
        private static readonly Dictionary<Type, Action<object, object>> Setters = new Dictionary<Type, Action<object, object>>();

        private static bool SetValue(Element el, object v)
        {
            // Keyed by the element's runtime type, because bool, float, int, enum and string
            // controls are different classes.
            var t = el.GetType();
            if (!Setters.TryGetValue(t, out var set))
            {
                set = null;
                // The menu keeps its value in a `Value` property. When that property
                // has no setter, fall back to a backing field of the same type whose
                // name contains "value".
                var vprop = t.GetProperty("Value", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // GetSetMethod(true) also accepts a non-public setter; a null vprop leaves vsetter
                // null and moves on to the field search.
                var vsetter = vprop?.GetSetMethod(true);
                if (vsetter != null)
                    set = (o, val) => vsetter.Invoke(o, new object[] { val });
                else
                {
                    // Walks from the element's own type up through its base types, ending at the
                    // first level where a matching field is found.
                    for (var ct = t; ct != null && set == null; ct = ct.BaseType)
                    {
                        // DeclaredOnly restricts each pass to fields declared on that level, so
                        // inherited fields are checked once, at the type that declares them.
                        foreach (var f in ct.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                        {
                            // The field name must contain "value" in any casing, for example
                            // "_value" or "m_Value".
                            if (f.Name.IndexOf("value", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            // Without a Value property there is no type to match, so no field is
                            // ever chosen and the cached setter stays null.
                            if (vprop == null || f.FieldType != vprop.PropertyType) continue;
                            // The break ends the field scan; the non-null set then stops the climb
                            // through base types.
                            set = (o, val) => f.SetValue(o, val); break;
                        }
                    }
                }
                // The result is stored even when null, so later calls for this type skip the
                // reflection search.
                Setters[t] = set;
            }
            // Returning false tells Sync not to raise the change event for a control it could not
            // update.
            if (set == null) return false;
            set(el, v);
            return true;
        }
    }
}
