// Stand-in for Unity's rendering types (UnityEngine, UnityEngine.Rendering) as the Camerium mod
// calls them. Not Unity's code. There is no rasteriser: a camera's render fills its target with
// its background colour; textures hold RGBA pixels, row 0 at the bottom as in Unity; PNG goes
// through SkiaSharp.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SkiaSharp;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the Unity texture, mesh, material, camera and URP volume types the mod touches,
    /// keeping every texture's pixels in a managed array so that camera fills, Blit, ReadPixels,
    /// readback and PNG encoding can be checked byte for byte.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RGB111110Float = 22 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftIndexDistal = 29, RightIndexDistal = 44, UpperChest = 54
    }

    public class Texture : Object
    {
        protected int _width, _height;
        /// <summary>Row-major pixels, row 0 at the bottom.</summary>
        internal Color32[] Pixels = Array.Empty<Color32>();

        public virtual int width => _width;
        public virtual int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h) { _width = w; _height = h; Pixels = new Color32[w * h]; }

        /// <summary>Nearest texel at (u, v), v up, wrapping or clamping as the texture says.</summary>
        internal Color32 Sample(float u, float v)
        {
            if (_width == 0 || _height == 0) return default;
            int x = (int)Math.Floor(u * _width), y = (int)Math.Floor(v * _height);
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % _width) + _width) % _width;
                y = ((y % _height) + _height) % _height;
            }
            else
            {
                x = Math.Clamp(x, 0, _width - 1);
                y = Math.Clamp(y, 0, _height - 1);
            }
            return Pixels[y * _width + x];
        }

        /// <summary>Copies src into this texture, scaled to fit (nearest texel).</summary>
        internal void CopyScaled(Texture src)
        {
            if (src.Pixels.Length == 0) return;
            var xs = new int[_width];
            for (int x = 0; x < _width; x++) xs[x] = Math.Min(src._width - 1, (int)((x + 0.5f) * src._width / _width));
            for (int y = 0; y < _height; y++)
            {
                int row = Math.Min(src._height - 1, (int)((y + 0.5f) * src._height / _height)) * src._width;
                for (int x = 0; x < _width; x++) Pixels[y * _width + x] = src.Pixels[row + xs[x]];
            }
        }

        /// <summary>The pixels as RGBA bytes, bottom row first (Color32 is laid out r, g, b, a).</summary>
        internal byte[] Rgba() => MemoryMarshal.AsBytes(Pixels.AsSpan()).ToArray();
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are made, unlike Unity, which builds a mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            for (int i = 0; i < Pixels.Length && i < colors.Length; i++) Pixels[i] = colors[i];
        }

        public Il2CppStructArray<Color32> GetPixels32() => new Il2CppStructArray<Color32>(Pixels);

        public Color GetPixel(int x, int y) => Pixels[Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1)];

        /// <summary>
        /// Both Apply overloads do nothing here, unlike Unity, where Apply uploads changed pixels
        /// to the GPU. Readers in this stub use the pixel array directly, so SetPixels32 takes
        /// effect at once.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        /// <summary>Copies the rect of RenderTexture.active (pixels, from the bottom left) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active;
            // With no active render texture this stub throws, whereas Unity then reads from the
            // screen.
            if (src is null) throw new InvalidOperationException("ReadPixels: no active render texture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y, rx = sx + x, ry = sy + y;
                    if (tx < 0 || ty < 0 || tx >= _width || ty >= _height || rx < 0 || ry < 0 || rx >= src.width || ry >= src.height) continue;
                    Pixels[ty * _width + tx] = src.Pixels[ry * src.width + rx];
                }
        }

        /// <summary>The pixels as the texture's format stores them: 3 bytes a pixel for RGB24, else 4.</summary>
        public Il2CppStructArray<byte> GetRawTextureData()
        {
            if (format != TextureFormat.RGB24) return new Il2CppStructArray<byte>(Rgba());
            var raw = new byte[Pixels.Length * 3];
            for (int i = 0; i < Pixels.Length; i++)
            {
                var c = Pixels[i];
                raw[i * 3] = c.r; raw[i * 3 + 1] = c.g; raw[i * 3 + 2] = c.b;
            }
            return new Il2CppStructArray<byte>(raw);
        }

        internal bool Opaque => format == TextureFormat.RGB24;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.format = format;
            Resize(width, height);
        }

        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        /// <summary>
        /// Create always returns true and allocates nothing, unlike Unity, whose Create builds the
        /// GPU resource. Here the pixel array already exists from the constructor. Release likewise
        /// frees nothing.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        internal void Fill(Color32 c) { Array.Fill(Pixels, c); }
    }

    public static class Graphics
    {
        /// <summary>Copies src into dst, scaled, and leaves dst active.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            dest.CopyScaled(source);
            RenderTexture.active = dest;
        }
    }

    public static class ImageConversion
    {
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex)
        {
            using var bmp = new SKBitmap(new SKImageInfo(tex.width, tex.height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[(tex.height - 1 - y) * tex.width + x];   // PNG rows run top-down
                    bmp.SetPixel(x, y, new SKColor(c.r, c.g, c.b, tex.Opaque ? (byte)255 : c.a));
                }
            using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
            return new Il2CppStructArray<byte>(data.ToArray());
        }

        /// <summary>
        /// markNonReadable is ignored and the texture stays readable, unlike Unity, which drops the
        /// CPU copy when it is true.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            using var decoded = SKBitmap.Decode(data.ToArray());
            if (decoded == null) return false;
            using var bmp = decoded.Copy(SKColorType.Rgba8888);
            tex.Resize(bmp.Width, bmp.Height);
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    var c = bmp.GetPixel(x, y);
                    tex.Pixels[(bmp.Height - 1 - y) * bmp.Width + x] = new Color32(c.Red, c.Green, c.Blue, c.Alpha);
                }
            return true;
        }

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => LoadImage(tex, new Il2CppStructArray<byte>(data), markNonReadable);
    }

    public class Shader : Object
    {
        // The shaders a URP game ships, with the properties their materials have.
        static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Universal Render Pipeline/Lit"] = new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Metallic", "_Smoothness" },
            ["Universal Render Pipeline/Simple Lit"] = new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color", "_Smoothness" },
            ["Universal Render Pipeline/Unlit"] = new[] { "_BaseMap", "_BaseColor", "_MainTex", "_Color" },
            ["UI/Default"] = new[] { "_MainTex", "_Color" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
        };
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal string[] Properties = Array.Empty<string>();

        public static Shader Find(string name)
        {
            // Only the five names in Known resolve. Any other name gives null, while Unity finds
            // any shader included in the build.
            if (!Known.TryGetValue(name, out var props)) return null;
            if (!Loaded.TryGetValue(name, out var s)) Loaded[name] = s = new Shader { name = name, Properties = props };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string nameID) => shader != null && Array.IndexOf(shader.Properties, nameID) >= 0;
        public void SetFloat(string nameID, float value) => _values[nameID] = value;
        public void SetColor(string nameID, Color value) => _values[nameID] = value;
        public void SetTexture(string nameID, Texture value) => _values[nameID] = value;
        public Texture GetTexture(string nameID) => _values.TryGetValue(nameID, out var v) ? v as Texture : null;
    }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Il2CppStructArray<Vector3> vertices { get; set; } = new Il2CppStructArray<Vector3>(0);
        public Il2CppStructArray<Vector2> uv { get; set; } = new Il2CppStructArray<Vector2>(0);
        public Il2CppStructArray<int> triangles { get; set; } = new Il2CppStructArray<int>(0);
        public Il2CppStructArray<Vector3> normals { get; private set; } = new Il2CppStructArray<Vector3>(0);
        public Bounds bounds { get; private set; }
        public int blendShapeCount { get; set; }

        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                var f = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]);
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        internal Mesh Copy() => new Mesh { name = name + " Instance", vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };

        /// <summary>A unit primitive; the quad's vertices run bottom-left, bottom-right, top-left, top-right.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad)
            {
                m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                m.triangles = new[] { 0, 3, 1, 3, 0, 2 };
            }
            return m;
        }
    }

    public class MeshFilter : Component
    {
        Mesh _instance;
        public Mesh sharedMesh { get; set; }

        /// <summary>The filter's own copy of the shared mesh, made on first use.</summary>
        public Mesh mesh
        {
            get { if (_instance is null) sharedMesh = _instance = sharedMesh?.Copy() ?? new Mesh(); return _instance; }
            set { sharedMesh = _instance = value; }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Il2CppReferenceArray<Material> sharedMaterials { get; set; } = new Il2CppReferenceArray<Material>(0);
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Il2CppReferenceArray<Transform>(0);
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float spotAngle { get; set; } = 30f;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<HumanBodyBones, Transform> _bones = new Dictionary<HumanBodyBones, Transform>();

        /// <summary>Stand-in entry: the avatar's rig names the transform of each humanoid bone.</summary>
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => _bones[bone] = t;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => _bones.TryGetValue(humanBoneId, out var t) && t != null ? t : null;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> All = new List<Camera>();

        // Unity's default background colour for a new camera.
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        public RenderTexture targetTexture { get; set; }

        internal override void Awake() => All.Add(this);

        internal override void OnDestroy() { All.Remove(this); base.OnDestroy(); }

        static IEnumerable<Camera> Live()
        {
            All.RemoveAll(c => c == null);
            foreach (var c in All) if (c.isActiveAndEnabled) yield return c;
        }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get { foreach (var c in Live()) if (c.tag == "MainCamera") return c; return null; }
        }

        public static Il2CppReferenceArray<Camera> allCameras => new Il2CppReferenceArray<Camera>(new List<Camera>(Live()).ToArray());

        public void CopyFrom(Camera other)
        {
            backgroundColor = other.backgroundColor; fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; cullingMask = other.cullingMask;
            stereoTargetEye = other.stereoTargetEye; targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        /// <summary>No rasteriser: the render fills the target with the background colour.</summary>
        public void Render()
        {
            targetTexture?.Fill(backgroundColor);
        }

        /// <summary>Stand-in entry: the loader renders every live camera once a frame, by depth.</summary>
        public static void RenderAll()
        {
            var cams = new List<Camera>(Live());
            cams.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var c in cams) c.Render();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum VolumeFrameworkUpdateMode { EveryFrame, ViaScripting, UsePipelineSettings }

    public struct AsyncGPUReadbackRequest
    {
        internal Il2CppStructArray<byte> Data;
        public bool done => true;
        public bool hasError => Data == null;
        public int layerDataSize => Data?.Length ?? 0;
        public IntPtr GetDataRaw(int layer) => Data == null ? IntPtr.Zero : Data.Pointer + 4 * IntPtr.Size;
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Hands back the pixels at once, as RGBA bytes from the bottom row up.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat) =>
            new AsyncGPUReadbackRequest { Data = new Il2CppStructArray<byte>(src.Rgba()) };
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value = default) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// overrides is ignored, so every parameter of the new component keeps overrideState false,
        /// unlike Unity, where true marks them all as overridden.
        /// </summary>
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides = false)
        {
            foreach (var c in components)
                if (c.GetType() == type.Managed) throw new InvalidOperationException("Component already exists in the volume");
            var comp = (VolumeComponent)Activator.CreateInstance(type.Managed);
            components.Add(comp);
            return comp;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum FilmGrainLookup { Thin1, Thin2, Medium1, Medium2, Medium3, Medium4, Medium5, Medium6, Large01, Large02, Custom }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool stopNaN { get; set; }
        public bool requiresDepthTexture { get; set; }
        public bool dithering { get; set; }
        public VolumeFrameworkUpdateMode volumeFrameworkUpdateMode { get; set; } = VolumeFrameworkUpdateMode.UsePipelineSettings;
        public Transform volumeTrigger { get; set; }
        public LayerMask volumeLayerMask { get; set; } = new LayerMask { value = 1 };
    }

    public class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f), threshold = new(0.9f), scatter = new(0.7f);
        public VolumeParameter<Color> tint = new(Color.white);
        public VolumeParameter<bool> highQualityFiltering = new(false);
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f), smoothness = new(0.2f);
        public VolumeParameter<Color> color = new(Color.black);
    }

    public class FilmGrain : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f), response = new(0.8f);
        public VolumeParameter<FilmGrainLookup> type = new(FilmGrainLookup.Thin1);
    }

    public class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);
    }

    public class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f), scale = new(1f);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> saturation = new(0f), contrast = new(0f), postExposure = new(0f), hueShift = new(0f);
        public VolumeParameter<Color> colorFilter = new(Color.white);
    }

    public class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new(0f), tint = new(0f);
    }

    public class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new(TonemappingMode.None);
    }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new(DepthOfFieldMode.Off);
        public VolumeParameter<float> aperture = new(5.6f), focusDistance = new(10f), focalLength = new(50f);
    }
}
