/*
 * Holds a fixed table of camera looks. Get turns a CamEffect into a newly built EffectProfile of
 * picture settings, and SoundFor turns the same value into a newly built AudioFx of audio filter
 * settings, or into null where a look has no sound case. Each call allocates a new object, so a
 * caller can change its result without touching what later calls return. The two switches are
 * separate, so a look needs a case in each to get both picture and sound settings.
 */
using System;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using Camerium.Media;

namespace Camerium
{
    /// <summary>
    /// A plain set of public fields with no behaviour. The values live only in the cases of Get,
    /// and the initialised fields declared after Get give the baseline that every case and the
    /// Clean fallback start from.
    /// </summary>
    public class EffectProfile
    {
        /// <summary>
        /// Display name of the look; the fallback profile uses "Clean".
        /// </summary>
        public string Name;
        /// <summary>
        /// Left at 0 by Bodycam, Cinematic, Action Cam, Noir and Clean; the looks that set it use
        /// values from 144 (Android 2007) to 480 (Night Vision).
        /// </summary>
        public int ForcedHeight;
        /// <summary>
        /// Set only by Camcorder (30), Android 2007 (12), Android 2009 (15), CCTV (10) and VHS
        /// (25); every other profile, Night Vision included, keeps 0.
        /// </summary>
        public int ForcedFps;
        /// <summary>
        /// 0 unless a case sets it; the values in use run from 45 for Cinematic to 118 for Action
        /// Cam.
        /// </summary>
        public float FovOverride;
        public bool PointFilter;
        public float BloomIntensity;
        public float Grain;
        /// <summary>
        /// Integer selector: 6 for Camcorder and CCTV, 7 for both Android looks, 2 for Bodycam, 8
        /// for Night Vision, 5 for VHS, 1 for Cinematic and 3 for Noir. Action Cam sets Grain but
        /// leaves this at 0.
        /// </summary>
        public int GrainType;
        public float Vignette;
        public float Chroma;
        public float Lens;
        /// <summary>
        /// Signed value: CCTV, Night Vision and Noir use -100, the lowest in the table, and Action
        /// Cam uses 28, the highest.
        /// </summary>
        public float Saturation;
        public float Contrast;
        public float Exposure;
        public float HueShift;
        public float Temperature;
        public float Tint;
        public float MotionBlur;
        /// <summary>
        /// Set true only by Bodycam, Cinematic and Noir.
        /// </summary>
        public bool ACES;
        /// <summary>
        /// Noir and Clean both use HudStyle.None, so a None HUD does not by itself identify the
        /// Clean profile.
        /// </summary>
        public HudStyle Hud;
        public float Scanlines;
        public float Noise;
        public float ColorNoise;
        public float Blocks;
        public float Specks;
        public float Tracking;
        public float BlackLift;
        /// <summary>
        /// Left at 0 by every profile except Cinematic, which stores 2.39 as a plain number.
        /// </summary>
        public float Letterbox;
        /// <summary>
        /// Only Camcorder (1996) and the two Android looks (2007 and 2009) set it; every other
        /// profile keeps 0.
        /// </summary>
        public int DefaultYear;

        /// <summary>
        /// Builds a new AudioFx for the look on each call; a property a case omits keeps whatever
        /// default AudioFx gives it. Clean and Cinematic have no case, so they reach the final
        /// return and get null.
        /// </summary>
        public static AudioFx SoundFor(CamEffect e)
        {
            switch (e)
            {
                // The second-narrowest band in the table (320 to 3300 Hz, after CCTV's 400 to
                // 3000) with the lowest Bits (8), DownsampleHz (8000) and Gain (0.6), and the
                // highest Drive (2.6).
                case CamEffect.Android2007:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 320,
                        LowpassHz = 3300,
                        DownsampleHz = 8000,
                        Bits = 8,
                        Drive = 2.6f,
                        Compress = 0.45f,
                        Hiss = 0.012f,
                        Gain = 0.6f
                    };
                case CamEffect.Android2009:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 220,
                        LowpassHz = 6000,
                        DownsampleHz = 16000,
                        Bits = 11,
                        Drive = 1.6f,
                        Compress = 0.35f,
                        Hiss = 0.006f,
                        Gain = 0.78f
                    };
                case CamEffect.Camcorder:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 90,
                        LowpassHz = 9000,
                        Drive = 1.4f,
                        Compress = 0.2f,
                        Hiss = 0.009f,
                        Warble = 0.35f,
                        Gain = 1f
                    };
                // VHS and Action Cam are the only cases that leave Mono unset; VHS also has the
                // largest Warble, 0.7.
                case CamEffect.VHS:
                    return new AudioFx
                    {
                        HighpassHz = 70,
                        LowpassHz = 7000,
                        Drive = 1.5f,
                        Hiss = 0.014f,
                        Warble = 0.7f,
                        Gain = 1f
                    };
                // Highest HighpassHz (400) and Hiss (0.015) in the table, and the only case that
                // sets DownsampleHz and Bits without setting Drive.
                case CamEffect.CCTV:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 400,
                        LowpassHz = 3000,
                        DownsampleHz = 11025,
                        Bits = 9,
                        Compress = 0.5f,
                        Hiss = 0.015f,
                        Gain = 0.75f
                    };
                // Heaviest Compress in the table, 0.85, against 0.2 to 0.55 in the other cases
                // that set it.
                case CamEffect.Bodycam:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 160,
                        LowpassHz = 7500,
                        Compress = 0.85f,
                        Drive = 2.2f,
                        Hiss = 0.004f,
                        Gain = 0.82f
                    };
                case CamEffect.NightVision:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 140,
                        LowpassHz = 8000,
                        Compress = 0.5f,
                        Drive = 1.3f,
                        Hiss = 0.006f,
                        Gain = 0.9f
                    };
                // Sets no Mono, Hiss, Warble, DownsampleHz or Bits; only band limits, compression,
                // drive and a Gain of 1.
                case CamEffect.ActionCam:
                    return new AudioFx
                    {
                        HighpassHz = 180,
                        LowpassHz = 11000,
                        Compress = 0.55f,
                        Drive = 1.2f,
                        Gain = 1f
                    };
                case CamEffect.Noir:
                    return new AudioFx
                    {
                        Mono = true,
                        HighpassHz = 150,
                        LowpassHz = 5000,
                        Drive = 1.3f,
                        Hiss = 0.012f,
                        Warble = 0.25f,
                        Gain = 1f
                    };
            }
            // Reached by Clean, Cinematic and any value without a case.
            return null;
        }

        /// <summary>
        /// Object initialisers run after field initialisers, so each case starts from the baseline
        /// at the bottom of the class (Aspect 16:9, ShakeMul 1, BloomThreshold 1 and so on) and
        /// overrides only the fields it names. Clean and any value without a case get the fallback
        /// after the switch.
        /// </summary>
        public static EffectProfile Get(CamEffect e)
        {
            switch (e)
            {
                // Grain of 1.0, the highest in the table and matched only by Night Vision, with
                // Tracking 0.18, BlackLift 0.10 and its own LiftColor and NoiseTint.
                case CamEffect.Camcorder:
                    return new EffectProfile
                    {
                        Name = "90s Camcorder",
                        Aspect = 4f / 3f,
                        ForcedHeight = 300,
                        ForcedFps = 30,
                        ShakeMul = 1.2f,
                        BloomIntensity = 2.0f,
                        BloomThreshold = 0.60f,
                        BloomScatter = 0.9f,
                        BloomTint = new Color(1f, 0.92f, 0.84f),
                        Grain = 1.0f,
                        GrainType = 6,
                        Vignette = 0.32f,
                        VignetteSmooth = 0.6f,
                        Chroma = 0.9f,
                        Saturation = 10,
                        Contrast = -18,
                        Exposure = 0.35f,
                        HueShift = -3,
                        Temperature = 8,
                        Tint = -6,
                        Hud = HudStyle.Camcorder,
                        Scanlines = 0.22f,
                        Noise = 0.34f,
                        ColorNoise = 0.20f,
                        Tracking = 0.18f,
                        BlackLift = 0.10f,
                        LiftColor = new Color(0.55f, 0.5f, 0.6f),
                        NoiseTint = new Color(1f, 0.95f, 1f),
                        DefaultYear = 1996
                    };
                // The two Android cases share every colour, bloom, vignette and lift setting. They
                // differ in ForcedHeight (144 vs 200), ForcedFps (12 vs 15), ShakeMul (1.4 vs
                // 1.35), Grain (0.25 vs 0.22), Noise (0.06 vs 0.05), Blocks (0.32 vs 0.21), Specks
                // (0.55 vs 0.36) and DefaultYear.
                case CamEffect.Android2007:
                    return new EffectProfile
                    {
                        Name = "Android 2007",
                        Aspect = 4f / 3f,
                        ForcedHeight = 144,
                        ForcedFps = 12,
                        PointFilter = false,
                        ShakeMul = 1.4f,
                        BloomIntensity = 0.7f,
                        BloomThreshold = 0.8f,
                        BloomScatter = 0.55f,
                        BloomTint = new Color(1f, 0.97f, 0.95f),
                        Grain = 0.25f,
                        GrainType = 7,
                        Vignette = 0.18f,
                        VignetteColor = new Color(0.08f, 0.06f, 0.08f),
                        Chroma = 0.3f,
                        Saturation = -32,
                        Contrast = -12,
                        Exposure = 0.45f,
                        HueShift = 0,
                        Temperature = 3,
                        Tint = 9,
                        ColorFilter = new Color(0.98f, 0.95f, 0.98f),
                        Hud = HudStyle.Android,
                        Noise = 0.06f,
                        Blocks = 0.32f,
                        Specks = 0.55f,
                        // lifted blacks
                        BlackLift = 0.12f,
                        LiftColor = new Color(0.55f, 0.52f, 0.58f),
                        DefaultYear = 2007
                    };
                // Written out in full rather than built from the Android 2007 case, so a change to
                // the shared settings has to be made in both cases.
                case CamEffect.Android2009:
                    return new EffectProfile
                    {
                        Name = "Android 2009",
                        Aspect = 4f / 3f,
                        ForcedHeight = 200,
                        ForcedFps = 15,
                        PointFilter = false,
                        ShakeMul = 1.35f,
                        BloomIntensity = 0.7f,
                        BloomThreshold = 0.8f,
                        BloomScatter = 0.55f,
                        BloomTint = new Color(1f, 0.97f, 0.95f),
                        Grain = 0.22f,
                        GrainType = 7,
                        Vignette = 0.18f,
                        VignetteColor = new Color(0.08f, 0.06f, 0.08f),
                        Chroma = 0.3f,
                        Saturation = -32,
                        Contrast = -12,
                        Exposure = 0.45f,
                        HueShift = 0,
                        Temperature = 3,
                        Tint = 9,
                        ColorFilter = new Color(0.98f, 0.95f, 0.98f),
                        Hud = HudStyle.Android,
                        Noise = 0.05f,
                        Blocks = 0.21f,
                        Specks = 0.36f,
                        BlackLift = 0.12f,
                        LiftColor = new Color(0.55f, 0.52f, 0.58f),
                        DefaultYear = 2009
                    };
                // Sets no ForcedHeight, ForcedFps or DefaultYear, so those stay 0. Its
                // BloomIntensity of 3.2 is second only to Night Vision's 4.0.
                case CamEffect.Bodycam:
                    return new EffectProfile
                    {
                        Name = "Bodycam",
                        // body cameras are ultra-wide with heavy distortion
                        Aspect = 16f / 9f,
                        FovOverride = 108,
                        ShakeMul = 1.2f,
                        BloomIntensity = 3.2f,
                        BloomThreshold = 0.6f,
                        BloomScatter = 0.82f,
                        BloomTint = new Color(1f, 0.97f, 0.92f),
                        Grain = 0.45f,
                        GrainType = 2,
                        Vignette = 0.42f,
                        VignetteSmooth = 0.55f,
                        Chroma = 0.5f,
                        Lens = 0.42f,
                        LensScale = 0.92f,
                        Saturation = -22,
                        Contrast = 18,
                        Exposure = 0.35f,
                        Temperature = -6,
                        ACES = true,
                        Hud = HudStyle.Bodycam,
                        Noise = 0.05f,
                        Blocks = 0.06f
                    };
                // ShakeMul 0 is the only zero in the table. CCTV leaves BloomScatter, BloomTint
                // and Chroma at their baseline values.
                case CamEffect.CCTV:
                    return new EffectProfile
                    {
                        Name = "CCTV",
                        // forced 10 fps, 360-line surveillance feed, no shake
                        Aspect = 4f / 3f,
                        ForcedHeight = 360,
                        ForcedFps = 10,
                        FovOverride = 85,
                        ShakeMul = 0f,
                        BloomIntensity = 1.2f,
                        BloomThreshold = 0.8f,
                        Grain = 0.6f,
                        GrainType = 6,
                        Vignette = 0.35f,
                        Lens = 0.25f,
                        Saturation = -100,
                        Contrast = 20,
                        Exposure = 0.3f,
                        Hud = HudStyle.CCTV,
                        Scanlines = 0.16f,
                        Noise = 0.12f,
                        Blocks = 0.10f
                    };
                // Sets ForcedHeight but not ForcedFps, which stays 0. Exposure 2.2 is the highest
                // in the table, and the green comes from ColorFilter, BloomTint and NoiseTint.
                case CamEffect.NightVision:
                    return new EffectProfile
                    {
                        Name = "Night Vision",
                        Aspect = 4f / 3f,
                        ForcedHeight = 480,
                        ShakeMul = 1f,
                        // monochrome green phosphor with heavy bloom on the brights
                        BloomIntensity = 4.0f,
                        BloomThreshold = 0.45f,
                        BloomScatter = 0.8f,
                        BloomTint = new Color(0.6f, 1f, 0.6f),
                        Grain = 1.0f,
                        GrainType = 8,
                        Vignette = 0.6f,
                        VignetteSmooth = 0.7f,
                        Lens = 0.2f,
                        Saturation = -100,
                        Contrast = 25,
                        Exposure = 2.2f,
                        ColorFilter = new Color(0.45f, 1f, 0.45f),
                        Hud = HudStyle.NightVision,
                        Scanlines = 0.12f,
                        Noise = 0.20f,
                        NoiseTint = new Color(0.6f, 1f, 0.6f)
                    };
                // Largest Tracking (0.55, against Camcorder's 0.18) and the only Chroma of 1. It
                // keeps the baseline ShakeMul of 1 and sets no DefaultYear.
                case CamEffect.VHS:
                    return new EffectProfile
                    {
                        Name = "VHS Tape",
                        Aspect = 4f / 3f,
                        ForcedHeight = 288,
                        ForcedFps = 25,
                        // VHS tape washes out highlights and smears chroma
                        BloomIntensity = 1.4f,
                        BloomThreshold = 0.7f,
                        BloomScatter = 0.85f,
                        Grain = 0.55f,
                        GrainType = 5,
                        Vignette = 0.30f,
                        Chroma = 1f,
                        Saturation = -15,
                        Contrast = -6,
                        Exposure = 0.2f,
                        HueShift = -4,
                        Temperature = 15,
                        Tint = -8,
                        Hud = HudStyle.VHS,
                        Scanlines = 0.22f,
                        Noise = 0.14f,
                        ColorNoise = 0.12f,
                        Tracking = 0.55f,
                        BlackLift = 0.06f
                    };
                // FovOverride 45 is the narrowest in the table.
                case CamEffect.Cinematic:
                    return new EffectProfile
                    {
                        Name = "Cinematic",
                        Aspect = 16f / 9f,
                        FovOverride = 45,
                        // tripod-steady shot
                        ShakeMul = 0.4f,
                        BloomIntensity = 1.1f,
                        BloomThreshold = 0.9f,
                        BloomScatter = 0.75f,
                        BloomTint = new Color(1f, 0.92f, 0.82f),
                        Grain = 0.25f,
                        GrainType = 1,
                        Vignette = 0.3f,
                        Chroma = 0.12f,
                        Saturation = -5,
                        Contrast = 14,
                        Temperature = 10,
                        Tint = -3,
                        ACES = true,
                        Hud = HudStyle.Cinematic,
                        // 2.39:1 scope letterbox
                        Letterbox = 2.39f
                    };
                // Widest FovOverride (118), largest Lens (0.55) and smallest LensScale (0.88).
                // GrainType stays 0 even though Grain is 0.15.
                case CamEffect.ActionCam:
                    return new EffectProfile
                    {
                        Name = "Action Cam",
                        Aspect = 16f / 9f,
                        FovOverride = 118,
                        ShakeMul = 0.6f,
                        BloomIntensity = 0.8f,
                        BloomThreshold = 0.9f,
                        Grain = 0.15f,
                        Vignette = 0.25f,
                        Chroma = 0.15f,
                        Lens = 0.55f,
                        LensScale = 0.88f,
                        Saturation = 28,
                        Contrast = 20,
                        Exposure = 0.1f,
                        Hud = HudStyle.ActionCam
                    };
                // Contrast 45 is the highest in the table, and Exposure -0.1 is the only negative
                // exposure.
                case CamEffect.Noir:
                    return new EffectProfile
                    {
                        Name = "Film Noir",
                        Aspect = 4f / 3f,
                        FovOverride = 50,
                        ShakeMul = 0.5f,
                        BloomIntensity = 1.5f,
                        BloomThreshold = 0.8f,
                        Grain = 0.7f,
                        GrainType = 3,
                        Vignette = 0.55f,
                        Saturation = -100,
                        Contrast = 45,
                        Exposure = -0.1f,
                        ACES = true,
                        Hud = HudStyle.None,
                        Scanlines = 0,
                        Noise = 0.08f
                    };
            }
            // Only Name and Hud are set, so every other field keeps its declared default: zero or
            // false for the fields above Get, and the baseline values for the fields below it.
            return new EffectProfile
            {
                Name = "Clean",
                Hud = HudStyle.None
            };
        }

        // geometry
        public float Aspect = 16f / 9f;
        /// <summary>
        /// CCTV sets 0; the other cases that set it range from 0.4 (Cinematic) to 1.4 (Android
        /// 2007), and VHS keeps this 1.
        /// </summary>
        public float ShakeMul = 1f;

        // bloom character
        public float BloomThreshold = 1f;
        /// <summary>
        /// Kept by CCTV, Action Cam, Noir and Clean, which set no scatter of their own.
        /// </summary>
        public float BloomScatter = 0.7f;
        /// <summary>
        /// White unless overridden; Camcorder, both Android looks, Bodycam, Night Vision and
        /// Cinematic set their own tint.
        /// </summary>
        public Color BloomTint = Color.white;

        // lens look
        public Color VignetteColor = Color.black;
        /// <summary>
        /// Overridden only by Camcorder (0.6), Bodycam (0.55) and Night Vision (0.7).
        /// </summary>
        public float VignetteSmooth = 0.4f;
        /// <summary>
        /// 1 unless Bodycam (0.92) or Action Cam (0.88) sets it.
        /// </summary>
        public float LensScale = 1f;
        /// <summary>
        /// White unless overridden; only the two Android looks and Night Vision set a filter.
        /// </summary>
        public Color ColorFilter = Color.white;
        /// <summary>
        /// Camcorder and both Android looks set their own colour; VHS sets BlackLift 0.06 but keeps
        /// this grey of 0.5 per channel.
        /// </summary>
        public Color LiftColor = new Color(0.5f, 0.5f, 0.5f);
        /// <summary>
        /// Changed only by Camcorder and Night Vision.
        /// </summary>
        public Color NoiseTint = Color.white;
    }

    /// <summary>Clean first, then the looks in the order EffectProfile.Get lists them.</summary>
    public enum CamEffect { Clean, Camcorder, Android2007, Android2009, Bodycam, CCTV, NightVision, VHS, Cinematic, ActionCam, Noir }

    /// <summary>
    /// Both Android looks share the Android style, and Noir has no style of its own, so it uses
    /// None.
    /// </summary>
    public enum HudStyle { None, Camcorder, Android, Bodycam, CCTV, NightVision, VHS, Cinematic, ActionCam }
}
