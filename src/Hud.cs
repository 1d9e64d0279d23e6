/*
 * Draws the camera's render texture on the desktop during IMGUI repaints, either filling the
 * screen or as a framed picture-in-picture in a chosen corner, aspect-fitted inside that area.
 * When Overlay reports ready, only the image is drawn; otherwise effect layers, a guide letterbox,
 * the HUD layout and the photo flash follow, in that order. HudLayout draws through the private
 * ImguiCanvas, which maps fractional coordinates onto the final image rect. The canvas and Draw
 * share one GUIStyle that Draw creates lazily, so Text works only after Draw has reached that
 * step.
 */
using UnityEngine;

namespace Camerium;

public static class Hud
{
    public static void OnEffectChanged() { }

    private static GUIStyle _style;
    private static Font _osdFont;
    /// <summary>
    /// The OS font lookup runs at most once; if it throws or finds nothing, _osdFont stays null and
    /// OSD text keeps the style's own font.
    /// </summary>
    private static bool _osdTried;
    private static readonly System.Random Rng = new();
    /// <summary>
    /// _bandY is the tracking band's top edge as a fraction of image height. It wraps from 1.15
    /// back to -0.15, so a band 0.06 tall leaves past the bottom and re-enters from above.
    /// </summary>
    private static float _bandY = 0.3f, _bandSpeed = 0.05f;
    private static int _noiseIdx, _blockIdx;
    private static float _blockTimer;

    private static Settings S => Core.S;

    /// <summary>The HUD layout's canvas, drawn with IMGUI over the image rect; OSD text uses a
    /// monospace OS font.</summary>
    private sealed class ImguiCanvas : IHudCanvas
    {
        /// <summary>
        /// Pixel rect of the image; every canvas coordinate and size is a fraction of it. For
        /// example, x = 0.5 on an 800 px wide rect starting at 100 lands at 500.
        /// </summary>
        public Rect R;
        private bool _osd;
        public float Aspect => R.width / R.height;
        public bool Osd { set => _osd = value; }
        public void Box(float x, float y, float w, float h, Color c)
        { GUI.color = c; GUI.DrawTexture(new Rect(R.x + x * R.width, R.y + y * R.height, w * R.width, h * R.height), Gfx.White); GUI.color = Color.white; }
        /// <summary>
        /// The diameter comes from height alone, so the circle stays round whatever the aspect; x
        /// and y place its top-left corner, not its centre.
        /// </summary>
        public void Dot(float x, float y, float size, Color c)
        { float d = R.height * size; GUI.color = c; GUI.DrawTexture(new Rect(R.x + x * R.width, R.y + y * R.height, d, d), Gfx.Circle); GUI.color = Color.white; }
        public void Text(float x, float y, string s, float size, Color c, TextAnchor anchor = TextAnchor.UpperLeft)
        {
            if (_osd && !_osdTried) { _osdTried = true; try { _osdFont = Font.CreateDynamicFontFromOSFont(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(new[] { "Consolas", "Lucida Console", "Courier New" }), 32); } catch { } }
            // The style is shared, so the OSD font is swapped in only for this call and restored
            // at the end.
            var restoreFont = _style.font;
            if (_osd && _osdFont != null) _style.font = _osdFont;
            // Size is a fraction of the rect's height: 600 px at size 0.04 gives 24, never below
            // 8.
            _style.fontSize = Mathf.Max(8, Mathf.RoundToInt(R.height * size));
            _style.alignment = anchor;
            Rect r = new(R.x + x * R.width, R.y + y * R.height, 0, 0);
            // The label box spans 90% of the rect's width and 1.6 times the font size per line, so
            // two lines at 24 px are 76.8 px tall.
            float w = R.width * 0.9f, h = _style.fontSize * 1.6f * s.Split('\n').Length;
            // Right and centre anchors make x the box's right edge or centre, and lower anchors
            // make y its bottom. Middle anchors leave y as the top.
            switch (anchor) { case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: r.x -= w; break;
                              case TextAnchor.UpperCenter: case TextAnchor.MiddleCenter: case TextAnchor.LowerCenter: r.x -= w / 2; break; }
            switch (anchor) { case TextAnchor.LowerLeft: case TextAnchor.LowerCenter: case TextAnchor.LowerRight: r.y -= h; break; }
            r.width = w; r.height = h;
            _style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * c.a);
            // The outline offset grows with the font: 24 px gives the 1.5 floor, 48 px gives 3.
            float off = Mathf.Max(1.5f, _style.fontSize / 16f);
            int step = _osd ? 8 : 1;                                    // the OSD font gets an 8-way outline, other text a single shadow
            for (int i = 0; i < step; i++)
            {
                // The OSD draws eight copies at 45° steps around the text. Other text draws one
                // copy at 45°, which lands down and to the right because GUI y grows downward.
                float a = _osd ? i * Mathf.PI / 4 : Mathf.PI / 4;
                GUI.Label(new Rect(r.x + Mathf.Cos(a) * off, r.y + Mathf.Sin(a) * off, r.width, r.height), s, _style);
            }
            _style.normal.textColor = c;
            GUI.Label(r, s, _style);
            _style.font = restoreFont;
        }
    }
    private static readonly ImguiCanvas Canvas = new();

    public static void Draw()
    {
        if (!S.Enabled || !CameraRig.Alive || CameraRig.RT == null || S.Desktop == DesktopOutput.Off) return;
        // draw only on repaint events (once per GUI cycle)
        var ev = Event.current;
        // IMGUI calls back several times per frame for layout and input; drawing only on Repaint
        // keeps the image from being drawn more than once.
        if (ev == null || ev.type != EventType.Repaint) return;
        Gfx.Init();
        var rt = CameraRig.Display != null ? CameraRig.Display : CameraRig.RT;
        float sw = Screen.width, sh = Screen.height;

        Rect view;
        if (S.Desktop == DesktopOutput.Fullscreen)
        {
            view = new Rect(0, 0, sw, sh);
            GUI.color = Color.black;
            GUI.DrawTexture(view, Gfx.White);
        }
        else
        {
            // Height 1080 and PipSize 0.25 give a 270 px high view; a 1920×1080 texture makes it
            // 480 wide. It sits 16 px from the chosen corner, over a 3 px dark border.
            float pipH = sh * Mathf.Clamp(S.PipSize, 0.1f, 0.9f);
            float pipW = pipH * rt.width / rt.height;
            float x = S.PipCorner is Corner.TopLeft or Corner.BottomLeft ? 16 : sw - pipW - 16;
            float y = S.PipCorner is Corner.TopLeft or Corner.TopRight ? 16 : sh - pipH - 16;
            view = new Rect(x, y, pipW, pipH);
            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.DrawTexture(new Rect(x - 3, y - 3, pipW + 6, pipH + 6), Gfx.White);
        }
        GUI.color = Color.white;

        // image rect: aspect-fit
        float target = (float)rt.width / rt.height;
        Rect img;
        // A wider view gets side bars and a taller one gets top and bottom bars. For example, a
        // 1920×1200 view with a 16:9 image falls to the else branch: h = 1080, offset 60 px down.
        if (view.width / view.height > target) { float w = view.height * target; img = new Rect(view.x + (view.width - w) / 2f, view.y, w, view.height); }
        else { float h = view.width / target; img = new Rect(view.x, view.y + (view.height - h) / 2f, view.width, h); }
        GUI.DrawTexture(img, rt, ScaleMode.StretchToFill, false);

        // while the overlay is ready, nothing else is drawn here
        if (Overlay.Ready) return;

        var fx = CameraRig.Fx;

        // effect overlay layers
        if (S.OverlayFx) DrawOverlayFx(img, fx, rt);

        // guide letterbox from the active effect or the manual switch
        float lb = fx.Letterbox > 0 ? fx.Letterbox : (S.Letterbox ? 2.39f : 0f);
        // Bars apply only when the image is narrower than the target ratio. A 1600×900 image at
        // 2.39 keeps about 669 px, so each bar is about 115 px; the HUD is then laid out inside
        // the bars.
        if (lb > 0 && img.width / img.height < lb)
        {
            float barH = (img.height - img.width / lb) / 2f;
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(img.x, img.y, img.width, barH), Gfx.White);
            GUI.DrawTexture(new Rect(img.x, img.yMax - barH, img.width, barH), Gfx.White);
            img = new Rect(img.x, img.y + barH, img.width, img.height - barH * 2f);
        }

        // This must run before HudLayout.Draw, because Canvas.Text reads and changes _style.
        if (_style == null) _style = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, richText = true, wordWrap = false };

        Canvas.R = img;
        HudLayout.Draw(Canvas, fx);
        // shutter flash from a photo capture (CameraRig decays it)
        if (CameraRig.FlashTimer > 0f) { GUI.color = new Color(1, 1, 1, Mathf.Clamp01(CameraRig.FlashTimer / 0.18f)); GUI.DrawTexture(img, Gfx.White); }
        GUI.color = Color.white;
    }

    private static void DrawOverlayFx(Rect img, EffectProfile fx, RenderTexture rt)
    {
        float s = Mathf.Clamp(S.EffectStrength, 0f, 2f);

        // black lift: a tinted wash over the whole image
        if (fx.BlackLift > 0f)
        {
            var c = fx.LiftColor; c.a = fx.BlackLift * s;
            GUI.color = c;
            GUI.DrawTexture(img, Gfx.White);
        }

        // block-noise patch: picks a new pattern after a short random time
        if (fx.Blocks > 0f)
        {
            _blockTimer -= Time.unscaledDeltaTime;
            // A new block pattern, from 0 to 3, is picked every 0.08–0.38 s instead of every
            // frame.
            if (_blockTimer <= 0f) { _blockIdx = Rng.Next(4); _blockTimer = 0.08f + (float)Rng.NextDouble() * 0.3f; }
            GUI.color = new Color(1, 1, 1, fx.Blocks * s);
            // The tile count follows the render texture's size: 1920 px wide gives 1920/8/48 = 5
            // across.
            GUI.DrawTextureWithTexCoords(img, Gfx.Blocks[_blockIdx],
                new Rect((_blockIdx * 0.37f) % 1f, 0f, (rt.width / 8f) / 48f, (rt.height / 8f) / 36f), true);
        }

        // dust specks
        if (fx.Specks > 0f)
        {
            GUI.color = new Color(1, 1, 1, fx.Specks * s);
            GUI.DrawTextureWithTexCoords(img, Gfx.Specks[Rng.Next(4)],
                new Rect((float)Rng.NextDouble(), (float)Rng.NextDouble(), (rt.width / 2.5f) / 96f, (rt.height / 2.5f) / 72f), true);
        }

        // static noise (drawn over the black lift)
        if (fx.Noise > 0f)
        {
            // Noise steps through its four textures on every repaint, with a random offset each
            // time.
            _noiseIdx = (_noiseIdx + 1) % 4;
            var c = fx.NoiseTint; c.a = fx.Noise * s;
            GUI.color = c;
            GUI.DrawTextureWithTexCoords(img, Gfx.Noise[_noiseIdx], new Rect((float)Rng.NextDouble(), (float)Rng.NextDouble(), img.width / 160f / 3f, img.height / 120f / 3f), true);
        }
        // color noise
        if (fx.ColorNoise > 0f)
        {
            GUI.color = new Color(1, 1, 1, fx.ColorNoise * s);
            GUI.DrawTextureWithTexCoords(img, Gfx.ColorNoise[Rng.Next(4)], new Rect((float)Rng.NextDouble(), (float)Rng.NextDouble(), img.width / 160f / 8f, img.height / 120f / 3f), true);
        }
        // scanlines
        if (fx.Scanlines > 0f)
        {
            GUI.color = new Color(1, 1, 1, fx.Scanlines * s);
            // The scanline UV height is capped by the texture height: a 1080 px image rect gives
            // min(rt.height, 540)/2 = 270.
            GUI.DrawTextureWithTexCoords(img, Gfx.Scan, new Rect(0f, 0f, 1f, Mathf.Min(rt.height, img.height / 2f) / 2f));
        }

        // tracking band sweeping the frame (tape effect)
        if (fx.Tracking > 0f)
        {
            _bandY += _bandSpeed * Time.unscaledDeltaTime;
            // Each new pass picks a speed between 0.03 and 0.15 image heights per second.
            if (_bandY > 1.15f) { _bandY = -0.15f; _bandSpeed = 0.03f + (float)Rng.NextDouble() * 0.12f; }
            // The band also shakes sideways by up to ±3 px on every repaint.
            float jit = ((float)Rng.NextDouble() - 0.5f) * 6f;
            GUI.color = new Color(1, 1, 1, fx.Tracking * s);
            GUI.DrawTextureWithTexCoords(new Rect(img.x + jit, img.y + img.height * _bandY, img.width, img.height * 0.06f),
                Gfx.Band, new Rect((float)Rng.NextDouble(), 0f, 1.5f, 1f), true);
        }
        GUI.color = Color.white;
    }
}
