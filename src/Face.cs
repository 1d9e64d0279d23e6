/*
 * Describes the camera's control panel and supplies its rendering helpers. FaceLayout is a fixed
 * table of named rectangles for keys, toggles and readouts placed around a screen area. Gfx
 * resolves shaders from fallback name lists, generates textures from a fixed-seed random
 * generator, and builds materials and primitives without colliders. Gfx.Init must run before its
 * shader and texture fields are read; until then they are null, Mat returns null, and Prim keeps
 * the primitive's own material.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Camerium
{
    /// <summary>
    /// Layout of the buttons and displays on the camera's control panel, in camera-local metres.
    /// </summary>
    public static class FaceLayout
    {
        /// <summary>
        /// In every entry of Items, (X0, Y0) is the lower-left corner and (X1, Y1) the upper-right,
        /// so the width is X1 - X0 and the height is Y1 - Y0.
        /// </summary>
        public struct Item
        {
            public string Id;
            public string Kind; // key | lcdkey | toggle | lcd
            public float X0, Y0, X1, Y1;
        }

        // panel surface extent in camera-local metres
        public const float PanelW = 0.326f, PanelH = 0.2038f;
        /// <summary>
        /// The controls border the screen rectangle without overlapping it: the top row starts at Y
        /// 0.066, above ScreenT 0.058; the right column starts at X 0.058, right of ScreenR 0.052;
        /// and the bottom row ends at Y -0.06, below ScreenB -0.05.
        /// </summary>
        public const float ScreenL = -0.157f, ScreenB = -0.05f, ScreenR = 0.052f, ScreenT = 0.058f;

        /// <summary>
        /// The top row holds previous, name and next keys for mode and for effect, mirrored about X
        /// 0. The right column stacks minus, value and plus triples for Fov, Zoom and Smooth, each
        /// 0.023 high and stepping down by 0.027, with Flip below them. All coordinates stay within
        /// ±0.163 (PanelW / 2) horizontally and ±0.1019 (PanelH / 2) vertically.
        /// </summary>
        public static readonly Item[] Items = new[]
        {
            new Item { Id = "ModePrev", Kind = "key", X0 = -0.157f, Y0 = 0.066f, X1 = -0.133f, Y1 = 0.092f },
            new Item { Id = "ModeName", Kind = "lcdkey", X0 = -0.131f, Y0 = 0.066f, X1 = -0.034f, Y1 = 0.092f },
            new Item { Id = "ModeNext", Kind = "key", X0 = -0.032f, Y0 = 0.066f, X1 = -0.008f, Y1 = 0.092f },
            new Item { Id = "FxPrev", Kind = "key", X0 = 0.008f, Y0 = 0.066f, X1 = 0.032f, Y1 = 0.092f },
            new Item { Id = "FxName", Kind = "lcdkey", X0 = 0.034f, Y0 = 0.066f, X1 = 0.131f, Y1 = 0.092f },
            new Item { Id = "FxNext", Kind = "key", X0 = 0.133f, Y0 = 0.066f, X1 = 0.157f, Y1 = 0.092f },
            new Item { Id = "FovMinus", Kind = "key", X0 = 0.058f, Y0 = 0.0325f, X1 = 0.079f, Y1 = 0.0555f },
            new Item { Id = "FovVal", Kind = "lcd", X0 = 0.081f, Y0 = 0.0325f, X1 = 0.134f, Y1 = 0.0555f },
            new Item { Id = "FovPlus", Kind = "key", X0 = 0.136f, Y0 = 0.0325f, X1 = 0.157f, Y1 = 0.0555f },
            new Item { Id = "ZoomMinus", Kind = "key", X0 = 0.058f, Y0 = 0.0055f, X1 = 0.079f, Y1 = 0.0285f },
            new Item { Id = "ZoomVal", Kind = "lcd", X0 = 0.081f, Y0 = 0.0055f, X1 = 0.134f, Y1 = 0.0285f },
            new Item { Id = "ZoomPlus", Kind = "key", X0 = 0.136f, Y0 = 0.0055f, X1 = 0.157f, Y1 = 0.0285f },
            new Item { Id = "SmoothMinus", Kind = "key", X0 = 0.058f, Y0 = -0.0215f, X1 = 0.079f, Y1 = 0.0015f },
            new Item { Id = "SmoothVal", Kind = "lcd", X0 = 0.081f, Y0 = -0.0215f, X1 = 0.134f, Y1 = 0.0015f },
            new Item { Id = "SmoothPlus", Kind = "key", X0 = 0.136f, Y0 = -0.0215f, X1 = 0.157f, Y1 = 0.0015f },
            new Item { Id = "Flip", Kind = "key", X0 = 0.058f, Y0 = -0.05f, X1 = 0.157f, Y1 = -0.027f },
            new Item { Id = "Photo", Kind = "key", X0 = -0.157f, Y0 = -0.087f, X1 = -0.116f, Y1 = -0.06f },
            new Item { Id = "Light", Kind = "toggle", X0 = -0.113f, Y0 = -0.087f, X1 = -0.072f, Y1 = -0.06f },
            new Item { Id = "Hud", Kind = "toggle", X0 = -0.069f, Y0 = -0.087f, X1 = -0.028f, Y1 = -0.06f },
            new Item { Id = "Fx", Kind = "toggle", X0 = -0.025f, Y0 = -0.087f, X1 = 0.016f, Y1 = -0.06f },
            new Item { Id = "Quality", Kind = "lcdkey", X0 = 0.019f, Y0 = -0.087f, X1 = 0.06f, Y1 = -0.06f },
            new Item { Id = "Rec", Kind = "lcdkey", X0 = 0.064f, Y0 = -0.087f, X1 = 0.157f, Y1 = -0.06f },
        };
    }

    /// <summary>
    /// Shader lookup with fallbacks, plus generated textures and material helpers.
    /// Everything goes through Find/Mat/Blit instead of direct shader references so a missing
    /// shader falls back instead of crashing.
    /// </summary>
    public static class Gfx
    {
        /// <summary>
        /// Set before any work is done, so a failure partway through Init still leaves it true, and
        /// later calls then do nothing.
        /// </summary>
        private static bool _init;
        public static Shader Opaque;
        public static Shader Blend;
        /// <summary>
        /// True only when Opaque resolved to one of the two URP Lit candidates; Mat uses it to
        /// decide whether to apply surface settings.
        /// </summary>
        public static bool IsLit;
        public static Texture2D White, Circle, Scan, Band, EdgeFade;
        /// <summary>
        /// Four frames each, filled by Init; null until Init has run.
        /// </summary>
        public static Texture2D[] Noise, ColorNoise;
        public static Texture2D[] Blocks, Specks;
        public static string ShaderInfo = "not initialised";
        /// <summary>
        /// Fixed seed, so the generated textures come out the same on every run as long as the Make
        /// calls keep their order; adding a call earlier shifts the draws every later texture gets.
        /// </summary>
        private static readonly System.Random Rng = new System.Random(1234);
        private static readonly Dictionary<int, Texture2D> SolidCache = new Dictionary<int, Texture2D>();

        /// <summary>
        /// Resolves the shaders, logs which ones were found, then generates every texture in a
        /// fixed order from Rng. The shader lookups come first, and none of the textures depend on
        /// them.
        /// </summary>
        public static void Init()
        {
            if (_init) return;
            _init = true;
            Blend = Find("UI/Default", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended");
            Opaque = Find(
                "Universal Render Pipeline/Lit (PBR Workflow)",
                "Universal Render Pipeline/Lit",
                "Universal Render Pipeline/Unlit",
                "Unlit/Texture", "Sprites/Default", "UI/Default");
            // Of the Opaque candidates, only the two URP Lit names contain "Lit": "Unlit" has a
            // lowercase l, and the Contains check is case-sensitive.
            IsLit = Opaque != null && Opaque.name.Contains("Lit") && !Opaque.name.Contains("Unlit");
            ShaderInfo = "opaque=" + (Opaque != null ? Opaque.name : "NONE")
                       + ", blend=" + (Blend != null ? Blend.name : "NONE");
            Core.Log.Msg("Shaders: " + ShaderInfo);

            White = Make(4, 4, (x, y) => new Color32(255, 255, 255, 255), FilterMode.Bilinear);
            // Alpha falls from 1 to 0 over one pixel at radius 31.5. For example, pixel (1, 31)
            // lies about 30.50 from the centre, giving alpha 0.996 (253), and pixel (0, 31) lies
            // about 31.50 away, giving about 0.
            Circle = Make(64, 64, (x, y) =>
            {
                float dx = x - 31.5f, dy = y - 31.5f;
                float a = Mathf.Clamp01(31.5f - Mathf.Sqrt(dx * dx + dy * dy));
                return new Color32(255, 255, 255, (byte)(a * 255));
            }, FilterMode.Bilinear);
            // One opaque black row over one clear row, with point filtering and repeat wrap, so
            // tiling gives alternating lines.
            Scan = Make(1, 2, (x, y) => new Color32(0, 0, 0, (byte)(y == 0 ? 255 : 0)), FilterMode.Point);
            Band = Make(256, 32, (x, y) =>
            {
                // The envelope is 0 at rows 0 and 31 and peaks near row 15.5. Each pixel takes a
                // grey of 120 to 254 and, with an 8% chance, full strength; otherwise it gets
                // 0.35.
                float env = Mathf.Sin(y / 31f * Mathf.PI);
                byte v = (byte)Rng.Next(120, 255);
                float coh = Rng.NextDouble() < 0.08 ? 1f : 0.35f;
                return new Color32(v, v, v, (byte)(255f * env * coh));
            }, FilterMode.Bilinear);
            EdgeFade = Make(64, 64, (x, y) =>
            {
                // The opaque edge bows right in the middle rows. At ny 0.5 the edge is 0.6, so
                // alpha is 1 up to nx 0.38 and falls to 0 at nx 0.6; at the top and bottom rows
                // the edge is 0.35. The grey runs from 18 to 40 as ny rises, with blue 4 higher.
                float nx = x / 63f, ny = y / 63f;
                float edge = 0.35f + 0.25f * Mathf.Sin(ny * Mathf.PI);
                float a = Mathf.Clamp01((edge - nx) / 0.22f);
                byte v = (byte)(18f + 22f * ny);
                return new Color32(v, v, (byte)(v + 4), (byte)(Mathf.SmoothStep(0f, 1f, a) * 255));
            }, FilterMode.Bilinear);

            Noise = new Texture2D[4];
            ColorNoise = new Texture2D[4];
            Blocks = new Texture2D[4];
            Specks = new Texture2D[4];
            // Each loop pass draws from the shared Rng, so the four frames of each set differ from
            // one another.
            for (int i = 0; i < 4; i++)
            {
                Noise[i] = Make(160, 120, (x, y) => { byte v = (byte)Rng.Next(0, 256); return new Color32(v, v, v, 255); }, FilterMode.Bilinear);
                ColorNoise[i] = Make(160, 120, (x, y) => new Color32((byte)Rng.Next(0, 256), (byte)Rng.Next(0, 256), (byte)Rng.Next(0, 256), (byte)Rng.Next(80, 256)), FilterMode.Bilinear);
                Blocks[i] = Make(48, 36, (x, y) =>
                {
                    // Half the cells are clear. Of the rest, draws below 0.78 give a dark grey of
                    // 30 to 89 and the others a light grey of 150 to 229. Green and blue are
                    // offset by o (-14 to 13) and clamped to 0–255.
                    double r = Rng.NextDouble();
                    if (r < 0.5) return new Color32(0, 0, 0, 0);
                    byte v = (byte)(r < 0.78 ? Rng.Next(30, 90) : Rng.Next(150, 230));
                    int o = Rng.Next(-14, 14);
                    return new Color32(v, (byte)Mathf.Clamp(v - Math.Abs(o), 0, 255), (byte)Mathf.Clamp(v + o, 0, 255), (byte)Rng.Next(70, 190));
                }, FilterMode.Point);
                Specks[i] = Make(96, 72, (x, y) =>
                {
                    // 86% of pixels are clear, 11% are near-black with a blue lift of 6, and the
                    // remaining 3% are white at 200 to 254.
                    double r = Rng.NextDouble();
                    if (r < 0.86) return new Color32(0, 0, 0, 0);
                    if (r < 0.97) { byte v = (byte)Rng.Next(0, 40); return new Color32(v, v, (byte)(v + 6), (byte)Rng.Next(160, 255)); }
                    byte w = (byte)Rng.Next(200, 255); return new Color32(w, w, w, (byte)Rng.Next(120, 220));
                }, FilterMode.Bilinear);
            }
        }

        /// <summary>
        /// Returns the first name that resolves, swallowing any exception from a lookup, or null
        /// when none resolves.
        /// </summary>
        private static Shader Find(params string[] names)
        {
            foreach (var n in names)
            {
                try { Shader s = Shader.Find(n); if (s != null) return s; }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Fills the pixels row by row through f(x, y) and uploads them with Apply. The texture has
        /// no mipmaps, wraps with Repeat, and carries DontUnloadUnusedAsset so Unity's unused-asset
        /// unloading does not remove it.
        /// </summary>
        public static Texture2D Make(int w, int h, Func<int, int, Color32> f, FilterMode filter)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Index y * w + x puts row y = 0 first, which SetPixels32 places at the bottom of the
            // texture.
            var pixels = new Il2CppStructArray<Color32>(w * h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = f(x, y);
            t.SetPixels32(pixels);
            t.Apply();
            t.filterMode = filter;
            t.wrapMode = TextureWrapMode.Repeat;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        public static Texture2D Solid(Color c)
        {
            Color32 c32 = c;
            // Packs the four bytes into one key; for example, opaque red (255, 0, 0, 255) becomes
            // 0xFF0000FF. Red values of 128 or more make the key negative, but every key stays
            // distinct.
            int key = c32.r << 24 | c32.g << 16 | c32.b << 8 | c32.a;
            Texture2D t;
            // Unity's null check also catches a cached texture that has been destroyed, in which
            // case a new one is made and stored.
            if (SolidCache.TryGetValue(key, out t) && t != null) return t;
            t = Make(4, 4, (x, y) => c32, FilterMode.Point);
            SolidCache[key] = t;
            return t;
        }

        /// <summary>
        /// Returns null when there is no shader. queue overrides the render queue only when it is
        /// positive, so the default of -1 keeps the shader's own queue.
        /// </summary>
        public static Material Mat(Shader s, Color c, Texture tex = null, int queue = -1)
        {
            if (s == null) return null;
            var m = new Material(s);
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Both smoothness property names are tried because SetF skips any property the shader
            // lacks.
            if (s == Opaque && IsLit)
            {
                SetColor(m, c);
                SetTex(m, tex ?? White);
                // satin, slightly metallic plastic
                SetF(m, "_Metallic", 0.05f);
                SetF(m, "_Smoothness", 0.35f);
                SetF(m, "_Glossiness", 0.35f);
            }
            else if (tex == null && s == Opaque)
            {
                SetTex(m, Solid(c));
                SetColor(m, Color.white);
            }
            else
            {
                SetColor(m, c);
                SetTex(m, tex ?? White);
            }
            if (queue > 0) m.renderQueue = queue;
            return m;
        }

        private static void SetF(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }

        /// <summary>
        /// Uses Blend at queue 3001, just after Unity's Transparent queue of 3000, and falls back
        /// to Opaque when Blend is null.
        /// </summary>
        public static Material Emissive(Texture tex)
        {
            if (Blend != null)
                return Mat(Blend, Color.white, tex ?? White, queue: 3001);
            return Mat(Opaque, Color.white, tex ?? White);
        }

        /// <summary>
        /// Restores RenderTexture.active even if the blit throws.
        /// </summary>
        public static void Blit(Texture src, RenderTexture dst)
        {
            var prev = RenderTexture.active;
            try { Graphics.Blit(src, dst); } finally { RenderTexture.active = prev; }
        }

        public static void SetColor(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        public static void SetTex(Material m, Texture t)
        {
            if (m == null || t == null) return;
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", t);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
        }

        /// <summary>
        /// Creates a primitive parented under parent with local position, scale and rotation. It
        /// removes the collider and turns off shadow casting and receiving; layer is changed only
        /// when it is 0 or more.
        /// </summary>
        public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Color color,
                                       Vector3 euler = default(Vector3), Shader shader = null, int queue = -1,
                                       int layer = -1)
        {
            var g = GameObject.CreatePrimitive(type);
            var col = g.GetComponent<Collider>();
            // Destroy takes effect at the end of the frame, so the collider still exists until
            // then.
            if (col != null) UnityEngine.Object.Destroy(col);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.transform.localEulerAngles = euler;
            var mr = g.GetComponent<MeshRenderer>();
            // When Mat returns null, the primitive keeps the material it was created with.
            Material m = Mat(shader ?? Opaque, color, null, queue);
            if (m != null) mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            if (layer >= 0) g.layer = layer;
            return g;
        }

        /// <summary>
        /// Writes the UVs in the order (x, y), (x + w, y), (x, y + h), (x + w, y + h), so the mesh
        /// must have exactly four vertices in that corner order, since Unity rejects a uv array
        /// whose length differs from the vertex count. For example, x 0.5, y 0, w 0.5, h 1 maps the
        /// right half of the texture.
        /// </summary>
        public static void SetUV(Mesh mesh, float x, float y, float w, float h)
        {
            var uv = new Il2CppStructArray<Vector2>(4);
            uv[0] = new Vector2(x, y);
            uv[1] = new Vector2(x + w, y);
            uv[2] = new Vector2(x, y + h);
            uv[3] = new Vector2(x + w, y + h);
            mesh.uv = uv;
        }
    }
}
