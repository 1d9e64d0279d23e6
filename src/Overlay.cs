/*
 * Lays screen effects and HUD elements over the capture camera's picture, using blended quads held
 * in a root that Frame moves to a fixed depth in front of the camera each frame. Build has to
 * succeed first, because Frame, Box, Dot and Text all work through the root and quads it creates.
 * Each Frame call turns every effect on or off from the settings and the effect profile, then
 * places it. It then resets the HUD pool counters and lets HudLayout.Draw claim boxes, dots and
 * text slots again in call order, so any pooled quad not claimed this frame gets hidden.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace Camerium
{
    /// <summary>
    /// whole screen effect pass, a stack of quads parented just in front of the capture camera's near plane that lay
    /// black lift, helmet edge, blocks, specks, grain, scanlines, tracking bands, letterbox and flash over the picture,
    /// plus pooled boxes, dots and text quads for the HUD
    /// </summary>
    public class Overlay : IHudCanvas
    {
        public static Overlay I;
        public static bool Ready => I != null && I._root != null;

        Transform _root;
        int _layer;

        class Quad // one pre-made effect quad and its material, toggled on and off each frame
        {
            public GameObject go;
            public Material m;
            public Mesh mesh; // this quad's own mesh instance so its UVs can be moved without touching the shared quad
            public Color col;
        }

        Quad _scan, _noise, _cnoise, _blocks, _specks, _band, _head, _lift, _edge;
        Quad _lbTop, _lbBot, _flash;

        readonly System.Random _rng = new System.Random();
        int _blockIdx;
        float _blockTimer;
        float _bandY = 0.3f;
        float _bandSpeed = 0.06f;

        static Settings S => Core.S;

        public static void Build(Transform cam, int layer)
        {
            try
            {
                Gfx.Init();
                Art.Load();
                if (Gfx.Blend == null) { Core.Log.Warning("Overlay: no blend shader, using desktop overlay instead."); return; }
                var o = new Overlay { _layer = layer };
                var go = new GameObject("Camerium_Overlay");
                go.layer = layer;
                go.transform.SetParent(cam, false);
                o._root = go.transform;
                // draw order is kept explicit per quad since they can fight at the same depth
                o._lift = o.Fx(Gfx.White, QFx);
                o._edge = o.Fx(Gfx.EdgeFade, 3101);
                o._blocks = o.Fx(Gfx.Blocks[0], 3102);
                o._specks = o.Fx(Gfx.Specks[0], 3103);
                o._noise = o.Fx(Gfx.Noise[0], 3104);
                o._cnoise = o.Fx(Gfx.ColorNoise[0], 3105);
                o._scan = o.Fx(Gfx.Scan, 3106);
                o._band = o.Fx(Gfx.Band, 3107);
                o._head = o.Fx(Gfx.Band, 3108);
                o._lbTop = o.Fx(Gfx.White, 3109); o._lbBot = o.Fx(Gfx.White, 3109);
                o._flash = o.Fx(Gfx.White, 3110);
                I = o;
            }
            catch (Exception e) { Core.Log.Warning("Overlay build failed, using desktop overlay: " + e.Message); I = null; }
        }

        /// <summary>
        /// Gfx.Prim gives the quad its material and mesh, and the texture is set right away. The
        /// quad starts hidden until Frame or a HUD call shows it.
        /// </summary>
        Quad Fx(Texture tex, int queue)
        {
            var go = Gfx.Prim(PrimitiveType.Quad, _root, Vector3.zero, Vector3.one, Color.white, default, Gfx.Blend, queue, _layer);
            var q = new Quad { go = go, m = go.GetComponent<MeshRenderer>().sharedMaterial, mesh = go.GetComponent<MeshFilter>().mesh };
            Gfx.SetTex(q.m, tex);
            go.SetActive(false);
            return q;
        }

        /// <summary>
        /// only calls SetActive when the state really changes, so per-frame toggling doesn't churn
        /// the scene.
        /// </summary>
        static void Show(Quad q, bool on) { if (q.go.activeSelf != on) q.go.SetActive(on); }

        /// <summary>
        /// the last colour is cached per quad, so the material is only written when the colour
        /// differs.
        /// </summary>
        void Col(Quad q, Color c) { if (q.col == c) return; q.col = c; Gfx.SetColor(q.m, c); }

        /// <summary>
        /// coordinates are in root space, where one unit is the full view height and x runs from
        /// -aspect/2 to +aspect/2, so a width of _aspect fills the screen.
        /// </summary>
        static void Place(Quad q, float cx, float cy, float w, float h, float rotZ = 0f)
        {
            q.go.transform.localPosition = new Vector3(cx, cy, 0f);
            q.go.transform.localScale = new Vector3(w, h, 1f);
            q.go.transform.localEulerAngles = new Vector3(0f, 0f, rotZ);
        }

        float _aspect = 4f / 3f;

        /// <summary>
        /// nothing happens without a root, camera and render texture, and the aspect always comes
        /// from the texture, not the camera.
        /// </summary>
        public void Frame(Camera cam, EffectProfile fx, RenderTexture rt)
        {
            if (_root == null || cam == null || rt == null) return;
            _aspect = rt.width / (float)rt.height;
            // the quads sit a little past the near plane, so near 0.01 gives max(0.016, 0.02) =
            // 0.02. Scaling the root by the frustum height at that depth makes a unit quad exactly
            // screen-tall, e.g. fov 60 at z 0.02 gives 0.04 * tan 30 ≈ 0.023.
            float z = Mathf.Max(cam.nearClipPlane * 1.6f, 0.02f);
            float h = 2f * z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            _root.localPosition = new Vector3(0f, 0f, z);
            _root.localRotation = Quaternion.identity;
            _root.localScale = Vector3.one * h;

            // all effect alphas below are the profile value times this strength, clamped to 0..1.
            float s = Mathf.Clamp(S.EffectStrength, 0f, 2f);
            bool on = S.OverlayFx;

            Show(_lift, on && fx.BlackLift > 0f);
            if (_lift.go.activeSelf)
            {
                Color lc = fx.LiftColor; lc.a = Mathf.Clamp01(fx.BlackLift * s);
                Col(_lift, lc);
                Place(_lift, 0f, 0f, _aspect, 1f);
            }

            // The edge strip is only shown in headcam mode with a side or top mount, and OverlayFx
            // has no effect on it. Side covers the left 40% of the width, e.g. aspect 4/3 puts the
            // centre at -0.4 with width 0.533.
            bool edge = S.Mode == CamMode.Headcam && S.HelmetEdge && (S.HeadMount == HeadMount.Side || S.HeadMount == HeadMount.Top);
            Show(_edge, edge);
            if (edge)
            {
                Col(_edge, Color.white);
                if (S.HeadMount == HeadMount.Side) Place(_edge, -_aspect * 0.5f + _aspect * 0.2f, 0f, _aspect * 0.4f, 1f, 0f);
                else Place(_edge, 0f, 0.3f, 0.4f, _aspect, -90f); // top mount, strip along the top edge, turned so it runs horizontal
            }

            Show(_blocks, on && fx.Blocks > 0f);
            if (_blocks.go.activeSelf)
            {
                _blockTimer -= Time.unscaledDeltaTime;
                // a new block pattern is picked from four variants and held 0.07 to 0.37 s.
                // Texture and UV offset change only then, unlike specks and grain, which reshuffle
                // every frame.
                if (_blockTimer <= 0f)
                {
                    _blockIdx = _rng.Next(4);
                    _blockTimer = 0.07f + (float)_rng.NextDouble() * 0.3f; // hold each pattern a random while
                    Gfx.SetTex(_blocks.m, Gfx.Blocks[_blockIdx]);
                    // the tiling grows with the render texture, e.g. 640 wide gives 640 / 8 / 48 ≈
                    // 1.67.
                    Gfx.SetUV(_blocks.mesh, (float)_rng.NextDouble(), (float)_rng.NextDouble(), rt.width / 8f / 48f, rt.height / 8f / 36f);
                }
                Col(_blocks, new Color(1f, 1f, 1f, Mathf.Clamp01(fx.Blocks * s)));
                Place(_blocks, 0f, 0f, _aspect, 1f);
            }

            Show(_specks, on && fx.Specks > 0f);
            if (_specks.go.activeSelf)
            {
                Gfx.SetTex(_specks.m, Gfx.Specks[_rng.Next(4)]);
                Gfx.SetUV(_specks.mesh, (float)_rng.NextDouble(), (float)_rng.NextDouble(), rt.width / 2.5f / 96f, rt.height / 2.5f / 72f);
                Col(_specks, new Color(1f, 1f, 1f, Mathf.Clamp01(fx.Specks * s)));
                Place(_specks, 0f, 0f, _aspect, 1f);
            }

            Show(_noise, on && fx.Noise > 0f);
            if (_noise.go.activeSelf)
            {
                Gfx.SetTex(_noise.m, Gfx.Noise[_rng.Next(4)]);
                Gfx.SetUV(_noise.mesh, (float)_rng.NextDouble(), (float)_rng.NextDouble(), rt.width / 2f / 160f, rt.height / 2f / 120f);
                // Grain alpha is further multiplied by GrainBoost. The tint colour comes from the
                // profile but its alpha is replaced.
                Color nc = fx.NoiseTint; nc.a = Mathf.Clamp01(fx.Noise * s * S.GrainBoost);
                Col(_noise, nc);
                Place(_noise, 0f, 0f, _aspect, 1f);
            }
            Show(_cnoise, on && fx.ColorNoise > 0f);
            if (_cnoise.go.activeSelf)
            {
                Gfx.SetTex(_cnoise.m, Gfx.ColorNoise[_rng.Next(4)]);
                Gfx.SetUV(_cnoise.mesh, (float)_rng.NextDouble(), (float)_rng.NextDouble(), rt.width / 6f / 160f, rt.height / 2f / 120f);
                Col(_cnoise, new Color(1f, 1f, 1f, Mathf.Clamp01(fx.ColorNoise * s * S.GrainBoost)));
                Place(_cnoise, 0f, 0f, _aspect, 1f);
            }

            Show(_scan, on && fx.Scanlines > 0f);
            if (_scan.go.activeSelf)
            {
                // the vertical repeat is half the pixel rows, e.g. 480 rows gives 240.
                Gfx.SetUV(_scan.mesh, 0f, 0f, 1f, rt.height / 2f); // one alternating pair per pixel row
                Col(_scan, new Color(1f, 1f, 1f, Mathf.Clamp01(fx.Scanlines * s)));
                Place(_scan, 0f, 0f, _aspect, 1f);
            }

            bool trk = on && fx.Tracking > 0f;
            Show(_band, trk); Show(_head, trk);
            if (trk)
            {
                // The band drifts down at _bandSpeed screen heights per second, because it is
                // placed at 0.5 - _bandY. Once past 1.15 it restarts at -0.15, so a 0.06 tall band
                // leaves fully below the screen and re-enters from above, with a new speed between
                // 0.03 and 0.15.
                _bandY += _bandSpeed * Time.unscaledDeltaTime;
                if (_bandY > 1.15f) { _bandY = -0.15f; _bandSpeed = 0.03f + (float)_rng.NextDouble() * 0.12f; }
                float wobble = ((float)_rng.NextDouble() - 0.5f) * 0.01f; // sideways bend as it drifts
                Gfx.SetUV(_band.mesh, (float)_rng.NextDouble(), 0f, 1.5f, 1f); // static in different places along it
                Col(_band, new Color(1f, 1f, 1f, Mathf.Clamp01(fx.Tracking * s)));
                // slightly wider than the screen so the sideways wobble never shows the band's
                // ends.
                Place(_band, wobble, 0.5f - _bandY, _aspect * 1.02f, 0.06f);
                Gfx.SetUV(_head.mesh, (float)_rng.NextDouble(), 0f, 2.5f, 1f);
                Col(_head, new Color(1f, 1f, 1f, Mathf.Clamp01(fx.Tracking * 0.8f * s)));
                // the strip spans -0.5 to -0.475.
                Place(_head, wobble * 3f, -0.4875f, _aspect * 1.04f, 0.025f); // thin strip resting on the bottom edge
            }

            // A profile letterbox ratio overrides the setting, which otherwise means 2.39. Bars
            // appear only when the picture is narrower than that ratio.
            float lb = fx.Letterbox > 0f ? fx.Letterbox : (S.Letterbox ? 2.39f : 0f);
            bool box = lb > 0f && _aspect < lb;
            Show(_lbTop, box); Show(_lbBot, box);
            if (box)
            {
                // each bar is half the missing height, e.g. aspect 1.778 against 2.39 gives (1 -
                // 0.744) / 2 ≈ 0.128 of the height.
                float strip = (1f - _aspect / lb) * 0.5f;
                Col(_lbTop, Color.black); Col(_lbBot, Color.black);
                Place(_lbTop, 0f, 0.5f - strip * 0.5f, _aspect * 1.01f, strip);
                Place(_lbBot, 0f, -0.5f + strip * 0.5f, _aspect * 1.01f, strip);
            }

            bool fl = CameraRig.FlashTimer > 0f;
            Show(_flash, fl);
            // full white while the timer is at 0.18 or more, fading linearly to zero as it runs
            // out.
            if (fl) { Col(_flash, new Color(1f, 1f, 1f, Mathf.Clamp01(CameraRig.FlashTimer / 0.18f))); Place(_flash, 0f, 0f, _aspect, 1f); }

            _boxUsed = _dotUsed = _textUsed = 0;
            // a HUD exception is only logged, and the hiding loops below still run, so quads from
            // the last frame don't linger.
            try { HudLayout.Draw(this, fx); } catch (Exception e) { Core.Log.Warning("HUD: " + e.Message); }
            for (int i = _boxUsed; i < _boxes.Count; i++) Show(_boxes[i], false);
            for (int i = _dotUsed; i < _dots.Count; i++) Show(_dots[i], false);
            for (int i = _textUsed; i < _texts.Count; i++) { Show(_texts[i].q, false); }
        }

        public float Aspect => _aspect;

        public bool Osd { set { _osd = value; } }

        readonly List<Quad> _boxes = new List<Quad>();
        readonly List<Quad> _dots = new List<Quad>();
        int _boxUsed, _dotUsed;

        /// <summary>
        /// x, y, w, h are in 0..1 screen fractions from the top-left, y down. Only x and w are
        /// scaled by aspect, e.g. x 0, w 0.5 gives a centre at -0.25 * aspect.
        /// </summary>
        public void Box(float x, float y, float w, float h, Color c)
        {
            if (_boxUsed >= _boxes.Count) _boxes.Add(Fx(Gfx.White, QBox));
            var q = _boxes[_boxUsed++];
            Show(q, true); Col(q, c);
            Place(q, (x + w / 2f - 0.5f) * _aspect, 0.5f - (y + h / 2f), w * _aspect, h);
        }

        /// <summary>
        /// the size is in screen heights and not scaled by aspect, so the dot stays round, with (x,
        /// y) as its top-left corner.
        /// </summary>
        public void Dot(float x, float y, float size, Color c)
        {
            if (_dotUsed >= _dots.Count) _dots.Add(Fx(Gfx.Circle, QBox + 1));
            var q = _dots[_dotUsed++];
            Show(q, true); Col(q, c);
            Place(q, (x - 0.5f) * _aspect + size / 2f, 0.5f - y - size / 2f, size, size);
        }

        /// <summary>
        /// HUD queues 3150 and 3160 sit above every effect quad (3100 to 3110), so boxes, then
        /// dots, then text draw over the grain and bars.
        /// </summary>
        const int QFx = 3100, QBox = QFx + 50, QText = QFx + 60;

        /// <summary>
        /// each slot keeps its texture and the last string and alignment rendered into it.
        /// </summary>
        class TextSlot { public Quad q; public Texture2D tex; public string s; public int ax; }
        readonly List<TextSlot> _texts = new List<TextSlot>();
        int _textUsed;
        bool _osd;

        public void Text(float x, float y, string s, float size, Color c, TextAnchor anchor = TextAnchor.UpperLeft)
        {
            // an empty string returns before claiming a slot, so it leaves the pool count
            // unchanged.
            if (string.IsNullOrEmpty(s)) return;
            if (_textUsed >= _texts.Count) _texts.Add(new TextSlot { q = Fx(Gfx.White, QText) });
            var t = _texts[_textUsed++];
            Show(t.q, true);
            var lines = s.Split('\n');
            int cols = 1;
            foreach (var l in lines) cols = Math.Max(cols, l.Length);
            // 2 is right, 1 is centre and 0 is left, and the same code is passed on to Art.Render.
            int ax = anchor == TextAnchor.UpperRight || anchor == TextAnchor.MiddleRight || anchor == TextAnchor.LowerRight ? 2
                   : anchor == TextAnchor.UpperCenter || anchor == TextAnchor.MiddleCenter || anchor == TextAnchor.LowerCenter ? 1 : 0;
            // Only a changed string or alignment is re-rendered. Colour is applied separately
            // through Col, since glyphs are drawn in white.
            if (t.s != s || t.ax != ax)
            {
                t.s = s;
                t.ax = ax;
                int w = cols * Art.CW, h = lines.Length * Art.CH;
                // the texture is replaced only when its pixel size changes, and the old one is
                // destroyed first.
                if (t.tex == null || t.tex.width != w || t.tex.height != h)
                {
                    if (t.tex != null) UnityEngine.Object.Destroy(t.tex);
                    t.tex = Art.NewTextTexture(w, h);
                    Gfx.SetTex(t.q.m, t.tex);
                }
                Art.Render(t.tex, s, Color.white, Color.black, new Color(0, 0, 0, 0), ax);
            }
            Col(t.q, c);
            // The height is 1.28 times the size per line, and the width keeps the texture's pixel
            // aspect, e.g. size 0.03 with two lines gives 0.0768 tall.
            float ch = size * 1.28f * lines.Length;
            float cw = ch * (cols * Art.CW) / (lines.Length * Art.CH);
            float cxp = (x - 0.5f) * _aspect;
            float cy = 0.5f - y;
            // lower anchors put y at the text's bottom edge. All others, middle included, hang the
            // text below y.
            float pcy = anchor == TextAnchor.LowerLeft || anchor == TextAnchor.LowerCenter || anchor == TextAnchor.LowerRight ? cy + ch / 2f : cy - ch / 2f;
            float pcx = ax == 2 ? cxp - cw / 2f : ax == 1 ? cxp : cxp + cw / 2f;
            Place(t.q, pcx, pcy, cw, ch);
        }
    }
}
