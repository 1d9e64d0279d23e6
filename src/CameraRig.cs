/*
 * Builds and drives a second Unity camera that films the player in a VR game using the Universal
 * Render Pipeline. It renders into a render texture, runs that image through its own
 * post-processing volume, and hands the result to a held device, a wrist monitor, photos and the
 * recorder. Each LateUpdate rebuilds the rig if needed and copies culling and volume masks from
 * the headset camera. It then computes a per-mode target pose, smooths it, adds shake, horizon
 * lock, tilt and collision, and sets FOV, focus and visuals. Finally it presents the frame at a
 * capped rate and probes it for black output. OnBeforeRender later moves the camera by however far
 * its anchor transform moved since LateUpdate. All state is static, and _snap makes the next pose
 * jump straight to its target without smoothing.
 */
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Camerium
{
    public static class CameraRig
    {
        /// <summary>
        /// Current effect's parameters. ApplyEffect replaces it, and TargetSize, Aspect, Present,
        /// EffectFov, the shake and the overlay all read it.
        /// </summary>
        public static EffectProfile Fx = EffectProfile.Get(CamEffect.Clean);

        public static Camera Cam;
        public static RenderTexture RT;
        /// <summary>
        /// Set by ToggleRecording. While it is true, LateUpdate adds each frame's deltaTime to
        /// RecordTime.
        /// </summary>
        public static bool Recording;
        public static float RecordTime;
        /// <summary>
        /// TakePhoto sets FlashTimer to 0.18 s. LateUpdate counts it and ZoomHudTimer down while
        /// they are positive.
        /// </summary>
        public static float FlashTimer;
        public static float ZoomHudTimer;
        /// <summary>
        /// Time.time at the last mode change, written by OnModeChanged.
        /// </summary>
        public static float ModeStartTime;

        // Instance
        private static GameObject _root;
        /// <summary>
        /// Lives on _fxLayer, so only cameras whose volume layer mask includes that layer pick up
        /// _profile.
        /// </summary>
        private static GameObject _volumeGo;
        private static GameObject _wrist;
        private static GameObject _bodycamModel;
        private static UniversalAdditionalCameraData _camData;
        private static Volume _volume;
        private static VolumeProfile _profile;
        /// <summary>
        /// Each override component below stays null if Add&lt;T&gt; failed, and ApplyEffect checks
        /// each one before touching it.
        /// </summary>
        private static Bloom _bloom;
        private static Vignette _vignette;
        private static FilmGrain _grain;
        private static ChromaticAberration _chroma;
        private static LensDistortion _lens;
        private static ColorAdjustments _color;
        private static WhiteBalance _white;
        private static Tonemapping _tone;
        private static DepthOfField _dof;
        private static Material _wristMat;
        private static Light _light;
        /// <summary>
        /// Stays -1 until Create picks a layer. LateUpdate and SyncVolumeMasks treat a negative
        /// value as no fx layer.
        /// </summary>
        private static int _fxLayer = -1;

        // State
        private static Camera _lastMainCam;
        /// <summary>
        /// Smoothed camera pose that LateUpdate carries from frame to frame. While _snap is true,
        /// the next frame copies the target pose into it directly.
        /// </summary>
        private static Vector3 _pos;
        private static Quaternion _rot = Quaternion.identity;
        private static bool _snap = true;
        /// <summary>
        /// Tripod and SecurityCam pose. It is cleared per level by OnLevelLoaded and written by
        /// PlaceTripod.
        /// </summary>
        private static Vector3 _tripodPos;
        private static Quaternion _tripodRot = Quaternion.identity;
        private static bool _tripodPlaced;
        /// <summary>
        /// Orbit angle in degrees. OnModeChanged seeds it and the Orbit case advances it.
        /// </summary>
        private static float _orbitAngle;
        /// <summary>
        /// Bodycam yaw and torso rotation, which follow the head with lag.
        /// </summary>
        private static float _bodyYaw;
        private static Quaternion _torsoRot = Quaternion.identity;
        /// <summary>
        /// Previous positions used to derive speeds in the Bodycam case.
        /// </summary>
        private static Vector3 _lastHeadPos;
        private static Vector3 _lastBodyPos;
        private static float _bobPhase;
        /// <summary>
        /// Smoothed autofocus distance in metres.
        /// </summary>
        private static float _focusDist = 3f;

        private static Settings S => Core.S;

        /// <summary>
        /// Destroy nulls both fields, so after it Ensure builds a fresh rig.
        /// </summary>
        public static bool Alive => _root != null && Cam != null;

        // --- create / destroy ---------------------------------------------
        public static void Ensure()
        {
            // Returns immediately once the rig exists. A creation failure is logged rather than
            // thrown, and LateUpdate re-checks Alive right after calling this.
            if (Alive) return;
            try { Create(); }
            catch (Exception e) { Core.Log.Error("Camera create failed: " + e); }
        }

        private static void Create()
        {
            // The root survives scene loads, and the hide flag keeps asset unloading from
            // collecting it.
            _root = new GameObject("Camerium_Rig");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.hideFlags = HideFlags.DontUnloadUnusedAsset;

            GameObject go = new GameObject("Camerium_Camera");
            go.transform.SetParent(_root.transform, false);
            Cam = go.AddComponent<Camera>();
            Camera main = MainCam();
            // The headset camera's settings are copied first, and a failed copy is ignored. The
            // overrides below run after this because CopyFrom would otherwise overwrite them.
            if (main != null) { try { Cam.CopyFrom(main); } catch { } }
            Cam.stereoTargetEye = StereoTargetEyeMask.None;   // never adds a second VR eye
            Cam.depth = 50f;                                  // render after the game eye camera
            Cam.nearClipPlane = 0.05f;
            // Example: a main far plane of 300 gives 500, and one of 2000 stays 2000. Without a
            // main camera the far plane is 1000.
            Cam.farClipPlane = main != null ? Mathf.Max(main.farClipPlane, 500f) : 1000f;
            Cam.allowHDR = true;
            Cam.allowMSAA = true;

            // URP may already have attached its per-camera data along with the Camera, so it is
            // added only when missing.
            _camData = go.GetComponent<UniversalAdditionalCameraData>();
            if (_camData == null) _camData = go.AddComponent<UniversalAdditionalCameraData>();
            _camData.renderPostProcessing = true;
            // Each setting has its own try block, so one unsupported property doesn't stop the
            // others from being set.
            try { _camData.stopNaN = true; } catch { }
            try { _camData.requiresDepthTexture = true; } catch { }
            try { _camData.dithering = true; } catch { }
            try { _camData.volumeFrameworkUpdateMode = VolumeFrameworkUpdateMode.EveryFrame; } catch { }
            // Volume blending is evaluated at the rig camera's position rather than the headset's.
            _camData.volumeTrigger = go.transform;

            // Parented to the camera so the spot points along the view. It starts off, and
            // UpdateVisuals switches it and sets its intensity.
            GameObject lg = new GameObject("Camerium_Light");
            lg.transform.SetParent(go.transform, false);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Spot;
            _light.spotAngle = 70f;
            _light.range = 18f;
            _light.color = new Color(1f, 0.96f, 0.88f);
            _light.shadows = LightShadows.None;
            _light.enabled = false;

            // The layer must be known before the volume object is placed on it.
            _fxLayer = FindFreeLayer();
            _volumeGo = new GameObject("Camerium_Volume");
            _volumeGo.transform.SetParent(_root.transform, false);
            _volumeGo.layer = _fxLayer;
            _volume = _volumeGo.AddComponent<Volume>();
            // Global, at priority 999, so its overrides outrank map volumes of lower priority when
            // both are in the camera's mask.
            _volume.isGlobal = true;
            _volume.priority = 999f;
            _volume.weight = 1f;

            // Created through the Il2Cpp type and cast back to the managed wrapper. The hide flag
            // keeps it from being unloaded as unused.
            _profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
            _profile.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _bloom = Add<Bloom>();
            _vignette = Add<Vignette>();
            _grain = Add<FilmGrain>();
            _chroma = Add<ChromaticAberration>();
            _lens = Add<LensDistortion>();
            _color = Add<ColorAdjustments>();
            _white = Add<WhiteBalance>();
            _tone = Add<Tonemapping>();
            _dof = Add<DepthOfField>();
            // Assigned after all overrides are added to the profile.
            _volume.sharedProfile = _profile;

            // Gfx.Init runs before BuildModel and BuildWrist, which create their parts through
            // Gfx.Prim and Gfx.Emissive. A failed Device build is logged without aborting the
            // rest. ApplyEffect at the end pushes current settings into the new profile.
            Gfx.Init();
            BuildModel(go.transform);
            BuildWrist();
            try { Device.Build(_root.transform); }
            catch (Exception e) { Core.Log.Error("Device build failed: " + e); }
            Overlay.Build(go.transform, _fxLayer);
            _snap = true;
            ApplyEffect();
            Core.Log.Msg($"Camera created (fx layer {_fxLayer}, opaque {(Gfx.Opaque != null ? Gfx.Opaque.name : "none")}, blend {(Gfx.Blend != null ? Gfx.Blend.name : "none")}, overlay {Overlay.Ready}).");
        }

        /// <summary>
        /// Adds an override component with every parameter marked overridden. When the pipeline
        /// can't supply the type, it logs a warning and returns null, so that effect is simply
        /// skipped.
        /// </summary>
        private static T Add<T>() where T : VolumeComponent
        {
            try
            {
                T c = _profile.Add(Il2CppType.Of<T>(), true).Cast<T>();
                c.active = true;
                return c;
            }
            catch (Exception e)
            {
                Core.Log.Warning("Volume component " + typeof(T).Name + " unavailable: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Destroying the root also removes its children: the camera, light, volume, body model and
        /// wrist quad.
        /// </summary>
        public static void Destroy()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            Cam = null;
            // RT, Display and the profile are not children of the rig, so they are released separately.
            if (RT != null) { RT.Release(); UnityEngine.Object.Destroy(RT); RT = null; }
            if (Display != null) { Display.Release(); UnityEngine.Object.Destroy(Display); Display = null; }
            if (_profile != null) { UnityEngine.Object.Destroy(_profile); _profile = null; }
        }

        /// <summary>
        /// Resets per-level state. The tripod must be placed again, the black-image fallbacks start
        /// fresh for the new map, and the first pose snaps.
        /// </summary>
        public static void OnLevelLoaded()
        {
            _tripodPlaced = false;
            _mapFxBlocked = false;
            _safeFx = false;
            _blackStrikes = 0;
            _snap = true;
            _lastMainCam = null;
            Device.OnLevelLoaded();
            HeadMirror.Clear();
        }

        // --- rig objects ---------------------------------------------------
        public static Camera MainCam()
        {
            // Prefers Camera.main unless that is the rig camera itself. Otherwise it takes the
            // first active camera that renders both eyes. Errors while enumerating are ignored,
            // and null makes LateUpdate disable the rig camera.
            Camera c = Camera.main;
            if (c != null && c != Cam) return c;
            try
            {
                foreach (Camera k in Camera.allCameras)
                    if (k != Cam && k.stereoTargetEye == StereoTargetEyeMask.Both && k.isActiveAndEnabled)
                        return k;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Searches layers 31 down to 8 for one with no name, and falls back to 31 when all are
        /// named.
        /// </summary>
        private static int FindFreeLayer()
        {
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return 31;
        }

        /// <summary>
        /// Three small primitives parented to the camera: a dark body, a lens cylinder turned 90
        /// degrees to face forward, and a small red sphere. UpdateVisuals shows them only in
        /// Bodycam with ShowCameraModel.
        /// </summary>
        private static void BuildModel(Transform cam)
        {
            Color dark = new Color(0.10f, 0.10f, 0.11f);
            _bodycamModel = new GameObject("Camerium_BodycamModel");
            _bodycamModel.transform.SetParent(cam, false);
            Gfx.Prim(PrimitiveType.Cube, _bodycamModel.transform, new Vector3(0f, -0.010f, -0.030f), new Vector3(0.055f, 0.085f, 0.030f), dark);
            Gfx.Prim(PrimitiveType.Cylinder, _bodycamModel.transform, new Vector3(0f, 0.012f, -0.012f), new Vector3(0.022f, 0.006f, 0.022f), new Color(0.02f, 0.03f, 0.06f), new Vector3(90f, 0f, 0f));
            Gfx.Prim(PrimitiveType.Sphere, _bodycamModel.transform, new Vector3(0.018f, 0.028f, -0.014f), Vector3.one * 0.006f, new Color(1f, 0.15f, 0.1f));
        }

        private static void BuildWrist()
        {
            // Parented to the root rather than the camera, because UpdateVisuals places it in
            // world space at the off hand.
            _wrist = Gfx.Prim(PrimitiveType.Quad, _root.transform, Vector3.zero, Vector3.one, Color.white);
            _wrist.name = "Camerium_WristMonitor";
            _wristMat = Gfx.Emissive(Gfx.White);
            // When Gfx.Emissive returns null, the quad keeps the material Gfx.Prim gave it.
            // EnsureRT later assigns the feed texture.
            if (_wristMat != null) _wrist.GetComponent<MeshRenderer>().sharedMaterial = _wristMat;
            _wrist.SetActive(false);
        }

        /// <summary>
        /// Raises the effect's FOV override to mode minimums. Bodycam gets at least 105. Headcam
        /// gets 95 on the chin, 100 on the forehead or eyes, and 110 on other mounts. Example: an
        /// override of 0 with the Side mount returns 110. LateUpdate uses this only when it is
        /// positive and UseEffectFov is on.
        /// </summary>
        public static float EffectFov()
        {
            float f = Fx.FovOverride;
            if (S.Mode == CamMode.Bodycam) f = Mathf.Max(f, 105f);
            else if (S.Mode == CamMode.Headcam)
                f = Mathf.Max(f, S.HeadMount == HeadMount.Chin ? 95f : (S.HeadMount == HeadMount.Forehead || S.HeadMount == HeadMount.Eyes ? 100f : 110f));
            return f;
        }

        // --- settings applied -----------------------------------------------
        public static void ApplyEffect()
        {
            // A different effect clears the black-guard fallbacks so it is tried unrestricted.
            // Re-applying the same effect keeps them.
            if (S.Effect != _guardFx) { _guardFx = S.Effect; _safeFx = false; _mapFxBlocked = false; _blackStrikes = 0; }
            Fx = EffectProfile.Get(S.Effect);
            // Fx is updated even before the profile exists, since size, FOV and shake read it.
            if (_profile == null) return;
            // k scales most parameters. Example: a vignette of 0.4 with k 1.5 and a boost of 1
            // gives 0.6, which is clamped to at most 1.
            float k = S.EffectStrength;
            try
            {
                if (_bloom != null)
                {
                    // Safe mode cuts bloom intensity to 35 percent.
                    _bloom.intensity.Override(Fx.BloomIntensity * k * S.BloomBoost * (_safeFx ? 0.35f : 1f));
                    _bloom.threshold.Override(Fx.BloomThreshold);
                    _bloom.scatter.Override(Fx.BloomScatter);
                    _bloom.tint.Override(Fx.BloomTint);
                    _bloom.highQualityFiltering.Override(true);
                }
                if (_vignette != null)
                {
                    _vignette.intensity.Override(Mathf.Clamp01(Fx.Vignette * k * S.VignetteBoost));
                    _vignette.smoothness.Override(Fx.VignetteSmooth);
                    _vignette.color.Override(Fx.VignetteColor);
                }
                if (_grain != null)
                {
                    _grain.intensity.Override(Mathf.Clamp01(Fx.Grain * k * S.GrainBoost));
                    // The grain type is clamped to 0 through 9 before the cast.
                    _grain.type.Override((FilmGrainLookup)Mathf.Clamp(Fx.GrainType, 0, 9));
                    _grain.response.Override(0.8f);
                }
                if (_chroma != null) _chroma.intensity.Override(Mathf.Clamp01(Fx.Chroma * k));
                if (_lens != null)
                {
                    float li = Fx.Lens * k;
                    // The scale blends from 1 toward the effect's scale by k capped at 1. Example:
                    // LensScale 0.9 with k 0.5 gives 0.95.
                    float sc = Mathf.Lerp(1f, Fx.LensScale, Mathf.Clamp01(k));
                    // With the effect FOV in Bodycam or Headcam, distortion is at least 0.40 or
                    // 0.35 and scale at most 0.93 or 0.94.
                    if (S.UseEffectFov && S.Mode == CamMode.Bodycam) { li = Mathf.Max(li, 0.40f); sc = Mathf.Min(sc, 0.93f); }
                    if (S.UseEffectFov && S.Mode == CamMode.Headcam) { li = Mathf.Max(li, 0.35f); sc = Mathf.Min(sc, 0.94f); }
                    _lens.intensity.Override(Mathf.Clamp(li, -1f, 1f));
                    _lens.scale.Override(sc);
                }
                if (_color != null)
                {
                    // The effect's saturation uses k capped at 1, so strengths above 1 don't
                    // amplify it. The user's offset is then added and the sum clamped to ±100.
                    // Exposure below has no clamp.
                    _color.saturation.Override(Mathf.Clamp(Fx.Saturation * Mathf.Min(k, 1f) + S.Saturation, -100f, 100f));
                    _color.contrast.Override(Mathf.Clamp(Fx.Contrast * k, -100f, 100f));
                    _color.postExposure.Override(Fx.Exposure * k + S.Exposure);
                    _color.hueShift.Override(Fx.HueShift);
                    _color.colorFilter.Override(Fx.ColorFilter);
                }
                if (_white != null) { _white.temperature.Override(Fx.Temperature * k); _white.tint.Override(Fx.Tint * k); }
                if (_tone != null)
                {
                    // ACES is used only when the effect asks for it and safe mode is off.
                    // Otherwise the component is also deactivated.
                    bool aces = Fx.ACES && !_safeFx;
                    _tone.mode.Override(aces ? TonemappingMode.ACES : TonemappingMode.None);
                    _tone.active = aces;
                }
                if (_dof != null)
                {
                    // Depth of field needs AutoFocus and no safe mode. UpdateFocus drives its
                    // distance and focal length each frame.
                    bool dofOn = S.AutoFocus && !_safeFx;
                    _dof.active = dofOn;
                    _dof.mode.Override(dofOn ? DepthOfFieldMode.Bokeh : DepthOfFieldMode.Off);
                    _dof.aperture.Override(S.Aperture);
                }
            }
            catch (Exception e) { Core.Log.Warning("ApplyEffect: " + e.Message); }
            // The HUD is notified even if one of the overrides threw.
            Hud.OnEffectChanged();
        }

        /// <summary>
        /// Keeps the fx layer out of the headset camera's volume mask, so the rig's volume never
        /// changes the player's own view. The rig camera sees only the fx layer, or the fx layer
        /// plus the map's mask when map post-processing is on and not blocked. Example: fx layer 31
        /// with a main mask of -1 gives main 0x7FFFFFFF and desired -1. Without the main camera's
        /// URP data, mainMask stays -1, meaning all layers.
        /// </summary>
        private static void SyncVolumeMasks(Camera main)
        {
            if (_fxLayer < 0 || _camData == null) return;
            int fxBit = 1 << _fxLayer;
            int mainMask = -1;
            if (main != null)
            {
                try
                {
                    UniversalAdditionalCameraData ud = main.GetComponent<UniversalAdditionalCameraData>();
                    if (ud != null)
                    {
                        mainMask = ud.volumeLayerMask.value;
                        if ((mainMask & fxBit) != 0)
                        {
                            ud.volumeLayerMask = new LayerMask { value = mainMask & ~fxBit };
                            mainMask &= ~fxBit;
                        }
                    }
                }
                catch { }
            }
            int desired = (S.UseMapPostFx && !_mapFxBlocked) ? (mainMask | fxBit) : fxBit;
            // Written only on change, avoiding a new LayerMask assignment each frame.
            if (_camData.volumeLayerMask.value != desired) _camData.volumeLayerMask = new LayerMask { value = desired };
        }

        /// <summary>
        /// Height comes from the quality setting, capped by the effect's forced height when
        /// AuthenticResolution is on, and width follows the aspect. For portrait aspects the
        /// quality number becomes the width. Examples: 720 at 16:9 gives 1280x720, and 720 at 9:16
        /// gives 720x1280. Both sides are at least 16.
        /// </summary>
        public static Vector2Int TargetSize()
        {
            int h;
            switch (S.Quality) { case Quality.Low_480p: h = 480; break; case Quality.High_1080p: h = 1080; break; case Quality.Ultra_1440p: h = 1440; break; default: h = 720; break; }
            if (S.AuthenticResolution && Fx.ForcedHeight > 0) h = Mathf.Min(h, Fx.ForcedHeight);
            float asp = Aspect();
            int w = Mathf.RoundToInt(h * asp);
            if (asp < 1f) { w = h; h = Mathf.RoundToInt(w / asp); }
            return new Vector2Int(Mathf.Max(16, w), Mathf.Max(16, h));
        }

        public static float Aspect()
        {
            switch (S.Aspect)
            {
                case AspectChoice.Wide_16x9: return 16f / 9f;
                case AspectChoice.Classic_4x3: return 4f / 3f;
                case AspectChoice.Ultrawide_21x9: return 21f / 9f;
                case AspectChoice.Square_1x1: return 1f;
                case AspectChoice.Vertical_9x16: return 9f / 16f;
                // Any choice not listed uses the effect's own aspect.
                default: return Fx.Aspect;
            }
        }

        /// <summary>
        /// Reuses the textures when the size matches and either Display exists or presenting has
        /// been abandoned, updating only the filter mode. Otherwise it rebuilds both. RT has a
        /// 24-bit depth buffer and 2x MSAA from 720 rows up. Display has no depth and uses a packed
        /// float format when supported.
        /// </summary>
        private static void EnsureRT()
        {
            Vector2Int sz = TargetSize();
            FilterMode fm = Fx.PointFilter ? FilterMode.Point : FilterMode.Bilinear;
            if (RT != null && RT.width == sz.x && RT.height == sz.y && (Display != null || _presentBroken))
            {
                if (Display != null && Display.filterMode != fm) Display.filterMode = fm;
                if (RT.filterMode != fm) RT.filterMode = fm;
                return;
            }
            // The camera's target is cleared before the texture it renders into is released.
            if (RT != null) { Cam.targetTexture = null; RT.Release(); UnityEngine.Object.Destroy(RT); }
            if (Display != null) { Display.Release(); UnityEngine.Object.Destroy(Display); }
            RT = new RenderTexture(sz.x, sz.y, 24, RenderTextureFormat.ARGB32);
            RT.name = "Camerium_Render";
            RT.antiAliasing = sz.y >= 720 ? 2 : 1;
            RT.filterMode = fm;
            RT.hideFlags = HideFlags.DontUnloadUnusedAsset;
            RT.Create();
            Cam.targetTexture = RT;
            Display = null;
            if (!_presentBroken)
            {
                RenderTextureFormat fmt = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float) ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.ARGB32;
                Display = new RenderTexture(sz.x, sz.y, 0, fmt);
                Display.name = "Camerium_Display";
                Display.filterMode = fm;
                Display.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Display.Create();
            }
            // Resetting the last present time makes the next Present copy immediately.
            _lastPresent = -10f;
            // The device and wrist show Display when it exists, and the raw render otherwise.
            RenderTexture feed = Display != null ? Display : RT;
            Device.SetFeed(feed);
            Gfx.SetTex(_wristMat, feed);
            Hud.OnEffectChanged();
        }

        /// <summary>
        /// Display is the rate-limited copy that viewers see. Once _presentBroken is set, nothing
        /// in this class clears it, so later textures are rebuilt without a Display.
        /// </summary>
        public static RenderTexture Display;
        private static bool _presentBroken;
        private static float _lastPresent = -10f;

        /// <summary>
        /// Copies RT into Display no faster than the frame cap, with 2 ms of slack. Example: a cap
        /// of 30 gives a minimum gap of 0.0313 s, so at 90 Hz every third frame is copied. Because
        /// this runs in LateUpdate, before the camera renders, it copies the image already in RT.
        /// On failure it drops Display and points every feed at RT.
        /// </summary>
        private static void Present()
        {
            if (_presentBroken || Display == null) return;
            int fps = S.FpsCap;
            // A forced effect rate lowers the user cap, or replaces it when the cap is 0, meaning
            // unlimited. Examples: 30 and 15 give 15, 10 and 15 give 10, and 0 and 15 give 15.
            if (S.AuthenticResolution && Fx.ForcedFps > 0) fps = fps > 0 ? Mathf.Min(fps, Fx.ForcedFps) : Fx.ForcedFps;
            if (fps > 0 && Time.unscaledTime - _lastPresent < (1f / fps) - 0.002f) return;
            _lastPresent = Time.unscaledTime;
            try { Gfx.Blit(RT, Display); }
            catch (Exception e)
            {
                Core.Log.Warning("Present failed, showing the raw render instead: " + e.Message);
                if (Display != null) { Display.Release(); UnityEngine.Object.Destroy(Display); Display = null; }
                Device.SetFeed(RT);
                Gfx.SetTex(_wristMat, RT);
                _presentBroken = true;
            }
        }

        /// <summary>
        /// Guard state. The probe runs at most once per second, the 8x8 textures are reused, and
        /// _guardFx is the effect the current strikes belong to.
        /// </summary>
        private static float _nextProbe;
        private static RenderTexture _probeRT;
        private static Texture2D _probeTex;
        private static bool _mapFxBlocked;
        private static bool _safeFx;
        private static int _blackStrikes;
        private static CamEffect _guardFx = (CamEffect)(-1);

        /// <summary>Safety net: if the camera starts producing a black image with the
        /// current effect, first fall back to safe post-processing values, then stop
        /// using the map's post-processing for the camera.</summary>
        private static void BlackGuard()
        {
            // The next probe is scheduled before any work, so a slow or failing probe can't run
            // every frame.
            if (Time.unscaledTime < _nextProbe || RT == null) return;
            _nextProbe = Time.unscaledTime + 1f;
            try
            {
                if (_probeRT == null) { _probeRT = new RenderTexture(8, 8, 0, RenderTextureFormat.ARGB32); _probeRT.hideFlags = HideFlags.DontUnloadUnusedAsset; _probeRT.Create(); }
                if (_probeTex == null) { _probeTex = new Texture2D(8, 8, TextureFormat.RGBA32, false); _probeTex.hideFlags = HideFlags.DontUnloadUnusedAsset; }
                // Blitting shrinks the full render to 8x8, so only 64 pixels are read back.
                Gfx.Blit(RT, _probeRT);
                // ReadPixels reads from the active render texture, so the previous one is restored
                // afterwards.
                RenderTexture save = RenderTexture.active;
                RenderTexture.active = _probeRT;
                _probeTex.ReadPixels(new Rect(0f, 0f, 8f, 8f), 0, 0, false);
                RenderTexture.active = save;
                Il2CppStructArray<Color32> px = _probeTex.GetPixels32();
                int maxC = 0;
                for (int i = 0; i < px.Length; i++) { Color32 c = px[i]; maxC = Math.Max(maxC, Math.Max(c.r, Math.Max(c.g, c.b))); }
                // Any channel above 3 out of 255 counts as a real image and clears the strikes.
                if (maxC > 3) { _blackStrikes = 0; return; }
                if (++_blackStrikes < 2) return;   // demand consecutive confirmations so a fade to black doesn't trip us
                _blackStrikes = 0;
                // Escalates in steps. Two black probes in a row switch to safe values. The next
                // two block map post-processing, which takes effect through SyncVolumeMasks on the
                // next frame.
                if (!_safeFx)
                {
                    _safeFx = true;
                    Core.Log.Warning("Black image detected with effect " + S.Effect + ": switching to safe post-processing values.");
                    Core.Notify("Camerium", "Black image detected, using safe effect settings.");
                    ApplyEffect();
                }
                else if (!_mapFxBlocked && S.UseMapPostFx)
                {
                    _mapFxBlocked = true;
                    Core.Log.Warning("Still black with effect " + S.Effect + ": ignoring the map's post-processing for the camera.");
                }
            }
            catch (Exception e) { Core.Log.Warning("Black guard: " + e.Message); _nextProbe = Time.unscaledTime + 30f; }
        }

        // --- per frame -----------------------------------------------------
        public static void LateUpdate()
        {
            // When disabled, it stops recording, still updates the recorder and the head copy with
            // no layer, and hides the rig instead of destroying it.
            if (!S.Enabled)
            {
                if (Recording) { Recording = false; Recorder.Stop(); }
                Recorder.Update();
                try { HeadMirror.Update(-1); } catch { }
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            Ensure();
            if (!Alive) return;
            // Re-enabling snaps the pose so the camera doesn't glide in from its old place.
            if (!_root.activeSelf) { _root.SetActive(true); _snap = true; }

            Camera main = MainCam();
            // With no headset camera, the rig camera is disabled and the rest of the frame is
            // skipped, including present and recorder updates.
            if (main == null) { Cam.enabled = false; return; }
            // A different headset camera also snaps the pose.
            if (main != _lastMainCam) { _lastMainCam = main; _snap = true; }

            try
            {
                // Removes the fx layer from the headset's culling so objects on it are seen only
                // by the rig camera, which culls like the headset plus that layer. With no fx
                // layer, fxBit is 0 and nothing changes.
                int fxBit = _fxLayer >= 0 ? (1 << _fxLayer) : 0;
                if ((main.cullingMask & fxBit) != 0) main.cullingMask &= ~fxBit;
                int cm = main.cullingMask | fxBit;
                if (Cam.cullingMask != cm) Cam.cullingMask = cm;
            }
            catch { }
            SyncVolumeMasks(main);

            try { HeadMirror.Update(_fxLayer); }
            catch (Exception e) { Core.Log.Warning("Head copy: " + e.Message); }

            EnsureRT();
            float dt = Time.deltaTime;
            if (Recording) RecordTime += dt;
            if (FlashTimer > 0f) FlashTimer -= dt;
            if (ZoomHudTimer > 0f) ZoomHudTimer -= dt;

            // Device: hand/lens pose + UI, before the pose is computed
            try { Device.Update(main); }
            catch (Exception e) { Core.Log.Warning("Device: " + e.Message); }

            // --- target pose ----------------------------------------------
            ComputeTarget(main, out Vector3 targetPos, out Quaternion targetRot, out float smoothMul);
            if (_snap)
            {
                _pos = targetPos; _rot = targetRot; _snap = false;
            }
            else
            {
                // The smoothing setting maps to a rate from 60 down to 1.5 per second, applied as
                // 1 - exp(-dt × rate). Example: 0.5 gives 30.75, and at dt 1/90 about 29 percent
                // of the gap closes each frame. A speed of 0 jumps exactly. Rigid modes skip
                // position smoothing but still smooth rotation.
                float pSpeed = Mathf.Clamp(S.PositionSmoothing * smoothMul, 0f, 0.98f);
                float rSpeed = Mathf.Clamp(S.RotationSmoothing * smoothMul, 0f, 0.98f);
                bool useDev = Device.Held && (S.Mode == CamMode.Handheld || S.Mode == CamMode.Selfie);
                bool rigid = S.Mode == CamMode.Headcam || S.Mode == CamMode.Bodycam || useDev;
                _pos = rigid ? targetPos
                    : Vector3.Lerp(_pos, targetPos, pSpeed <= 0f ? 1f : 1f - Mathf.Exp(-dt * Mathf.Lerp(60f, 1.5f, pSpeed)));
                _rot = Quaternion.Slerp(_rot, targetRot, rSpeed <= 0f ? 1f : 1f - Mathf.Exp(-dt * Mathf.Lerp(60f, 1.5f, rSpeed)));
            }

            // --- shake -----------------------------------------------------
            Quaternion r = _rot;
            // Perlin noise gives roughly ±1.1 degrees of pitch and yaw and ±0.8 of roll per unit
            // of shakeMul. It is applied on top of the smoothed rotation, so it isn't filtered.
            float shakeMul = S.ShakeAmount * Fx.ShakeMul * ModeShake();
            if (shakeMul > 0.001f)
            {
                float st = Time.time;
                float px = (Mathf.PerlinNoise(st * 0.9f, 1.3f) - 0.5f) * 2.2f * shakeMul;
                float py = (Mathf.PerlinNoise(2.1f, st * 0.8f) - 0.5f) * 2.2f * shakeMul;
                float pz = (Mathf.PerlinNoise(st * 0.6f, 5.7f) - 0.5f) * 1.6f * shakeMul;
                r = r * Quaternion.Euler(px, py, pz);
            }
            if (S.HorizonLock)
            {
                Vector3 fwd = r * Vector3.forward;
                // Skipped when looking within about 11.5 degrees of straight up or down, where
                // forward nearly parallels up and LookRotation loses the roll reference.
                if (Mathf.Abs(Vector3.Dot(fwd, Vector3.up)) < 0.98f) r = Quaternion.LookRotation(fwd, Vector3.up);
            }
            // Dutch tilt comes after horizon lock, so the lock doesn't cancel it.
            if (Mathf.Abs(S.DutchTilt) > 0.01f) r = r * Quaternion.Euler(0f, 0f, S.DutchTilt);

            Vector3 finalPos = _pos;
            // The sphere is swept from the headset, so walls between the player and a third-person
            // style camera pull it in.
            if (S.CameraCollision && UsesCollision()) finalPos = Collide(main.transform.position, finalPos);

            Cam.transform.SetPositionAndRotation(finalPos, r);

            // remember the pose frame so we can ride raw avatar poses this frame
            bool realDevice = Device.Held && !S.HandheldStabilizer && (S.Mode == CamMode.Handheld || S.Mode == CamMode.Selfie);
            if (S.Mode == CamMode.Headcam) _anchorT = main.transform;
            else if (realDevice) _anchorT = Device.LensTransform(S.Mode == CamMode.Selfie);
            else _anchorT = null;
            if (_anchorT != null) { _anchorPos = _anchorT.position; _anchorRot = _anchorT.rotation; }
            _anchorCamPos = finalPos; _anchorCamRot = r;

            float fx = EffectFov();
            float fov = fx > 0f && S.UseEffectFov ? fx : S.Fov;
            // Zoom divides the FOV. Example: 90 at zoom 2 gives 45. The divisor is at least 0.1,
            // and the result is clamped to 5 through 150.
            Cam.fieldOfView = Mathf.Clamp(fov / Mathf.Max(0.1f, S.Zoom), 5f, 150f);
            float near = Mathf.Max(0.01f, S.NearClip);
            // The eye mount uses a near plane of at least 7 cm.
            if (S.Mode == CamMode.Headcam && S.HeadMount == HeadMount.Eyes) near = Mathf.Max(near, 0.07f);
            Cam.nearClipPlane = near;

            UpdateFocus();
            UpdateVisuals(main);
            // The overlay is fed after the pose and FOV are final. The camera is re-enabled here,
            // since no-main frames disable it.
            if (Overlay.Ready) Overlay.I.Frame(Cam, Fx, RT);
            if (!Cam.enabled) Cam.enabled = true;
            Present();
            BlackGuard();
            Recorder.Update();
        }

        /// <summary>
        /// Extra shake per mode. Held cameras shake only with the stabiliser on, and an eye-mounted
        /// headcam never shakes.
        /// </summary>
        private static float ModeShake()
        {
            switch (S.Mode)
            {
                case CamMode.Handheld: return Device.Held && S.HandheldStabilizer ? 0.5f : 0f;
                case CamMode.Selfie: return Device.Held && S.HandheldStabilizer ? 0.4f : 0f;
                case CamMode.Bodycam: return 0.5f;
                case CamMode.Headcam: return S.HeadMount != HeadMount.Eyes ? 0.4f : 0f;
                case CamMode.Drone: return 0.35f;
                case CamMode.ThirdPerson: return 0.25f;
                default: return 0f;
            }
        }

        private static bool UsesCollision()
        {
            return S.Mode == CamMode.ThirdPerson || S.Mode == CamMode.Orbit || S.Mode == CamMode.Drone;
        }

        // --- tracking helpers -----------------------------------------------
        private static Transform HandT(bool camHand)
        {
            try
            {
                bool right = S.Hand == CamHand.Right;
                if (!camHand) right = !right;   // the other hand
                Hand h = right ? Player.RightHand : Player.LeftHand;
                return h != null ? h.transform : null;
            }
            catch { return null; }
        }

        private static Transform ChestT()
        {
            try { return Player.Chest; } catch { return null; }
        }

        /// <summary>
        /// Horizontal unit direction. A near-vertical input, with a flattened length squared under
        /// 1e-5, falls back to world forward.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude < 1e-5f ? Vector3.forward : v.normalized;
        }

        // --- on-the-fly camera mounting ---------------------------------------
        private static bool _hooked;
        private static Transform _anchorT;
        private static Vector3 _anchorPos;
        private static Quaternion _anchorRot = Quaternion.identity;
        private static Vector3 _anchorCamPos;
        private static Quaternion _anchorCamRot = Quaternion.identity;

        /// <summary>
        /// Registers once. A failure leaves _hooked false, so a later call tries again.
        /// </summary>
        public static void HookBeforeRender()
        {
            if (_hooked) return;
            try
            {
                // Before-render fires after the whole LateUpdate pass, right before
                // a camera renders, so the mount follows the final pose of the frame.
                BeforeRenderHelper.RegisterCallback(DelegateSupport.ConvertDelegate<UnityAction>((Action)OnBeforeRender));
                _hooked = true;
            }
            catch (Exception e)
            {
                Core.Log.Warning("Before-render hook unavailable (headcam may lag 1 frame): " + e.Message);
            }
        }

        /// <summary>
        /// Device and head-mirror syncing run even without an anchor. The anchor's rotation change
        /// since LateUpdate is d, and the camera's offset from the anchor is turned by d. Example:
        /// if the headset yawed 10 degrees after LateUpdate, a camera 10 cm in front swings 10
        /// degrees with it. Errors are swallowed because this runs every render.
        /// </summary>
        private static void OnBeforeRender()
        {
            try
            {
                if (!S.Enabled || !Alive) return;
                Device.LateSnap();
                HeadMirror.LateSync();
                if (_anchorT == null) return;
                Transform a = _anchorT;
                Quaternion d = a.rotation * Quaternion.Inverse(_anchorRot);
                Vector3 p = a.position + d * (_anchorCamPos - _anchorPos);
                Cam.transform.SetPositionAndRotation(p, d * _anchorCamRot);
            }
            catch { }
        }

        private static Animator _anim;
        private static float _animRefresh;

        /// <summary>
        /// Caches the avatar's animator for 2 seconds. A null cache re-queries on every call.
        /// </summary>
        private static Animator Anim()
        {
            if (Time.unscaledTime > _animRefresh || _anim == null)
            {
                _animRefresh = Time.unscaledTime + 2.0f;
                try { _anim = Player.Avatar != null ? Player.Avatar.animator : null; }
                catch { _anim = null; }
            }
            return _anim;
        }

        /// <summary>Chest position and facing built from the avatar's shoulders, hips
        /// and neck, so the mount follows the torso whether standing or lying down.</summary>
        private static bool TorsoFrame(Vector3 headFwd, out Vector3 chestPos, out Quaternion rot, out float depth)
        {
            chestPos = default;
            rot = Quaternion.identity;
            depth = 0.14f;
            try
            {
                Animator anim = Anim();
                if (anim == null) return false;
                Transform leftArm = anim.GetBoneTransform(HumanBodyBones.LeftUpperArm);
                Transform rightArm = anim.GetBoneTransform(HumanBodyBones.RightUpperArm);
                Transform hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                Transform neck = anim.GetBoneTransform(HumanBodyBones.Neck) ?? anim.GetBoneTransform(HumanBodyBones.Head);
                Transform chest = anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? anim.GetBoneTransform(HumanBodyBones.Chest);
                if (leftArm == null || rightArm == null || hips == null || neck == null) return false;
                Vector3 across = rightArm.position - leftArm.position;
                float len = across.magnitude;
                if (len < 0.05f || len > 2.0f) return false;          // not an avatar with a standard rig
                across /= len;
                Vector3 up = (neck.position - hips.position).normalized;
                Vector3 forward = Vector3.Cross(across, up).normalized;
                if (Vector3.Dot(forward, headFwd) < -0.2f) forward = -forward;
                up = Vector3.Cross(forward, across).normalized;
                rot = Quaternion.LookRotation(forward, up);
                Vector3 mid = (leftArm.position + rightArm.position) * 0.5f;
                chestPos = chest != null ? Vector3.Lerp(chest.position, mid - up * len * 0.35f, 0.5f) : mid - up * len * 0.35f;
                depth = Mathf.Clamp(len * 0.45f, 0.09f, 0.30f);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Plants the camera where your camera hand is. Works for every mode.</summary>
        public static void PlaceTripod()
        {
            // Without a hand, the tripod goes 0.5 m in front of the headset. It always faces the
            // head's horizontal direction and snaps the next pose.
            Camera main = MainCam();
            if (main == null) return;
            Transform hand = HandT(true);
            _tripodPos = hand != null ? hand.position : main.transform.position + main.transform.forward * 0.5f;
            _tripodRot = Quaternion.LookRotation(Flat(main.transform.forward), Vector3.up);
            _tripodPlaced = true;
            _snap = true;
            Core.Notify("Tripod placed", "Camera locked at your hand position.");
        }

        public static void OnModeChanged()
        {
            ModeStartTime = Time.time;
            _snap = true;
            ApplyEffect();

            // Tripod and SecurityCam place a tripod only if none exists this level.
            if (S.Mode == CamMode.Tripod || S.Mode == CamMode.SecurityCam)
            {
                if (!_tripodPlaced) PlaceTripod();
            }
            if (S.Mode == CamMode.Orbit)
            {
                Camera main = MainCam();
                // The start angle points opposite the head's horizontal forward, so the orbit
                // begins behind the player.
                if (main != null) _orbitAngle = Mathf.Atan2(-main.transform.forward.z, -main.transform.forward.x) * Mathf.Rad2Deg;
            }
        }

        // --- per mode target ------------------------------------------------
        private static void ComputeTarget(Camera main, out Vector3 pos, out Quaternion rot, out float smoothMul)
        {
            Transform ft = main.transform;
            Vector3 headPos = ft.position;
            Vector3 fwd = Flat(ft.forward);
            Vector3 headRight = Vector3.Cross(Vector3.up, fwd);

            Vector3 userOff = new Vector3(S.OffsetSide, S.OffsetUp, S.OffsetForward);
            Quaternion userRot = Quaternion.Euler(S.PitchOffset, S.YawOffset, 0f);
            smoothMul = 1f;

            switch (S.Mode)
            {
                case CamMode.Handheld:
                case CamMode.Selfie:
                    // The held device supplies the lens pose. Without the stabiliser, smoothing is
                    // off and the camera follows exactly. With no device root, it falls through to
                    // the default pose at the end.
                    if (Device.Root != null)
                    {
                        Device.LensPose(S.Mode == CamMode.Selfie, out pos, out rot);
                        smoothMul = S.HandheldStabilizer ? 1f : 0.0f;
                        rot = rot * userRot;
                        pos = pos + rot * userOff;
                        return;
                    }
                    break;
                case CamMode.Bodycam:
                {
                    // hips: the whole body turns slowly, a spin snaps it half a turn
                    float dt = Mathf.Max(Time.deltaTime, 0.0001f);
                    float faceYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                    if (_snap) _bodyYaw = faceYaw;
                    float dFull = Mathf.DeltaAngle(_bodyYaw, faceYaw);
                    float dSnap = Mathf.Abs(dFull) > 40f ? dFull - Mathf.Sign(dFull) * 40f : 0f;   // >40 deg counts as a snap turn
                    _bodyYaw += dSnap * (1f - Mathf.Exp(-dt * 6f));   // snaps execute fast so a full-180 hop hardly lags
                    Vector3 vel = (headPos - _lastHeadPos) / dt;
                    vel.y = 0f;
                    _lastHeadPos = headPos;
                    float speed = _snap || vel.magnitude > 20f ? 0f : Mathf.Clamp01(vel.magnitude / 1.5f);
                    _bodyYaw += dFull * (1f - Mathf.Exp(-dt * 2.5f * speed));
                    Quaternion bodyRot = Quaternion.Euler(0f, _bodyYaw, 0f);

                    // shoulders: the tracked torso when the avatar has one, else the body yaw
                    Vector3 chestPos; Quaternion chestRot; float depth;
                    Vector3 c;
                    // The tracked torso is used only when the head is at least 12 cm above the
                    // chest point.
                    if (TorsoFrame(ft.forward, out chestPos, out chestRot, out depth) && headPos.y - chestPos.y > 0.12f)
                    {
                        _torsoRot = _snap ? chestRot : Quaternion.Slerp(_torsoRot, chestRot, 1f - Mathf.Exp(-dt * 12f));
                        c = chestPos;
                        rot = _torsoRot * Quaternion.Euler(8f, 0f, 0f) * userRot;   // same lean whether standing, lying or hanging
                        pos = c + _torsoRot * (new Vector3(0.05f, -0.02f, depth) + userOff);
                    }
                    else
                    {
                        Transform chest = ChestT();
                        // Falls back to the chest bone if it is 15 cm below the head and within
                        // about 0.89 m. Otherwise it uses a point 0.38 m below the head, and in
                        // every case keeps at least 0.30 m under the head.
                        c = chest != null && headPos.y - chest.position.y > 0.15f
                            && (chest.position - headPos).sqrMagnitude < 0.8f
                            ? chest.position : headPos - Vector3.up * 0.38f;
                        c.y = Mathf.Min(c.y, headPos.y - 0.30f);
                        rot = bodyRot * Quaternion.Euler(10f, 0f, 0f) * userRot;   // looking slightly down
                        pos = c + bodyRot * (new Vector3(0.06f, 0f, 0.16f) + userOff);
                    }

                    if (S.BodyBob)
                    {
                        // Horizontal chest speed, capped at 6, drives the bob. The phase advances
                        // at 4 + 2.4 × speed radians per second, slowed to 15 percent below 0.3
                        // m/s. Amplitude scales with speed over 2.5. Example: 2 m/s gives 8.8
                        // rad/s and an 80 percent amplitude, up to 2 cm of vertical bob.
                        Vector3 dv = (c - _lastBodyPos) / dt;
                        dv.y = 0f;
                        float sp = Mathf.Min(dv.magnitude, 6f);
                        if (_snap || dv.magnitude > 20f) sp = 0f;
                        _bobPhase += dt * (4f + sp * 2.4f) * (sp > 0.3f ? 1f : 0.15f);
                        float breathe = Mathf.Clamp01(sp / 2.5f);
                        pos += Vector3.up * Mathf.Abs(Mathf.Sin(_bobPhase)) * 0.025f * breathe;        // footsteps
                        rot = rot * Quaternion.Euler(
                            Mathf.Sin(_bobPhase * 2f) * 2f * breathe,   // pitch
                            Mathf.Sin(_bobPhase) * 1.2f * breathe,      // yaw sway
                            Mathf.Sin(_bobPhase) * 3f * breathe);       // roll
                    }
                    _lastBodyPos = c;
                    smoothMul = 0.25f;   // mostly body-locked, a little lag so it feels mounted
                    return;
                }
                case CamMode.Headcam:
                {
                    Quaternion gaze = ft.rotation;
                    // HideOwnHead adds 3 cm to the forward offset of each mount. Offsets are in
                    // head space, so x is right, y is up and z is forward.
                    float lift = S.HideOwnHead ? 0.030f : 0f;   // keep your own head out of shot
                    Vector3 headOff;
                    Quaternion mountRot;
                    switch (S.HeadMount)
                    {
                        case HeadMount.Side:
                            headOff = new Vector3(0.095f, 0.050f, 0.060f + lift);
                            mountRot = Quaternion.Euler(4f, -2f, 0f);
                            break;
                        case HeadMount.Top:
                            headOff = new Vector3(0f, 0.140f, 0.040f + lift);
                            mountRot = Quaternion.Euler(8f, 0f, 0f);
                            break;
                        case HeadMount.Chin:
                            headOff = new Vector3(0f, -0.110f, 0.110f + lift);
                            mountRot = Quaternion.Euler(-4f, 0f, 0f);
                            break;
                        case HeadMount.Forehead:
                            headOff = new Vector3(0f, 0.065f, 0.095f + lift);
                            mountRot = Quaternion.Euler(4f, 0f, 0f);
                            break;
                        default:
                            headOff = Vector3.zero;   // true eye
                            mountRot = Quaternion.identity;
                            break;
                    }
                    rot = gaze * mountRot * userRot;
                    pos = headPos + gaze * (headOff + userOff);
                    // The eye mount follows the headset exactly, and the other mounts lag
                    // slightly.
                    smoothMul = S.HeadMount == HeadMount.Eyes ? 0f : 0.3f;
                    return;
                }
                case CamMode.Tripod:
                    if (!_tripodPlaced) PlaceTripod();
                    rot = _tripodRot * userRot;
                    pos = _tripodPos + _tripodRot * userOff;
                    return;
                case CamMode.SecurityCam:
                {
                    if (!_tripodPlaced) PlaceTripod();
                    // Looks from the tripod at the head, keeping the tripod rotation when the head
                    // is within 10 cm.
                    pos = _tripodPos + _tripodRot * userOff;
                    Vector3 toHead = headPos - pos;
                    rot = toHead.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(toHead, Vector3.up) * userRot : _tripodRot;
                    smoothMul = 1.6f;
                    return;
                }
                case CamMode.ThirdPerson:
                {
                    // Aims 3 m ahead of the head, shifted half the side offset. The user offset is
                    // turned by the head's horizontal facing.
                    Vector3 focus = headPos + fwd * 3f + headRight * (S.ThirdPersonSide * 0.5f);
                    pos = headPos - fwd * S.ThirdPersonDistance + Vector3.up * S.ThirdPersonHeight
                        + headRight * S.ThirdPersonSide + Quaternion.LookRotation(fwd) * userOff;
                    rot = Quaternion.LookRotation(focus - pos, Vector3.up) * userRot;
                    return;
                }
                case CamMode.Orbit:
                {
                    // OrbitSpeed is in degrees per second. Here the user offset is in world space,
                    // and the camera looks 0.2 m below the head.
                    _orbitAngle += S.OrbitSpeed * Time.deltaTime;
                    float a = _orbitAngle * Mathf.Deg2Rad;
                    pos = headPos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * S.OrbitRadius
                        + Vector3.up * S.OrbitHeight + userOff;
                    rot = Quaternion.LookRotation(headPos - Vector3.up * 0.2f - pos, Vector3.up) * userRot;
                    smoothMul = 0.6f;
                    return;
                }
                case CamMode.Drone:
                {
                    // An 8 cm vertical bob at 1.3 rad/s and a 0.4 m side sway at 0.4 rad/s keep it
                    // hovering.
                    float bob = Mathf.Sin(Time.time * 1.3f) * 0.08f;
                    pos = headPos - fwd * S.DroneDistance + Vector3.up * (S.DroneHeight + bob)
                        + headRight * Mathf.Sin(Time.time * 0.4f) * 0.4f + userOff;
                    rot = Quaternion.LookRotation(headPos - pos, Vector3.up) * userRot;
                    smoothMul = 2.2f;
                    return;
                }
            }

            // Used by Handheld and Selfie without a device, and by any mode not handled above:
            // headset rotation, 10 cm ahead.
            rot = ft.rotation;
            pos = headPos + ft.forward * 0.1f;
        }

        // --- collision -------------------------------------------------------
        private static Vector3 Collide(Vector3 from, Vector3 to)
        {
            // Sweeps a 12 cm sphere from the head toward the target. It ignores the player's rig,
            // moving rigidbodies and hits at the start point. The nearest hit is pulled back 5 cm
            // and the result kept at least 0.2 m out. Example: a 3 m target with a wall at 1.5 m
            // gives 1.45 m. On error the target is used unchanged.
            try
            {
                Vector3 d = to - from;
                float full = d.magnitude;
                if (full < 0.05f) return to;
                d /= full;
                Il2CppStructArray<RaycastHit> hs = Physics.SphereCastAll(from, 0.12f, d, full, ~0, QueryTriggerInteraction.Ignore);
                float limit = full;
                Transform skip = null;
                try { skip = Player.RigManager != null ? Player.RigManager.transform : null; } catch { }
                foreach (RaycastHit h in hs)
                {
                    if (h.collider == null || h.distance <= 0.001f) continue;
                    if (skip != null && h.collider.transform.IsChildOf(skip)) continue;
                    if (h.collider.attachedRigidbody != null && !h.collider.attachedRigidbody.isKinematic) continue;
                    if (h.distance < limit) limit = h.distance;
                }
                return from + d * Mathf.Max(0.2f, limit - 0.05f);
            }
            catch { return to; }
        }

        private static void UpdateFocus()
        {
            if (!S.AutoFocus || _dof == null) return;
            try
            {
                // Rays start 10 cm ahead and add that back. A miss focuses at 10 m, and the
                // distance eases over at rate 6 per second.
                float d = 10f;
                Transform ct = Cam.transform;
                if (Physics.Raycast(ct.position + ct.forward * 0.1f, ct.forward, out RaycastHit hit, 100f, ~0, QueryTriggerInteraction.Ignore))
                    d = hit.distance + 0.1f;
                _focusDist = Mathf.Lerp(_focusDist, d, 1f - Mathf.Exp(-Time.deltaTime * 6f));
                _dof.focusDistance.Override(_focusDist);
                // approximate focal length from the vertical sensor height
                float focalMM = 24f * 0.5f / Mathf.Tan(Cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // A 24 mm sensor height gives 12 / tan(FOV / 2). Example: 60 degrees gives about
                // 20.8 mm.
                _dof.focalLength.Override(Mathf.Clamp(focalMM, 1f, 300f));
            }
            catch { }
        }

        // --- visuals ---------------------------------------------------------
        private static void UpdateVisuals(Camera main)
        {
            bool modelWanted = S.ShowCameraModel && S.Mode == CamMode.Bodycam;
            if (_bodycamModel != null && _bodycamModel.activeSelf != modelWanted) _bodycamModel.SetActive(modelWanted);
            if (_light != null) { _light.enabled = S.CameraLight; _light.intensity = S.LightIntensity; }

            if (_wrist != null)
            {
                bool wantWrist = S.WristMonitor;
                // The monitor sits 9 cm above the off hand. Its +Z points away from the head, so
                // the quad's visible -Z face looks at the player. The width follows the render's
                // aspect.
                Transform hand = HandT(false);
                if (wantWrist && hand != null)
                {
                    if (!_wrist.activeSelf) _wrist.SetActive(true);
                    Vector3 head = main.transform.position;
                    Vector3 wp = hand.position + Vector3.up * 0.09f;
                    Vector3 f = wp - head;
                    if (f.sqrMagnitude > 0.0001f) _wrist.transform.SetPositionAndRotation(wp, Quaternion.LookRotation(f, Vector3.up));
                    float aspect = RT != null ? (float)RT.width / RT.height : 16f / 9f;   // match the render's shape
                    _wrist.transform.localScale = new Vector3(S.WristMonitorSize * aspect, S.WristMonitorSize, 1f);
                }
                else if (_wrist.activeSelf) _wrist.SetActive(false);
            }
        }

        // --- capture ---------------------------------------------------------
        public static void TakePhoto()
        {
            // Rendering on demand makes the photo show the current pose rather than the last
            // rendered frame.
            if (!S.Enabled || !Alive || RT == null) { Core.Notify("Camera is off", "Turn the camera on first."); return; }
            try { Cam.enabled = true; Cam.Render(); } catch { }
            try
            {
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = RT;
                Texture2D tex = new Texture2D(RT.width, RT.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, RT.width, RT.height), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                // The PNG is encoded from a temporary texture, which is destroyed right after. The
                // file name holds a millisecond timestamp and the effect name.
                byte[] png = ImageConversion.EncodeToPNG(tex).ToArray();
                UnityEngine.Object.Destroy(tex);

                Directory.CreateDirectory(Settings.PhotoFolder);
                string name = "Camerium_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff") + "_" + S.Effect + ".png";
                File.WriteAllBytes(Path.Combine(Settings.PhotoFolder, name), png);
                // Starts the flash timer that LateUpdate counts down.
                FlashTimer = 0.18f;
                Core.Notify("Photo saved", name);
            }
            catch (Exception e)
            {
                Core.Log.Error("Photo failed: " + e);
                Core.Notify("Photo failed", e.Message);
            }
        }

        public static void ToggleRecording()
        {
            // Starting is refused when the camera is off or the recorder is still busy. With
            // RecordVideo off, only the flag and timer run.
            if (!Recording)
            {
                if (!S.Enabled || !Alive)
                {
                    Core.Notify("Camera is off", "Turn the camera on first.");
                    return;
                }
                if (Recorder.Busy)
                {
                    Core.Notify("Please wait", "Still saving the last video...");
                    return;
                }
                if (S.RecordVideo && !Recorder.Start())
                    return;   // don't label it REC if there is no file being written
                Recording = true;
                RecordTime = 0f;
                Core.Notify("REC", S.RecordVideo ? "Recording to UserData/Camerium/Videos" : "Indicator only (video saving is off)");
            }
            else
            {
                Recording = false;
                // Stopping calls the recorder only when it is active.
                if (Recorder.Active) { Recorder.Stop(); Core.Notify("STOP", "Saving video..."); }
                else Core.Notify("STOP", "Recording stopped.");
            }
        }

        /// <summary>
        /// Ends recording without a notification, and does nothing when it isn't recording.
        /// </summary>
        public static void StopRecording()
        {
            if (!Recording) return;
            Recording = false;
            Recorder.Stop();
        }
    }
}
