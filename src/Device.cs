/*
 * Builds a handheld camera model out of generated meshes, then runs it each frame so the player
 * can grab it with a grip, throw or drop it, and press its keys with a fingertip. Build runs first
 * and fills the shared static state: Root, the two lens transforms, the screen, the button list
 * and the colliders plus rigidbody. After that, Update reads that state every frame. It re-summons
 * a lost device, hides the player's colliders from it, then either follows the holding hand or
 * applies free physics. When shown, it also handles pokes and redraws keys, LEDs, the REC lamp and
 * the viewfinder. LateSnap repeats the hold pose after the hand has moved, and the camera side
 * reads LensPose, LensTransform and SetFeed.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Camerium
{
    /// <summary>The camera body - a PSP-shaped object you can hold in the game.</summary>
    public static class Device
    {
        /// <summary>
        /// Stays null until Build runs; Info, Summon, Update and LensPose's callers all rely on
        /// that null to skip work.
        /// </summary>
        public static GameObject Root;
        /// <summary>
        /// True while one hand holds the device. HandleGrab sets and clears it, and Summon and
        /// OnLevelLoaded also clear it.
        /// </summary>
        public static bool Held;
        /// <summary>
        /// The device's rotation relative to the holding hand, captured at grab time so FollowHand
        /// can rebuild the world rotation as hand rotation times this.
        /// </summary>
        static Quaternion _holdRot = Quaternion.identity;
        /// <summary>
        /// Last frame's grip state per hand (index 0 left, 1 right), used both for the
        /// press/release hysteresis and to detect the rising edge of a squeeze.
        /// </summary>
        static readonly bool[] _gripPrev = new bool[2];

        /// <summary>
        /// False until Summon first places the device; OnLevelLoaded clears it so the next Update
        /// puts the device in front of the player again.
        /// </summary>
        static bool _placed;
        static Transform _lens, _selfie;
        /// <summary>
        /// _recLed is toggled by Refresh to blink, and _screen is rescaled there to the feed's
        /// aspect.
        /// </summary>
        static GameObject _screen, _recLed;
        /// <summary>
        /// One atlas material is shared by the body, keys and LEDs; _screenMat carries the camera
        /// feed.
        /// </summary>
        static Material _atlasMat, _screenMat;
        /// <summary>
        /// Kept so a feed set before Build still reaches BuildScreen, and so Refresh can size the
        /// viewfinder from its width and height.
        /// </summary>
        static Texture _feed;

        /// <summary>
        /// Local Z of the front panel surface. The front panel box is centred at -0.0135 with depth
        /// 0.004, so its outer face sits at -0.0155; more negative Z is further out toward the
        /// viewer.
        /// </summary>
        const float FaceZ = -0.0155f;
        /// <summary>
        /// Key cap thickness. Poke depth is measured from FaceZ - KeyDepth = -0.0215, about 1 mm in
        /// front of the key tops, which reach -0.0205.
        /// </summary>
        const float KeyDepth = 0.006f;

        /// <summary>
        /// Read through Core on every access, so settings swapped on Core are picked up
        /// immediately.
        /// </summary>
        static Settings S => Core.S;

        // ---- Build ---------------------------------------------------------

        public static void Build(Transform parent)
        {
            // Gfx is initialised before any material is made below. A failed Art.Load only logs a
            // warning, and the build continues.
            Gfx.Init();
            if (!Art.Load()) Core.Log.Warning("Device art missing, using plain colours.");
            // The device is parented without keeping a world pose (false), so it starts at the
            // parent's origin until Summon places it.
            Root = new GameObject("Camerium_Device");
            Root.transform.SetParent(parent, false);
            var t = Root.transform;
            _atlasMat = Gfx.Mat(Gfx.Opaque, Color.white, Art.Atlas);

            // Lens points along +Z (the body front faces -Z), slightly right of centre.
            // The world camera's own +Z then looks out through the aperture.
            _lens = new GameObject("Lens").transform;
            _lens.SetParent(t, false);
            // Same X/Y as the lens barrel centre in BuildBody (0.11, 0.06), placed just beyond the
            // barrel on +Z.
            _lens.localPosition = new Vector3(0.11f, 0.06f, 0.045f);

            // Second aperture on the back face for the selfie mode.
            _selfie = new GameObject("SelfieLens").transform;
            _selfie.SetParent(t, false);
            // Turned 180 degrees about Y, so this transform's +Z looks along the device's -Z, out
            // of the screen side toward whoever holds it.
            _selfie.localPosition = new Vector3(0f, 0.0985f, -0.0235f);
            _selfie.localEulerAngles = new Vector3(0f, 180f, 0f);

            // Each stage runs in its own try, so a failure leaves the other stages intact. A body
            // failure is replaced by a plain cube with the body's own centre and size.
            try { BuildBody(t); }
            catch (Exception e) { Core.Log.Error("Device body failed, using a simple box: " + e); Gfx.Prim(PrimitiveType.Cube, t, new Vector3(0f, 0f, 0.004f), new Vector3(0.35f, 0.225f, 0.034f), new Color(0.2f, 0.2f, 0.23f)); }

            try { BuildScreen(t); }
            catch (Exception e) { Core.Log.Error("Device screen failed: " + e); }

            try { BuildButtons(t); }
            catch (Exception e) { Core.Log.Error("Device buttons failed: " + e); }

            // A physics failure nulls _rb, so Summon and FollowHand move only the transform and
            // ApplyReleasedPhysics does nothing.
            try { BuildPhysics(t); }
            catch (Exception e) { Core.Log.Error("Device physics failed: " + e); _rb = null; }

            // Counts renderers on inactive children too, such as a hidden REC LED or an off-state
            // toggle LED.
            var rends = Root.GetComponentsInChildren<MeshRenderer>(true).Length;
            Core.Log.Msg($"Device built: {Btns.Count} controls, {rends} renderers, {Gfx.ShaderInfo}, art {Art.Ready}");
        }

        static void BuildBody(Transform t)
        {
            var body = new MeshKit();
            // Main shell: 0.35 x 0.225 x 0.034 centred at z 0.004, so it spans z -0.013 to 0.021.
            // The lens parts below start from its +Z face at 0.021.
            body.RoundedBox(new Vector3(0f, 0f, 0.004f), new Vector3(0.35f, 0.225f, 0.034f), 0.012f, 5, Art.Sw(Art.Body));
            // Inset front panel
            body.RoundedBox(new Vector3(0f, 0f, -0.0135f), new Vector3(0.332f, 0.207f, 0.004f), 0.003f, 2, Art.Front(Art.PanelDark));
            // Speaker grilles at the top and bottom edges
            body.RoundedBox(new Vector3(0f, 0.1128f, 0.004f), new Vector3(0.3f, 0.0018f, 0.02f), 0.0008f, 1, Art.Sw(Art.Orange));
            // Grilles sit at y ±0.1128, just outside the shell's half height of 0.1125, so they
            // stand slightly proud of the top and bottom edges.
            body.RoundedBox(new Vector3(0f, -0.1128f, 0.004f), new Vector3(0.3f, 0.0018f, 0.02f), 0.0008f, 1, Art.Sw(Art.Orange));
            // Pistol grips on both sides
            foreach (float s in new[] { -1f, 1f })
            {
                // N sets the segment count of each rounded corner on the grip path.
                const int N = 8;
                // The path starts inside the shell at x ±0.16, so the tube's end is hidden in the
                // body; s mirrors everything for the left and right grips.
                var grip = new List<Vector3> { new Vector3(s * 0.16f, 0.072f, 0.004f) };
                // Quarter arc of radius 0.025 around (0.19, 0.047): at i=0 it is at (0.19, 0.072),
                // and at i=N it is at (0.215, 0.047) on the outer side.
                for (int i = 0; i <= N; i++)         // top, outer corner, rounded
                {
                    float rad = Mathf.Lerp(90f, 0f, i / (float)N) * Mathf.Deg2Rad;
                    grip.Add(new Vector3(s * (0.19f + Mathf.Cos(rad) * 0.025f), 0.047f + Mathf.Sin(rad) * 0.025f, 0.004f));
                }
                // Five points straight down the outer edge at x 0.215. Using i/6 for i=1..5 skips
                // both ends, which the arcs already supply, giving y from about 0.031 to -0.031.
                for (int i = 1; i <= 5; i++)         // outer side down
                    grip.Add(new Vector3(s * 0.215f, Mathf.Lerp(0.047f, -0.047f, i / 6f), 0.004f));
                // Mirror of the top arc, from (0.215, -0.047) round to (0.19, -0.072).
                for (int i = 0; i <= N; i++)         // bottom, rounded, outer corner
                {
                    float rad = Mathf.Lerp(0f, -90f, i / (float)N) * Mathf.Deg2Rad;
                    grip.Add(new Vector3(s * (0.19f + Mathf.Cos(rad) * 0.025f), -0.047f + Mathf.Sin(rad) * 0.025f, 0.004f));
                }
                grip.Add(new Vector3(s * 0.16f, -0.072f, 0.004f));
                // The grip tube has a radius of 0.0125 and 16 sides.
                body.Tube(grip, 0.0125f, 16, Vector3.forward, Art.Sw(Art.Rubber));
                // Volume rocker
                foreach (float r in new[] { 0.072f, -0.072f })
                    body.RoundedBox(new Vector3(s * 0.172f, r, 0.004f), new Vector3(0.016f, 0.032f, 0.031f), 0.004f, 2, Art.Sw(Art.DarkMetal));
                // Four ribs per grip
                foreach (float dy in new[] { -0.03f, -0.01f, 0.01f, 0.03f })
                    body.Lathe(new Vector3(s * 0.215f, dy - 0.0025f, 0.004f), Vector3.up,
                        new[] { new Vector2(0.0122f, 0f), new Vector2(0.0136f, 0.0008f),
                                new Vector2(0.0136f, 0.0042f), new Vector2(0.0122f, 0.005f) }, 16, Art.Sw(Art.DarkMetal));
            }

            // Lens - body is a lathe, glass and aperture are thin plates. All of them
            // are off-axis on +Z, otherwise they bury inside the front face.
            var cam = new Vector3(0.11f, 0.06f, 0.021f);
            // Segment count shared by all four lens lathes, so their rims line up.
            const int SEG = 40;
            // Lens barrel
            body.Lathe(cam, Vector3.forward,
                new[] { new Vector2(0.036f, 0f), new Vector2(0.036f, 0.004f),
                        new Vector2(0.032f, 0.005f), new Vector2(0.032f, 0.01f) }, SEG, Art.Sw(Art.DarkMetal));
            // Glass tucked behind the front lip
            body.Lathe(cam + Vector3.forward * 0.01f, Vector3.forward,
                new[] { new Vector2(0.0325f, 0f), new Vector2(0.0325f, 0.002f) }, SEG, Art.Sw(Art.Orange));
            // Rubber ring proud of the face
            body.Lathe(cam + Vector3.forward * 0.012f, Vector3.forward,
                new[] { new Vector2(0.034f, 0f), new Vector2(0.034f, 0.007f), new Vector2(0.031f, 0.008f),
                        new Vector2(0.027f, 0.0085f), new Vector2(0.025f, 0.006f) }, SEG, Art.Sw(Art.Metal));
            // Aperture + lens printing behind the glass
            body.Lathe(cam + Vector3.forward * 0.0175f, Vector3.forward,
                new[] { new Vector2(0.025f, 0f), new Vector2(0.021f, 0.0025f), new Vector2(0.013f, 0.0045f),
                        new Vector2(0f, 0.0052f) }, SEG, Art.Sw(Art.BlueGlass));
            // Flash
            body.RoundedBox(new Vector3(-0.06f, -0.005f, 0.0255f), new Vector3(0.15f, 0.12f, 0.012f), 0.005f, 3, Art.Sw(Art.DarkMetal));
            // Small block on the top edge at y 0.1155, just above the shell's half height of
            // 0.1125.
            body.RoundedBox(new Vector3(-0.02f, 0.1155f, 0.008f), new Vector3(0.05f, 0.007f, 0.018f), 0.003f, 2, Art.Sw(Art.DarkMetal));
            // Top edge disc (recessed)
            body.Lathe(new Vector3(0.135f, 0.1125f, 0.004f), Vector3.up,
                new[] { new Vector2(0.01f, 0f), new Vector2(0.01f, 0.003f),
                        new Vector2(0.008f, 0.0045f), new Vector2(0f, 0.0048f) }, 24, Art.Sw(Art.Orange));
            // USB-C port on the bottom edge, recessed
            body.RoundedBox(new Vector3(0f, -0.1145f, 0.004f), new Vector3(0.03f, 0.006f, 0.02f), 0.002f, 2, Art.Sw(Art.DarkMetal));
            // Selfie lens: plate and reflective disc on the back face
            body.Lathe(new Vector3(0f, 0.0985f, -0.015f), Vector3.back,
                new[] { new Vector2(0.0065f, 0f), new Vector2(0.0065f, 0.0015f),
                        new Vector2(0.0045f, 0.002f), new Vector2(0f, 0.0028f) }, 24, Art.Sw(Art.Glass));
            // Every part above goes into one mesh drawn with the shared atlas material.
            MeshKit.Spawn("Body", t, body.Build("CameriumBody"), _atlasMat);

            // REC LED, shown only while recording - see Refresh.
            var led = new MeshKit();
            // Kept as a separate object so Refresh can switch it on and off on its own.
            led.RoundedBox(new Vector3(-0.152f, 0.1125f, -0.006f), new Vector3(0.009f, 0.004f, 0.006f), 0.0015f, 2, Art.Sw(Art.Red));
            _recLed = MeshKit.Spawn("RecLed", t, led.Build("RecLed"), _atlasMat);
        }

        static void BuildScreen(Transform t)
        {
            // Screen rectangle from FaceLayout, in panel-local metres.
            float x0 = FaceLayout.ScreenL, x1 = FaceLayout.ScreenR;
            float y0 = FaceLayout.ScreenB, y1 = FaceLayout.ScreenT;
            // The quad starts by filling the whole rectangle 0.4 mm in front of the face (z
            // -0.0159); Refresh later rescales it to the feed's aspect. Black is the primitive's
            // colour when no emissive material is made.
            _screen = Gfx.Prim(PrimitiveType.Quad, t,
                new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, FaceZ - 0.0004f),
                new Vector3(x1 - x0, y1 - y0, 1f), Color.black);
            _screenMat = Gfx.Emissive(_feed);
            // With no emissive material, the black primitive material stays.
            if (_screenMat != null) _screen.GetComponent<MeshRenderer>().sharedMaterial = _screenMat;
        }

        static void BuildButtons(Transform t)
        {
            // Each layout item becomes one Btn with its panel rectangle. Pure "lcd" items get only
            // a text quad, "lcdkey" gets a key with a quad on top, and "toggle" gets a key with
            // two LEDs.
            foreach (var item in FaceLayout.Items)
            {
                var b = new Btn { id = item.Id, kind = item.Kind, x0 = item.X0, y0 = item.Y0, x1 = item.X1, y1 = item.Y1 };
                float cx = (b.x0 + b.x1) / 2f, cy = (b.y0 + b.y1) / 2f;
                float w = b.x1 - b.x0, h = b.y1 - b.y0;
                // Z used for the text quad: -0.0161 in device space for a bare LCD, 0.6 mm in
                // front of the face, or overwritten below for a quad on a key.
                float lcdZ = -0.0161f;
                if (b.kind != "lcd")
                {
                    // Key top samples the panel art at its own spot; the sides get a plain swatch.
                    var key = new MeshKit();
                    // The key mesh is built around the origin, so the UV callback adds the key
                    // centre back. Front faces (normal z below -0.7) then sample panel art at
                    // their true panel spot, and the other faces get the side swatch.
                    key.RoundedBox(Vector3.zero, new Vector3(w, h, KeyDepth), 0.0022f, 3,
                        new MeshKit.UVFn((p, n) => n.z < -0.7f ? Art.Panel(p.x + cx, p.y + cy) : Art.Swatch(Art.KeySide, Art.Shade(n))));
                    b.key = MeshKit.Spawn("Key_" + b.id, t, key.Build("Key_" + b.id), _atlasMat);
                    // A rest Z of -0.0175 with depth 0.006 puts the key's back at -0.0145, 1 mm
                    // behind the face at -0.0155, so the key sits partly sunk into the panel.
                    // Refresh adds the press dip to this value.
                    b.rest = new Vector3(cx, cy, -0.0175f);
                    b.key.transform.localPosition = b.rest;
                    // Relative to the key centre, -0.0034 sits 0.4 mm in front of the key top at
                    // -0.003.
                    lcdZ = -0.0034f;
                }
                if (b.kind == "lcd" || b.kind == "lcdkey")
                {
                    // The quad is inset 2 mm on each side of the button rectangle.
                    float lw = w - 0.004f, lh = h - 0.004f;
                    var go = Gfx.Prim(PrimitiveType.Quad, b.key != null ? b.key.transform : t,
                        b.key != null ? new Vector3(0f, 0f, lcdZ) : new Vector3(cx, cy, lcdZ),
                        new Vector3(lw, lh, 1f), Color.white);
                    // The texture is 64 pixels high, with width following the quad's aspect; for
                    // example, a 0.04 x 0.016 quad gives round(64 x 2.5) = 160 pixels wide.
                    var tex = Art.NewTextTexture(Mathf.RoundToInt(64f * lw / lh), 64);
                    var mat = Gfx.Emissive(tex);
                    if (mat != null) go.GetComponent<MeshRenderer>().sharedMaterial = mat;
                    b.lcd = new Lcd { go = go, mat = mat, tex = tex };
                }
                if (b.kind == "toggle" && b.key != null)
                {
                    var on = new MeshKit();
                    on.RoundedBox(Vector3.zero, new Vector3(0.0035f, 0.0035f, 0.0012f), 0.0012f, 2, Art.Sw(Art.LedOn));
                    var off = new MeshKit();
                    off.RoundedBox(Vector3.zero, new Vector3(0.0035f, 0.0035f, 0.0012f), 0.0012f, 2, Art.Sw(Art.LedOff));
                    // Both LEDs share the key's top-right corner, 4 mm in from each edge, and
                    // Refresh shows exactly one of them.
                    var ledPos = new Vector3(w / 2f - 0.004f, h / 2f - 0.004f, -0.0034f);
                    b.ledOn = MeshKit.Spawn("LedOn", b.key.transform, on.Build("LedOn"), _atlasMat);
                    b.ledOn.transform.localPosition = ledPos;
                    b.ledOff = MeshKit.Spawn("LedOff", b.key.transform, off.Build("LedOff"), _atlasMat);
                    b.ledOff.transform.localPosition = ledPos;
                }
                // IDs with no action get a null press; HandlePoke skips such buttons, so they only
                // display.
                b.press = ActionFor(b.id);
                Btns.Add(b);
            }
        }

        static Action ActionFor(string id)
        {
            // Any ID not handled in the switch returns null at the default case; each handled ID
            // is later wrapped so every press also notifies Core and Menu.
            Action a;
            switch (id)
            {
                case "ModePrev": a = () => StepMode(-1); break;
                case "ModeName":
                // Pressing the mode name display advances like the Next key; FxName does the same
                // for effects.
                case "ModeNext": a = () => StepMode(1); break;
                case "FxPrev": a = () => StepFx(-1); break;
                case "FxName":
                case "FxNext": a = () => StepFx(1); break;
                // FOV steps 5 degrees within 20 to 140; for example, 138 + 5 clamps to 140. A
                // manual step also turns off the effect-supplied FOV.
                case "FovMinus": a = () => { S.UseEffectFov = false; S.Fov = Mathf.Clamp(S.Fov - 5f, 20f, 140f); }; break;
                case "FovPlus": a = () => { S.UseEffectFov = false; S.Fov = Mathf.Clamp(S.Fov + 5f, 20f, 140f); }; break;
                case "ZoomMinus": a = () => Actions.SetZoom(S.Zoom - 0.5f); break;
                case "ZoomPlus": a = () => Actions.SetZoom(S.Zoom + 0.5f); break;
                case "SmoothMinus": a = () => Smooth(-1); break;
                case "SmoothPlus": a = () => Smooth(1); break;
                case "Flip":
                    a = () =>
                    {
                        // Toggles between Selfie and the enum's zero value, so leaving Selfie
                        // always lands on that first mode, not on the mode used before.
                        S.Mode = S.Mode == CamMode.Selfie ? default(CamMode) : CamMode.Selfie;
                        CameraRig.OnModeChanged();
                    };
                    break;
                case "Photo": a = CameraRig.TakePhoto; break;
                case "Light": a = () => S.CameraLight = !S.CameraLight; break;
                case "Hud": a = () => S.ShowHud = !S.ShowHud; break;
                case "Fx": a = () => S.OverlayFx = !S.OverlayFx; break;
                case "Quality":
                    a = () =>
                    {
                        var all = (Quality[])Enum.GetValues(typeof(Quality));
                        // The index is (int)Quality + 1 wrapped by the value count; with four
                        // values, index 3 wraps to 0. This requires the enum values to run 0..n-1
                        // in declared order.
                        S.Quality = all[((int)S.Quality + 1) % all.Length];
                    };
                    break;
                case "Rec": a = CameraRig.ToggleRecording; break;
                default: return null;
            }
            // After the chosen action, Core.Changed and Menu.Sync run, so the menu reflects a
            // change made on the device.
            return () => { a(); Core.Changed(); Menu.Sync(); };
        }

        static void StepMode(int d)
        {
            var all = (CamMode[])Enum.GetValues(typeof(CamMode));
            // The double modulo keeps a negative step in range. With 5 modes at index 0 and d=-1:
            // (-1 % 5 + 5) % 5 = 4, the last mode. Like Quality, this relies on enum values
            // matching their array positions.
            S.Mode = all[(((int)S.Mode + d) % all.Length + all.Length) % all.Length];
            // The rig is told about the new mode before the notification shows its name.
            CameraRig.OnModeChanged();
            Core.Notify("Mode", ModeName(S.Mode));
        }

        static void StepFx(int d)
        {
            var all = (CamEffect[])Enum.GetValues(typeof(CamEffect));
            // Same wrap as StepMode, applied to effects. ApplyEffect runs before the notification
            // so the shown profile name matches the active effect.
            S.Effect = all[(((int)S.Effect + d) % all.Length + all.Length) % all.Length];
            CameraRig.ApplyEffect();
            Core.Notify("Effect", EffectProfile.Get(S.Effect).Name);
        }

        static void Smooth(int d)
        {
            // Smoothing moves in tenths from 0 to 0.9, starting from the rounded rotation value.
            // For example, 0.34 rounds to 3, and +1 gives 4, so 0.4. Position smoothing is
            // overwritten with the same value.
            int v = Mathf.Clamp(Mathf.RoundToInt(S.RotationSmoothing * 10f) + d, 0, 9);
            S.RotationSmoothing = S.PositionSmoothing = v / 10f;
        }

        static string ModeName(CamMode m)
        {
            // Two modes get custom labels; every other mode shows its enum name in upper case.
            if (m == CamMode.SecurityCam) return "SECURITY";
            if (m == CamMode.ThirdPerson) return "3RD PERSON";
            return m.ToString().ToUpperInvariant();
        }

        static string QualityName()
        {
            // Any value not matched, including the 720p one, falls to the default label.
            switch (S.Quality)
            {
                case Quality.Low_480p: return "480p";
                case Quality.High_1080p: return "1080p";
                case Quality.Ultra_1440p: return "1440p";
                default: return "720p";
            }
        }

        // ---- Public surface ------------------------------------------------

        public static string Info()
        {
            // Diagnostic text. The distance is -1 when there is no main camera, and the held flag
            // prints as True/False.
            if (Root == null) return "device: not built";
            var cam = CameraRig.MainCam();
            float dist = cam != null ? Vector3.Distance(cam.transform.position, Root.transform.position) : -1f;
            return "device " + (Root.activeInHierarchy ? "visible" : "hidden") + ", " + dist.ToString("0.00") + "m away, held " + Held;
        }

        /// <summary>
        /// Clears placement, hold, fingertip cache and player-collider cache, so the next Update
        /// re-summons the device and re-resolves bones and colliders for the new level.
        /// </summary>
        public static void OnLevelLoaded() { _placed = false; Held = false; _holdHand = null; _tipR = _tipL = null; _tipRefresh = 0f; _ignoredRig = null; _ignoreRefresh = 0f; }

        /// <summary>Shows the given camera feed on the device screen.</summary>
        public static void SetFeed(Texture rt)
        {
            // Stored even before Build, so BuildScreen and Refresh can pick it up later.
            _feed = rt;
            if (_screenMat != null) Gfx.SetTex(_screenMat, rt);
        }

        /// <summary>Puts the device in front of the player, a little below eye height.</summary>
        public static void Summon()
        {
            // Silently does nothing before Build or without a main camera.
            var cam = CameraRig.MainCam();
            if (Root == null || cam == null) return;
            var eye = cam.transform.position;
            var fwd = cam.transform.forward;
            // The forward direction is flattened to the horizontal. Looking straight up or down
            // leaves almost nothing, so world forward is used instead of normalising a near-zero
            // vector.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            // 0.45 m ahead and 0.12 m below the eye, so the device sits about 15 degrees below the
            // horizon (atan 0.12/0.45).
            var pos = eye + fwd * 0.45f - Vector3.up * 0.12f;
            // Looking from the eye to the device makes the device's +Z point away from the player,
            // so the -Z front with the screen faces them.
            var rot = Quaternion.LookRotation(pos - eye, Vector3.up);
            Root.transform.SetPositionAndRotation(pos, rot);
            // The rigidbody's pose and both velocities are also reset, so physics neither pulls it
            // back to the old spot nor keeps it moving.
            if (_rb != null)
            {
                _rb.position = pos;
                _rb.rotation = rot;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            // The hand's velocity is cleared too, so the release that follows throws nothing.
            Held = false;
            // Drops any grip without a haptic pulse, and marks the device as placed so Update
            // stops re-summoning it.
            _holdHand = null;
            _heldVel = Vector3.zero;
            _placed = true;
        }

        /// <summary>Live transform for aiming. Null once the model is gone.</summary>
        public static Transform LensTransform(bool selfie) => selfie ? _selfie : _lens;

        /// <summary>
        /// World-space aperture pose; falls back to the main camera when the model is gone.
        /// </summary>
        public static void LensPose(bool selfie, out Vector3 pos, out Quaternion rot)
        {
            // Before Build, or after the transforms are destroyed, this falls back to the main
            // camera pose, or to the origin with identity rotation if there is none.
            var l = selfie ? _selfie : _lens;
            if (l == null) { var c = CameraRig.MainCam(); pos = c != null ? c.transform.position : Vector3.zero; rot = c != null ? c.transform.rotation : Quaternion.identity; return; }
            pos = l.position; rot = l.rotation;
        }

        // ---- World placement -----------------------------------------------

        /// <summary>Runs every frame while active.</summary>
        public static void Update(Camera main)
        {
            // main is dereferenced below, so it must not be null.
            if (Root == null) return;
            bool shown = S.ShowCameraModel;
            // Active state and scale are written only when they differ, which avoids touching the
            // hierarchy every frame.
            if (Root.activeSelf != shown) Root.SetActive(shown);
            // Size is clamped to 0.4 to 2.5 times the built model.
            var want = Vector3.one * Mathf.Clamp(S.DeviceSize, 0.4f, 2.5f);
            if (Root.transform.localScale != want) Root.transform.localScale = want;

            // If the device is lost (level change, fallen through the world), put it
            // back in front of the player.
            float d = (Root.transform.position - main.transform.position).sqrMagnitude;
            // Re-summons when not yet placed, when farther than 20 m from the camera (400 is 20
            // squared), or when more than 60 m below it.
            if (!_placed || d > 400f || Root.transform.position.y < main.transform.position.y - 60f)
                Summon();

            IgnorePlayer();
            // Grab and release physics run even while the model is hidden; only poking and the
            // visual refresh need it shown.
            try { HandleGrab(); } catch (Exception e) { Core.Log.Warning("Device grab: " + e.Message); }
            if (!shown) return;
            // Each half guarded separately: one throwing must not starve the other.
            try { HandlePoke(); } catch (Exception e) { Core.Log.Warning("Device poke: " + e.Message); }
            // Runs after HandlePoke, so a press's flash and new values show in the same frame.
            try { Refresh(); } catch (Exception e) { Core.Log.Warning("Device refresh: " + e.Message); }
        }

        // ---- Holding it ----------------------------------------------------

        static Transform _holdHand;
        /// <summary>
        /// Device position in the holding hand's local space, captured at grab time.
        /// </summary>
        static Vector3 _holdPos;

        // Physics body: colliders plus a rigidbody so it collides with the world
        // when dropped.
        static Rigidbody _rb;
        /// <summary>
        /// Every collider built by BuildPhysics. IgnorePlayer pairs each of them with the player's
        /// colliders, and rigidbody sweeps use them through _rb.
        /// </summary>
        static readonly List<Collider> _cols = new List<Collider>();
        /// <summary>
        /// The player rig and collider count last passed to IgnorePlayer, plus the unscaled time of
        /// its next check. FollowHand also uses the rig to skip player hits.
        /// </summary>
        static Transform _ignoredRig;
        static float _ignoreRefresh;
        static int _ignoredCount;

        /// <summary>
        /// Seconds the hold has been blocked far from the hand; after 0.6 s FollowHand snaps
        /// through.
        /// </summary>
        static float _stuckTime;
        /// <summary>
        /// The last held position and the smoothed velocity from it, carried into the release as a
        /// throw.
        /// </summary>
        static Vector3 _lastHeldPos, _heldVel;
        /// <summary>
        /// _wasHeld marks that a held frame already ran (the first held frame snaps, and the first
        /// released frame throws); _blocked marks that the last sweep stopped short.
        /// </summary>
        static bool _wasHeld, _blocked;

        static void HandleGrab()
        {
            // Nothing happens, not even release physics, until hands and controllers exist.
            if (!Player.HandsExist || !Player.ControllersExist) return;
            for (int i = 0; i < 2; i++)
            {
                var c = i == 0 ? Player.LeftController : Player.RightController;
                var hand = i == 0 ? Player.LeftHand : Player.RightHand;
                if (c == null || hand == null) continue;
                // The larger of the two grip readings is used.
                float grip = Mathf.Max(c.GetGripForce(), c._solvedGrip);
                // Hysteresis: a squeeze must pass 0.60 to count, but a held grip only ends below
                // 0.30, so a grip wavering near one threshold doesn't chatter.
                bool now = grip > (_gripPrev[i] ? 0.30f : 0.60f);
                bool pressed = now && !_gripPrev[i];
                _gripPrev[i] = now;
                var ht = hand.transform;

                // Only the hand that holds the device can release it; the other hand's grip is
                // ignored while held.
                if (Held && _holdHand == ht && !now) { Held = false; _holdHand = null; Haptic(c, 0.03f); }
                else if (!Held && pressed)
                {
                    // Grab whichever half you squeezed - left or right end.
                    // Grab radius scales with the device.
                    float grabRadius = 0.11f * Root.transform.localScale.x;
                    Vector3 gl = Root.transform.TransformPoint(new Vector3(-0.205f, 0f, 0.004f));
                    Vector3 gr = Root.transform.TransformPoint(new Vector3( 0.205f, 0f, 0.004f));
                    // The nearer of the two grip ends decides, so either end can be grabbed. Left
                    // is checked first, so if both hands squeeze in range on the same frame, the
                    // left one takes it.
                    if (Mathf.Min(Vector3.Distance(ht.position, gl),
                                  Vector3.Distance(ht.position, gr)) < grabRadius)
                    {
                        Held = true; _holdHand = ht;
                        // The pose is stored relative to the hand, so the device keeps its offset
                        // and tilt from the moment of the grab rather than jumping to the palm.
                        _holdPos = ht.InverseTransformPoint(Root.transform.position);
                        _holdRot = Quaternion.Inverse(ht.rotation) * Root.transform.rotation;
                        Haptic(c, 0.06f);
                    }
                }
            }

            // Runs every frame: a held device follows the hand with a sweep, and anything else
            // gets the free-body settings.
            if (Held && _holdHand != null) FollowHand(sweep: true);
            else ApplyReleasedPhysics();
        }

        static void BuildPhysics(Transform t)
        {
            // Each box is a child of the device root, so it scales and moves with it and feeds the
            // same rigidbody.
            void Box(Vector3 c, Vector3 s)
            {
                var go = new GameObject("Collider");
                go.transform.SetParent(t, false);
                go.transform.localPosition = c;
                var bc = go.AddComponent<BoxCollider>();
                bc.size = s;
                _cols.Add(bc);
            }
            // Body plus the two grip handles.
            Box(new Vector3(0f, 0f, 0.004f), new Vector3(0.35f, 0.225f, 0.036f));
            // Grip boxes are centred at x ±0.20, matching the grab points in HandleGrab.
            Box(new Vector3(-0.20f, 0f, 0.004f), new Vector3(0.05f, 0.17f, 0.030f));
            Box(new Vector3( 0.20f, 0f, 0.004f), new Vector3(0.05f, 0.17f, 0.030f));
            // Lens barrel and flash housing on the front.
            Box(new Vector3(0.11f, 0.06f, 0.031f), new Vector3(0.07f, 0.07f, 0.022f));
            // Flash housing box, slightly deeper than the mesh block at the same spot.
            Box(new Vector3(-0.06f, -0.005f, 0.026f), new Vector3(0.15f, 0.12f, 0.014f));

            // Defaults to floating with high drag; ApplyReleasedPhysics resets these each free
            // frame from the gravity setting.
            _rb = Root.AddComponent<Rigidbody>();
            _rb.mass = 0.9f;
            _rb.useGravity = false;
            _rb.drag = 6f;
            _rb.angularDrag = 6f;
            _rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps fast throws from passing through thin geometry.
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _rb.maxAngularVelocity = 40f;
        }

        // Every collider under the player's rig is ignored so the device never
        // collides with the player holding it. Re-checked every few seconds in case
        // the rig or its colliders change.
        static void IgnorePlayer()
        {
            // Runs at most once every 3 seconds of unscaled time, and only after colliders exist.
            if (_cols.Count == 0 || Time.unscaledTime < _ignoreRefresh) return;
            _ignoreRefresh = Time.unscaledTime + 3f;
            Transform rig = null;
            // Any exception while reaching the rig is treated as no rig yet.
            try { rig = Player.RigManager != null ? Player.RigManager.transform : null; } catch { }
            if (rig == null) return;
            var cols = rig.GetComponentsInChildren<Collider>(true);
            // Re-ignoring is skipped when both the rig and its collider count are unchanged.
            if (rig == _ignoredRig && cols.Length == _ignoredCount) return;
            _ignoredRig = rig;
            _ignoredCount = cols.Length;
            int n = 0;
            // Every device collider is paired with every player collider; for example, 5 device
            // boxes and 200 rig colliders make 1000 ignore calls. n counts only non-null player
            // colliders.
            foreach (var oc in cols)
                if (oc != null) { foreach (var mine in _cols) Physics.IgnoreCollision(mine, oc, true); n++; }
            Core.Log.Msg($"Camera ignores {n} player colliders.");
        }

        /// <summary>
        /// Moves the held device to the hand pose. On a full tick the rigidbody is swept
        /// toward the target so it stops at world geometry; if it stays blocked too long
        /// or the hand is far away, it snaps to the hand.
        /// </summary>
        static void FollowHand(bool sweep)
        {
            // The hold pose is rebuilt from the hand's current transform.
            if (_holdHand == null) return;
            var target = _holdHand.TransformPoint(_holdPos);
            var rot = _holdHand.rotation * _holdRot;

            // Without a rigidbody, the device just jumps to the hand pose with no collision.
            if (_rb == null) { Root.transform.SetPositionAndRotation(target, rot); return; }

            // While held, the body is dynamic but gets no gravity, drag or interpolation, so the
            // pose written here shows exactly in this frame.
            if (_rb.isKinematic) _rb.isKinematic = false;
            if (_rb.interpolation != RigidbodyInterpolation.None) _rb.interpolation = RigidbodyInterpolation.None;
            _rb.useGravity = false;
            _rb.drag = _rb.angularDrag = 0f;

            var p0 = Root.transform.position;
            var want = target;
            // The first held frame never sweeps; it snaps straight to the hand, since the device's
            // old spot may be far off.
            if (sweep && !_wasHeld) sweep = false;
            if (sweep)
            {
                var travel = target - p0;
                float dist = travel.magnitude;
                _blocked = false;
                // Sweeps only for moves between 0.5 mm and 1.5 m; longer moves snap below.
                if (dist > 0.0005f && dist < 1.5f)
                {
                    // Sweep with the target rotation.
                    Root.transform.rotation = rot;
                    float allowed = dist;
                    foreach (var h in _rb.SweepTestAll(travel / dist, dist, QueryTriggerInteraction.Ignore))
                    {
                        // Hits at 1 mm or less are taken as already touching and ignored, so the
                        // device can slide off a surface it is resting against.
                        if (h.collider == null || h.distance <= 0.001f) continue;
                        // The player's own rig is skipped so the body and hands never block the
                        // hold.
                        if (_ignoredRig != null && h.collider.transform.IsChildOf(_ignoredRig)) continue;
                        var owner = h.collider.attachedRigidbody;
                        // Loose dynamic props don't block; the device moves through the sweep into
                        // them, while static or kinematic geometry stops it.
                        if (owner != null && !owner.isKinematic) continue;
                        if (h.distance < allowed) allowed = h.distance;
                    }
                    if (allowed < dist)
                    {
                        // Stops 4 mm short of the nearest blocking hit. For example, a 0.20 m move
                        // with a hit at 0.12 m places the device 0.116 m along the path.
                        want = p0 + travel / dist * Mathf.Max(0f, allowed - 0.004f);
                        _blocked = true;
                    }
                }
                // The stuck timer counts only while blocked with the hand more than 0.35 m times
                // the scale beyond where the device stopped.
                if (_blocked && Vector3.Distance(target, want) > 0.35f * Root.transform.localScale.x)
                    _stuckTime += Time.deltaTime;
                else _stuckTime = 0f;
                // After 0.6 s stuck, or for a jump of 1.5 m or more, the device snaps to the hand.
                // A hand pushed 0.5 m through a wall at scale 1 pulls the device through after 0.6
                // s.
                if (_stuckTime > 0.6f || dist >= 1.5f) { want = target; _stuckTime = 0f; _blocked = false; }
            }
            else if (_blocked) return;      // late tick: reuse the swept answer

            // The transform and the rigidbody get the same pose, so the physics step doesn't move
            // the device back.
            Root.transform.SetPositionAndRotation(want, rot);
            _rb.position = want;
            _rb.rotation = rot;

            // The floor on dt prevents division by zero on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // Smoothed hand velocity, carried over on release.
            if (_wasHeld && sweep) _heldVel = Vector3.Lerp(_heldVel, (want - _lastHeldPos) / dt, 0.5f);
            // Late ticks don't move the reference point, so the next sweep tick measures the whole
            // frame's motion.
            if (sweep || !_wasHeld) _lastHeldPos = want;
            // While blocked, the velocity is zero so the body doesn't push into the wall;
            // otherwise it carries the hand's velocity, capped at 15 m/s.
            _rb.velocity = _blocked ? Vector3.zero
                                    : Vector3.ClampMagnitude(_heldVel, 15f);
            _rb.angularVelocity = Vector3.zero;
            _wasHeld = true;
        }

        /// <summary>
        /// Re-applies the hold pose late in the frame, after the hand has moved.
        /// </summary>
        public static void LateSnap()
        {
            // Any exception here is swallowed.
            try
            {
                // Hidden or free devices are skipped; the non-sweep tick snaps to the hand, or
                // keeps the swept pose while blocked.
                if (Held && Root != null && Root.activeInHierarchy) FollowHand(sweep: false);
            }
            catch { }
        }

        /// <summary>
        /// Called on every frame the device isn't held, so a gravity setting change takes effect
        /// while it is loose.
        /// </summary>
        static void ApplyReleasedPhysics()
        {
            if (_rb == null) return;
            _stuckTime = 0f;
            // The first free frame after a hold restores interpolation and throws with the carried
            // hand velocity, capped at 12 m/s.
            if (_wasHeld)
            {
                _wasHeld = false;
                _blocked = false;
                _lastHeldPos = Vector3.zero;
                _rb.interpolation = RigidbodyInterpolation.Interpolate;
                // The device keeps the hand's velocity, with a hard cap.
                _rb.velocity = Vector3.ClampMagnitude(_heldVel, 12f);
                _heldVel = Vector3.zero;
            }
            // The body is made dynamic in case it is kinematic.
            if (_rb.isKinematic) _rb.isKinematic = false;

            // Gravity setting picks between a falling and a floating device.
            bool g = S.DeviceGravity;
            _rb.useGravity = g;
            _rb.drag = g ? 0.2f : 6f;
            _rb.angularDrag = g ? 0.5f : 6f;
        }

        static void Haptic(BaseController c, float dur)
        {
            // Failures are ignored, so a missing haptic doesn't interrupt grabbing or poking.
            try { c.HapticAction(0f, dur, 160, 0.45f); } catch { }
        }

        // ---- Poking the buttons with your finger ---------------------------
        //
        // The fingertip is brought into the device's local space and a key is pressed
        // when the tip rests on it for a moment. Pure transform math - no raycast,
        // no layers.

        static Transform _tipL, _tipR;
        /// <summary>
        /// Unscaled time of the next bone lookup.
        /// </summary>
        static float _tipRefresh;
        /// <summary>
        /// Seconds left before any hand can press again; one value is shared by both hands.
        /// </summary>
        static float _pokeCooldown;

        /// <summary>
        /// The avatar's index fingertip bone, falling back to the hand itself.
        /// Re-resolved every couple of seconds rather than cached forever - an avatar
        /// swap replaces the whole tree.
        /// </summary>
        static Transform Tip(bool right)
        {
            // Bones are looked up again every 2 unscaled seconds; any exception leaves both null.
            if (Time.unscaledTime > _tipRefresh)
            {
                _tipRefresh = Time.unscaledTime + 2f;
                _tipR = _tipL = null;
                try
                {
                    var anim = Player.Avatar != null ? Player.Avatar.animator : null;
                    if (anim != null)
                    {
                        _tipL = anim.GetBoneTransform(HumanBodyBones.LeftIndexDistal);
                        _tipR = anim.GetBoneTransform(HumanBodyBones.RightIndexDistal);
                    }
                }
                catch { }
            }
            // A missing bone falls back to the hand transform, and a failure there gives null,
            // which disables poking for that hand.
            var direct = right ? _tipR : _tipL;
            if (direct != null) return direct;
            try
            {
                var hand = right ? Player.RightHand : Player.LeftHand;
                return hand != null ? hand.transform : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Per-hand poke state (0 left, 1 right). _pokeInside latches after a press until the
        /// finger retreats; _armed is set by an approach from outside; _dwell times how long the
        /// finger rests on the candidate button _cand.
        /// </summary>
        static bool[] _pokeInside = new bool[2];
        static readonly bool[] _armed = new bool[2];
        static readonly float[] _dwell = new float[2];
        static readonly Btn[] _cand = new Btn[2];

        static void HandlePoke()
        {
            // Unscaled time is used, so pokes and cooldown still work when game time is slowed.
            float dt = Time.unscaledDeltaTime;
            // The cooldown counts down once per frame, before the hand loop, so both hands see the
            // same value.
            if (_pokeCooldown > 0) _pokeCooldown -= dt;
            var panel = Root.transform;
            // Panel-local distances -> world ones.
            float ws = Mathf.Max(0.4f, panel.localScale.x);
            for (int h = 0; h < 2; h++)
            {
                bool right = h == 1;
                var tip = Tip(right);
                // Locked buttons, a hand that is holding the device, or no tip bone clear arming
                // and dwell. The latch stays, so a retreat is still needed later.
                if (tip == null || S.LockButtons || !HandCanPoke(h))
                { ResetPoke(h); continue; }

                // Extend a little past the tip bone along the finger and use whichever
                // point reaches deeper toward the panel.
                Vector3 tipWorld = tip.position, finger = tipWorld;
                // A second point 12 mm beyond the tip along the finger's last bone catches pokes
                // where the bone itself stops short of the panel.
                if (tip.parent != null)
                    finger = tipWorld + (tipWorld - tip.parent.position).normalized * 0.012f;
                var tipL = panel.InverseTransformPoint(tipWorld);
                var fingerL = panel.InverseTransformPoint(finger);
                // Depth is negative in front of the reference plane and positive past it. For
                // example, a tip at local z -0.0415 at scale 1 is -0.02, so 2 cm in front.
                float depth = (tipL.z - (FaceZ - KeyDepth)) * ws;
                float fingerDepth = (fingerL.z - (FaceZ - KeyDepth)) * ws;
                // The point that reaches furthest toward or into the panel is used for both depth
                // and position.
                float closest = Mathf.Max(depth, fingerDepth);
                Vector3 deepL = fingerDepth > depth ? fingerL : tipL;
                // Hover area is ±0.165 by ±0.1 local, about the front panel's size.
                bool hover = deepL.x > -0.165f && deepL.x < 0.165f && deepL.y > -0.1f && deepL.y < 0.1f;
                // Re-arm only after a real retreat.
                if (hover && closest < -0.025f && closest > -0.15f) { if (!_pokeInside[h]) _armed[h] = true; }
                else if (!hover || closest < -0.15f) _armed[h] = false;

                // What is the fingertip inside right now? (Generous rectangle: the key
                // plus three millimetres.)
                Btn over = null;
                // Contact counts from 16 mm in front of the plane to 30 mm behind it. The hit test
                // adds 3 mm around each key, and the first matching button in list order wins.
                if (closest >= -0.016f && closest < 0.03f)
                    foreach (var b in Btns)
                    {
                        if (b.press == null) continue;
                        if (deepL.x >= b.x0 - 0.003f && deepL.x <= b.x1 + 0.003f &&
                            deepL.y >= b.y0 - 0.003f && deepL.y <= b.y1 + 0.003f) { over = b; break; }
                    }

                // A press needs an armed approach, no open latch, the same button held for 35 ms,
                // and the shared cooldown at zero. A finger coming from 10 cm out arms at once,
                // then fires 35 ms after entering the key area.
                if (over != null && _armed[h] && !_pokeInside[h])
                {
                    // Moving to another button restarts the dwell timer.
                    if (_cand[h] == over) _dwell[h] += dt; else { _cand[h] = over; _dwell[h] = 0f; }
                    if (_dwell[h] >= 0.035f && _pokeCooldown <= 0f)
                    {
                        // The latch and disarm mean this press can't repeat; the finger must pull
                        // back past 25 mm to clear the latch, and re-arms on a later frame.
                        _pokeCooldown = 0.30f;
                        _pokeInside[h] = true;
                        _armed[h] = false;
                        _cand[h] = null;
                        _dwell[h] = 0f;
                        // Refresh shows the key dip for 0.16 s.
                        over.flash = 0.16f;
                        // A throwing action is logged and doesn't stop the haptic pulse or the
                        // other hand's check.
                        try { over.press(); }
                        catch (Exception e) { Core.Log.Warning("Button: " + e.Message); }
                        try { var c = h == 0 ? Player.LeftController : Player.RightController; Haptic(c, 0.03f); } catch { }
                    }
                }
                else if (over == null) { _cand[h] = null; _dwell[h] = 0f; }

                // Pulling back from the screen resets the latch, or the first press of the
                // next touch session is silently swallowed.
                if (_pokeInside[h] && closest < -0.025f) _pokeInside[h] = false;
            }
        }

        /// <summary>
        /// _pokeInside is left as it is on purpose: a latched hand still has to retreat before it
        /// can press again.
        /// </summary>
        static void ResetPoke(int i) { _armed[i] = false; _cand[i] = null; _dwell[i] = 0f; }

        /// <summary>
        /// A hand that is holding the device can't press its keys. If checking the hand throws,
        /// poking stays allowed.
        /// </summary>
        static bool HandCanPoke(int i)
        {
            try
            {
                var hand = i == 0 ? Player.LeftHand : Player.RightHand;
                if (hand == null) return false;
                if (Held && _holdHand == hand.transform) return false;
                return true;
            }
            catch { return true; }
        }

        // ---- Appearance refresh --------------------------------------------

        class Lcd
        {
            /// <summary>
            /// The text quad with its material and texture; the last string and colours drawn are
            /// cached.
            /// </summary>
            public GameObject go;
            public Material mat;
            public Texture2D tex;
            public string last;
            public Color lastInk, lastBg;
            public void Set(string s, Color ink, Color bg)
            {
                // Redraws only when the text or a colour changed, so Refresh can call Set every
                // frame.
                if (s == last && ink == lastInk && bg == lastBg) return;
                last = s; lastInk = ink; lastBg = bg;
                Art.Render(tex, s, ink, bg, bg, 1, 0.07f);
            }
        }

        /// <summary>
        /// One face control with its panel-local rectangle (x0..x1, y0..y1) used for hit testing,
        /// its optional key, LCD and LEDs, and its press action.
        /// </summary>
        class Btn
        {
            public string id;
            public string kind;
            public float x0, y0, x1, y1;
            public GameObject key;
            /// <summary>
            /// Key position when not pressed; Refresh adds the press dip to it.
            /// </summary>
            public Vector3 rest;
            public Lcd lcd;
            public GameObject ledOn, ledOff;
            public Action press;
            /// <summary>
            /// Seconds left in the press animation; it counts down in Refresh.
            /// </summary>
            public float flash;
        }

        /// <summary>
        /// Filled by BuildButtons; both HandlePoke and Refresh walk it in the same order.
        /// </summary>
        static readonly List<Btn> Btns = new List<Btn>();
        static readonly Color KeyBg = new Color(0.86f, 0.85f, 0.82f);
        static readonly Color Ink = new Color(0.08f, 0.08f, 0.09f);
        static readonly Color LcdBg = new Color(0.035f, 0.06f, 0.04f);
        static readonly Color LcdInk = new Color(0.55f, 1f, 0.55f);
        static readonly Color OrangeC = new Color(1f, 0.55f, 0.16f);
        static readonly Color RecRed = new Color(0.9f, 0.14f, 0.1f);

        static void Refresh()
        {
            float dt = Time.unscaledDeltaTime;

            // Poke animation: brief dip, LED and value redraw.
            foreach (var b in Btns)
            {
                // A pressed key moves 2.8 mm toward +Z, into the body, until flash runs out.
                if (b.flash > 0f) b.flash -= dt;
                if (b.key != null)
                    b.key.transform.localPosition = b.rest + new Vector3(0f, 0f, b.flash > 0f ? 0.0028f : 0f);
                if (b.ledOn != null)
                {
                    // Light and Hud map to their own settings, and any other toggle shows
                    // OverlayFx; exactly one of the two LEDs is active.
                    bool on = b.id == "Light" ? S.CameraLight : b.id == "Hud" ? S.ShowHud : S.OverlayFx;
                    if (b.ledOn.activeSelf != on) b.ledOn.SetActive(on);
                    if (b.ledOff.activeSelf == on) b.ledOff.SetActive(!on);
                }
                if (b.lcd != null)
                {
                    // Each LCD ID gets its text; IDs not listed keep whatever was last drawn.
                    switch (b.id)
                    {
                        case "FxName":   b.lcd.Set(EffectProfile.Get(S.Effect).Name.ToUpperInvariant(), Ink, KeyBg); break;
                        // The asterisk marks an FOV taken from the effect.
                        case "FovVal":
                            // The asterisk appears only when effect FOV is on and the effect
                            // supplies a positive value; otherwise the manual FOV shows.
                            b.lcd.Set(S.UseEffectFov && CameraRig.EffectFov() > 0f
                                    ? "FOV " + Mathf.RoundToInt(CameraRig.EffectFov()) + "*"
                                    : "FOV " + Mathf.RoundToInt(S.Fov),
                                LcdInk, LcdBg); break;
                        case "ZoomVal": b.lcd.Set("ZOOM " + S.Zoom.ToString("0.0") + "x", LcdInk, LcdBg); break;
                        case "Quality": b.lcd.Set(QualityName(), Ink, KeyBg); break;
                        case "ModeName":b.lcd.Set(ModeName(S.Mode), Ink, KeyBg); break;
                        // Shows the smoothing in tenths, for example 0.4 gives "SMOOTH 4"; 0 shows
                        // OFF.
                        case "SmoothVal": { int sm = Mathf.RoundToInt(S.RotationSmoothing * 10f); b.lcd.Set(sm <= 0 ? "SMOOTH OFF" : "SMOOTH " + sm, LcdInk, LcdBg); break; }
                        case "Rec":
                            // While recording, the key turns red and shows the elapsed time, with
                            // MIC added when voice is on.
                            if (CameraRig.Recording) b.lcd.Set("REC " + HudLayout.Timer(CameraRig.RecordTime) + (Recorder.VoiceOn ? " MIC" : ""), Color.white, RecRed);
                            else b.lcd.Set("RECORD", Ink, KeyBg);
                            break;
                    }
                }
            }

            // REC lamp blinks while recording.
            if (_recLed != null)
            {
                // Blinks on game time in a 1-second cycle: on for 0.6 s, off for 0.4 s.
                bool onRec = CameraRig.Recording && (Time.time % 1f) < 0.6f;
                if (_recLed.activeSelf != onRec) _recLed.SetActive(onRec);
            }

            // Viewfinder sized to the feed's aspect, fitted inside the screen area.
            if (_screen != null)
            {
                // The screen is hidden when the viewfinder setting is off or no feed has been set.
                bool show = S.Viewfinder && _feed != null;
                if (_screen.activeSelf != show) _screen.SetActive(show);
                // A zero height is skipped to avoid dividing by zero.
                if (show && _feed.height > 0)
                {
                    float maxW = 0.209f, maxH = 0.108f;
                    float aspect = (float)_feed.width / _feed.height;
                    float w = maxW, h = maxW / aspect;
                    // The feed is fitted within 0.209 x 0.108 by aspect. For 1920x1080 (1.778),
                    // the width of 0.209 gives a height of 0.1176, which is too tall, so the
                    // height becomes 0.108 and the width 0.192.
                    if (h > maxH) { h = maxH; w = maxH * aspect; }
                    _screen.transform.localScale = new Vector3(w, h, 1f);
                }
            }
        }
    }
}
