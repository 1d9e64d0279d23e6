/*
 * Loads two PNGs embedded in the assembly: a device atlas texture that mesh UV callbacks point
 * into, and a glyph sheet copied into byte arrays for software text drawing. The atlas has a top
 * band of per-colour shade columns and a front-panel region below it, addressed through the swatch
 * and panel mappings. Text rendering fills a texture with the background, scales each line's glyph
 * cells to fit, bilinearly samples fill and alpha, and blends ink and outline over the background.
 * Until loading has succeeded, text rendering produces only the background fill.
 */
using System;
using System.IO;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Camerium;

public static class Art
{
    // -- embedded atlas ------------------------------------------------------
    public static Texture2D Atlas;
    public static bool Ready;
    /// <summary>
    /// Glyph cell size in sheet pixels; the sheet holds 16 cells per row, starting at ASCII 32.
    /// </summary>
    public const int CW = 40, CH = 64;                 // character cell
    /// <summary>
    /// Fill comes from the red channel and coverage from the alpha channel; because GetPixels32
    /// starts at the bottom row, the flip makes array row 0 the sheet's top row, matching the
    /// top-down cell offsets used in sampling.
    /// </summary>
    static byte[] _gFill, _gAlpha;
    static int _gw, _gh;
    static bool _tried;

    // -- atlas colours -------------------------------------------------------
    public const int Body = 0;
    public const int Rubber = 1;
    public const int Orange = 2;
    public const int Key = 3;
    public const int KeySide = 4;
    public const int Metal = 5;
    public const int Glass = 6;
    public const int Red = 7;
    public const int PanelDark = 8;
    public const int Black = 9;
    public const int White = 10;
    public const int DarkMetal = 11;
    public const int LedOn = 12;
    public const int LedOff = 13;
    public const int BlueGlass = 14;
    public const int Cream = 15;

    public static bool Load()
    {
        // Only the first call tries to load, so a failure is never retried.
        if (_tried) return Ready;
        _tried = true;
        try
        {
            Atlas = LoadPng("device_atlas.png", FilterMode.Point);
            var g = LoadPng("glyphs.png", FilterMode.Point);
            _gw = g.width; _gh = g.height;
            var px = g.GetPixels32();
            _gFill = new byte[_gw * _gh]; _gAlpha = new byte[_gw * _gh];
            for (int y = 0; y < _gh; y++)
                for (int x = 0; x < _gw; x++)
                {
                    var c = px[y * _gw + x];
                    int i = (_gh - 1 - y) * _gw + x;   // flip to bottom-up sample space
                    _gFill[i] = c.r; _gAlpha[i] = c.a;
                }
            UnityEngine.Object.Destroy(g);
            // A glyph-sheet failure throws into the catch, so success here depends on both images.
            Ready = Atlas != null;
        }
        catch (Exception e) { Core.Log.Error("Art load failed: " + e); Ready = false; }
        return Ready;
    }

    static Texture2D LoadPng(string name, FilterMode filter)
    {
        var asm = Assembly.GetExecutingAssembly();
        string res = null;
        foreach (var n in asm.GetManifestResourceNames())
            if (n.EndsWith(name, StringComparison.OrdinalIgnoreCase)) res = n;
        if (res == null) throw new FileNotFoundException("embedded " + name);
        byte[] bytes;
        using (var s = asm.GetManifestResourceStream(res))
        using (var ms = new MemoryStream()) { s.CopyTo(ms); bytes = ms.ToArray(); }
        // The 2x2 size is a placeholder that LoadImage replaces with the PNG's size; passing false
        // keeps the pixels readable for GetPixels32.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(t, bytes, false);
        t.filterMode = filter; t.wrapMode = TextureWrapMode.Clamp; t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    // -- model lighting ------------------------------------------------------
    static readonly Vector3 LightDir = new Vector3(-0.4f, 0.75f, -0.55f).normalized;

    /// <summary>
    /// Returns brightness clamped to 0.32..1.22. For an upward normal (0,1,0): d≈0.741, giving
    /// 0.4+0.459+0.10+0 ≈ 0.96.
    /// </summary>
    public static float Shade(Vector3 n)
    {
        // one sun + sky bounce
        if (Gfx.IsLit) return 0.9f + 0.06f * n.y;              // near-flat
        float d = Mathf.Max(0f, Vector3.Dot(n, LightDir));
        return Mathf.Clamp(0.4f + 0.62f * d + 0.10f * (n.y * 0.5f + 0.5f) + 0.08f * Mathf.Max(0f, -n.z), 0.32f, 1.22f);
    }

    // atlas layout (2048x1536): per-colour swatch columns, then the panel below
    public static Vector2 Swatch(int col, float shade) =>
        new((col * 128 + 64) / 2048f, (2f + Mathf.InverseLerp(0.32f, 1.22f, shade) * 251f) / 1536f);

    /// <summary>
    /// Takes panel-centred coordinates and maps them to u in 0.002..0.998 and rows 256..1535, so
    /// (0,0) lands at u 0.5, row ≈895.5.
    /// </summary>
    public static Vector2 Panel(float x, float y) =>
        new(Mathf.Clamp((x + FaceLayout.PanelW / 2f) / FaceLayout.PanelW, 0.002f, 0.998f), (256f + Mathf.Clamp01((y + FaceLayout.PanelH / 2f) / FaceLayout.PanelH) * 1279f) / 1536f);

    // UVFn: features on the front plate, swatch everywhere else
    public static MeshKit.UVFn Sw(int col) => (p, n) => Swatch(col, Shade(n));
    /// <summary>
    /// Only faces whose normal points mostly along -Z (z &lt; -0.7) get panel UVs; all other faces
    /// get the shaded side colour.
    /// </summary>
    public static MeshKit.UVFn Front(int sideCol) =>
        (p, n) => n.z < -0.7f ? Panel(p.x, p.y) : Swatch(sideCol, Shade(n));

    // -- runtime displays ----------------------------------------------------
    public static Texture2D NewTextTexture(int w, int h)
    {
        // Each side is at least 4 pixels.
        var t = new Texture2D(Mathf.Max(4, w), Mathf.Max(4, h), TextureFormat.RGBA32, false);
        t.filterMode = FilterMode.Point; t.wrapMode = TextureWrapMode.Clamp; t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    public static void Render(Texture2D tex, string s, Color ink, Color outline, Color bg, int align = 1, float pad = 0.08f)
    {
        int W = tex.width, H = tex.height;
        var buf = new Color32[W * H];
        var bg32 = (Color32)bg;
        for (int i = 0; i < buf.Length; i++) buf[i] = bg32;

        if (Ready && !string.IsNullOrEmpty(s))
        {
            var lines = s.Split('\n');
            int maxLen = 1;
            foreach (var line in lines) maxLen = Math.Max(maxLen, line.Length);
            float availW = W * (1f - pad * 2f);
            // Picks the smaller of the height fit (one pad) and the width fit (a pad on each
            // side). For a 256x64 texture and "12:34": 0.92 vs 1.075, so scale 0.92.
            float scale = Mathf.Min(H * (1f - pad) / (lines.Length * CH), availW / (maxLen * CW));
            float cw = CW * scale, ch = CH * scale;
            // Vertical positions count from the top; DrawGlyph flips them into Unity's bottom-up
            // rows.
            float y0 = (H - lines.Length * ch) / 2f;
            for (int li = 0; li < lines.Length; li++)
            {
                string line = lines[li];
                float lw = line.Length * cw;
                // 0 aligns left and 2 aligns right; any other value centres the line.
                float x = align switch { 0 => W * pad, 2 => W - W * pad - lw, _ => (W - lw) / 2f };
                float y = y0 + li * ch;
                for (int ci = 0; ci < line.Length; ci++)
                {
                    int code = line[ci];
                    if (code == '\u00b7') code = 45;            // middle dot -> hyphen
                    // Anything outside printable ASCII becomes '?'.
                    if (code < 32 || code > 126) code = 63;
                    if (code == 32) continue;
                    // For 'A' (65): idx 33, so the cell starts at gx=40, gy=128.
                    int idx = code - 32, gx = (idx % 16) * CW, gy = (idx / 16) * CH;
                    DrawGlyph(buf, W, H, gx, gy, x + ci * cw, y, scale, ink, outline);
                }
            }
        }
        tex.SetPixels32(new Il2CppStructArray<Color32>(buf));
        tex.Apply(false);
    }

    static void DrawGlyph(Color32[] buf, int w, int h, int gx, int gy, float dx0, float dy0, float scale, Color ink, Color outline)
    {
        int x0 = Mathf.FloorToInt(dx0), y0 = Mathf.FloorToInt(dy0);
        int x1 = Mathf.CeilToInt(dx0 + CW * scale), y1 = Mathf.CeilToInt(dy0 + CH * scale);
        for (int dy = Math.Max(0, y0); dy < Math.Min(h, y1); dy++)
        {
            // Maps the destination pixel centre back to a sample position in glyph pixels.
            float sy = (dy + 0.5f - dy0) / scale - 0.5f;
            for (int dx = Math.Max(0, x0); dx < Math.Min(w, x1); dx++)
            {
                float sx = (dx + 0.5f - dx0) / scale - 0.5f;
                Sample(gx, gy, sx, sy, out float fill, out float alpha);
                if (alpha <= 0.004f) continue;
                // Dividing fill by coverage gives a 0..1 mix factor, where 1 means ink and 0 means
                // outline.
                float k = Mathf.Clamp01(fill / Mathf.Max(alpha, 1e-4f));
                var c = Color.Lerp(outline, ink, k);
                float a = alpha * Mathf.Lerp(outline.a, ink.a, k);
                int i = (h - 1 - dy) * w + dx;
                var bg = (Color)buf[i];
                // Standard source-over blend onto the background already in the buffer.
                buf[i] = new Color(c.r * a + bg.r * (1 - a), c.g * a + bg.g * (1 - a), c.b * a + bg.b * (1 - a), a + bg.a * (1 - a));
            }
        }
    }

    static void Sample(int gx, int gy, float sx, float sy, out float fill, out float alpha)
    {
        // Bilinear sampling over the four neighbouring glyph pixels. Samples outside the cell are
        // skipped, so edges fade out instead of reading the next glyph.
        int ix = Mathf.FloorToInt(sx), iy = Mathf.FloorToInt(sy);
        float fx = sx - ix, fy = sy - iy;
        fill = 0f; alpha = 0f;
        for (int my = 0; my < 2; my++)
            for (int mx = 0; mx < 2; mx++)
            {
                int X = ix + mx, Y = iy + my;
                if (X < 0 || Y < 0 || X >= CW || Y >= CH) continue;
                float w = (mx == 0 ? 1 - fx : fx) * (my == 0 ? 1 - fy : fy);
                int i = (gy + Y) * _gw + gx + X;
                fill += (_gFill[i] / 255f) * w; alpha += (_gAlpha[i] / 255f) * w;
            }
    }
}
