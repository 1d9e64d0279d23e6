// Stand-in for Unity's IMGUI (UnityEngine.GUI and friends) as the Camerium mod calls it. Not
// Unity's code: draws paint into a Screen-sized image that the host can save; labels are kept as
// text for the frame.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8 }

    public class Event
    {
        public EventType type;
        public static Event current { get; set; }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(Il2CppStringArray fontnames, int size) => new Font { name = fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap; normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        public struct LabelDraw
        {
            public Rect position;
            public string text;
            public Color color;
        }

        static Color32[] _screen = Array.Empty<Color32>();
        static int _w, _h;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The labels drawn since the frame began.</summary>
        public static readonly List<LabelDraw> Labels = new List<LabelDraw>();

        /// <summary>Stand-in entry: the loader clears the desktop image to black before OnGUI.</summary>
        public static void BeginFrame()
        {
            _w = Screen.width; _h = Screen.height;
            if (_screen.Length != _w * _h) _screen = new Color32[_w * _h];
            Array.Fill(_screen, new Color32(0, 0, 0, 255));
            Labels.Clear();
            color = Color.white;
        }

        /// <summary>The desktop pixel at (x, y), y down from the top.</summary>
        public static Color32 ScreenPixel(int x, int y) => _screen[y * _w + x];

        /// <summary>Saves the desktop image as a PNG.</summary>
        public static void SaveScreen(string path)
        {
            var tex = new Texture2D(_w, _h, TextureFormat.RGB24, false);
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                    tex.Pixels[(_h - 1 - y) * _w + x] = _screen[y * _w + x];
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex).ToArray());
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f), true);

        /// <summary>
        /// The scaleMode argument is ignored here and the image is always stretched over the rect.
        /// Unity fits or crops it by ScaleToFit or ScaleAndCrop.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTextureWithTexCoords(position, image, new Rect(0f, 0f, 1f, 1f), alphaBlend);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);

        /// <summary>Paints the texture's texCoords part into the rect, tinted by GUI.color and blended by alpha.</summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image is null || position.width <= 0f || position.height <= 0f) return;
            Color tint = color;
            int x0 = Math.Max(0, (int)Math.Floor(position.x)), x1 = Math.Min(_w, (int)Math.Ceiling(position.xMax));
            int y0 = Math.Max(0, (int)Math.Floor(position.y)), y1 = Math.Min(_h, (int)Math.Ceiling(position.yMax));
            for (int y = y0; y < y1; y++)
            {
                // GUI y runs down while texture v runs up.
                float v = texCoords.y + (1f - (y + 0.5f - position.y) / position.height) * texCoords.height;
                for (int x = x0; x < x1; x++)
                {
                    float u = texCoords.x + (x + 0.5f - position.x) / position.width * texCoords.width;
                    var c = image.Sample(u, v);
                    float a = alphaBlend ? c.a / 255f * tint.a : 1f;
                    ref var under = ref _screen[y * _w + x];
                    under.r = Mix(c.r * tint.r, under.r, a);
                    under.g = Mix(c.g * tint.g, under.g, a);
                    under.b = Mix(c.b * tint.b, under.b, a);
                }
            }
        }

        static byte Mix(float over, byte under, float a) => (byte)Math.Clamp(over * a + under * (1f - a) + 0.5f, 0f, 255f);

        /// <summary>
        /// Unlike Unity, which draws the text, this stub paints nothing into the screen image. It
        /// only records the rect, the text and the style's normal text colour in Labels.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            Labels.Add(new LabelDraw { position = position, text = text, color = style.normal.textColor });
        }
    }
}
