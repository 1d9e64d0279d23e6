/*
 * Checks how the rig sizes, refreshes and frames its render for each look. Each test walks a table
 * of cases: it sets the look through the menu, writes other settings directly on Core.S and steps
 * a frame. It then compares the render texture size, the Display's refresh count, the field of
 * view or the volume state. Each assertion puts the case's inputs into its tuple, so a failing row
 * names itself.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Camerium.Tests
{
    public class RenderRuleTests
    {
        [Fact]
        public void RenderSizeFollowsQualityAspectAndTheLooksHeight()
        {
            Harness.Reset();
            Harness.CameraOn();
            // In landscape the Quality size is the height: 720 at 16:9 gives 1280, at 4:3 gives
            // 960 and at 21:9 gives 1680, and 480 at 16:9 gives 853. Camcorder's authentic 400x300
            // replaces Quality unless AuthenticResolution is off, which gives 960x720. In portrait
            // its 300 becomes the width, giving 533 tall. NightVision at 480 keeps a 4:3 width of
            // 640.
            var cases = new (CamEffect fx, Quality q, AspectChoice a, bool authentic, int w, int h)[]
            {
                (CamEffect.Clean, Quality.Low_480p, AspectChoice.EffectDefault, true, 853, 480),
                (CamEffect.Clean, Quality.Medium_720p, AspectChoice.EffectDefault, true, 1280, 720),
                (CamEffect.Clean, Quality.High_1080p, AspectChoice.EffectDefault, true, 1920, 1080),
                (CamEffect.Clean, Quality.Ultra_1440p, AspectChoice.EffectDefault, true, 2560, 1440),
                (CamEffect.Clean, Quality.Medium_720p, AspectChoice.Classic_4x3, true, 960, 720),
                (CamEffect.Clean, Quality.Medium_720p, AspectChoice.Ultrawide_21x9, true, 1680, 720),
                (CamEffect.Clean, Quality.Medium_720p, AspectChoice.Square_1x1, true, 720, 720),
                // Portrait: the chosen size is the width.
                (CamEffect.Clean, Quality.Medium_720p, AspectChoice.Vertical_9x16, true, 720, 1280),
                (CamEffect.Camcorder, Quality.Medium_720p, AspectChoice.EffectDefault, true, 400, 300),
                (CamEffect.Camcorder, Quality.Medium_720p, AspectChoice.EffectDefault, false, 960, 720),
                (CamEffect.Camcorder, Quality.Medium_720p, AspectChoice.Vertical_9x16, true, 300, 533),
                (CamEffect.Android2007, Quality.High_1080p, AspectChoice.Wide_16x9, true, 256, 144),
                (CamEffect.NightVision, Quality.Low_480p, AspectChoice.EffectDefault, true, 640, 480),
            };
            foreach (var c in cases)
            {
                Harness.Set("Camerium/Effect", c.fx.ToString());
                (Core.S.Quality, Core.S.Aspect, Core.S.AuthenticResolution) = (c.q, c.a, c.authentic);
                Harness.Frames(1);
                Assert.Equal((c.fx, c.q, c.a, c.w, c.h), (c.fx, c.q, c.a, CameraRig.RT.width, CameraRig.RT.height));
            }
        }

        [Fact]
        public void DisplayIsRefreshedAtTheLowerOfTheUserCapAndTheLooksFps()
        {
            Harness.Reset();
            Core.S.Quality = Quality.Low_480p;
            Harness.CameraOn();
            // The shown rate is the lower of the cap and the look's fps, and a cap of 0 means no
            // cap. Clean shows 60, Camcorder 30 and CCTV 10, and a cap of 20 wins over both Clean
            // and Camcorder. With AuthenticResolution off, CCTV's 10 no longer applies and it
            // shows 60.
            var cases = new (CamEffect fx, int cap, bool authentic, int shown)[]
            {
                (CamEffect.Clean, 0, true, 60),
                (CamEffect.Clean, 20, true, 20),
                (CamEffect.Camcorder, 0, true, 30),
                (CamEffect.Camcorder, 20, true, 20),
                (CamEffect.Camcorder, 50, true, 30),
                (CamEffect.CCTV, 0, true, 10),
                (CamEffect.CCTV, 0, false, 60),
            };
            // A 1x1 texture that receives the Display's corner pixel each frame.
            var pixel = new Texture2D(1, 1);
            var bg = CameraRig.Cam.backgroundColor;
            foreach (var c in cases)
            {
                Harness.Set("Camerium/Effect", c.fx.ToString());
                (Core.S.FpsCap, Core.S.AuthenticResolution) = (c.cap, c.authentic);
                // A new background every frame, so each refresh of the Display shows a new colour;
                // counted over the last 60 frames (one second).
                int shown = 0;
                Color last = default;
                for (int i = 0; i < 70; i++)
                {
                    // Using i + 1 keeps red above 0, so across 70 frames every frame's colour
                    // differs from the one before.
                    CameraRig.Cam.backgroundColor = new Color32((byte)(i + 1), 0, 0, 255);
                    Harness.Frames(1);
                    // ReadPixels copies from the active render texture, so the Display is made
                    // active only for the read and cleared right after.
                    RenderTexture.active = CameraRig.Display;
                    pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                    RenderTexture.active = null;
                    // The first 10 frames are skipped so the new look and cap have settled before
                    // counting starts.
                    if (i >= 10 && pixel.GetPixel(0, 0) != last) shown++;
                    last = pixel.GetPixel(0, 0);
                }
                Assert.Equal((c.fx, c.cap, c.authentic, c.shown), (c.fx, c.cap, c.authentic, shown));
            }
            // Restores the background that the loop overwrote.
            CameraRig.Cam.backgroundColor = bg;
        }

        [Fact]
        public void ZoomIsHeldTo1To10AndDividesTheFieldOfView()
        {
            Harness.Reset();
            Core.S.UseEffectFov = false;
            Harness.CameraOn();
            // Zoom is held to 1..10 and the camera's FOV is Fov divided by zoom. For example, 90
            // at 2 gives 45, 0.5 becomes 1, 40 becomes 10 and gives 9, and 20 at 10 gives 5. A Fov
            // of 200 at zoom 1 shows as 150.
            var cases = new (float fov, float zoom, float held, float camFov)[]
            {
                (90f, 2f, 2f, 45f), (90f, 0.5f, 1f, 90f), (90f, 40f, 10f, 9f), (20f, 10f, 10f, 5f), (200f, 1f, 1f, 150f),
            };
            foreach (var c in cases)
            {
                Core.S.Fov = c.fov;
                Actions.SetZoom(c.zoom);
                Harness.Frames(1);
                Assert.Equal(c.held, Core.S.Zoom);
                Assert.Equal(c.camFov, CameraRig.Cam.fieldOfView, 3);
            }
        }

        [Fact]
        public void BodyAndHeadMountsWidenTheLooksFieldOfView()
        {
            Harness.Reset();
            Harness.CameraOn();
            // Under Bodycam and Headcam the angle depends on the mount and the look. Clean gives
            // 105 for Bodycam at Eyes and 95, 100 and 110 for Headcam at Chin, Eyes and Side.
            // ActionCam gives 118 and Cinematic at Forehead gives 100. Handheld is not widened:
            // Cinematic keeps its 45, and Clean uses the user's 60.
            var cases = new (CamMode mode, HeadMount mount, CamEffect fx, float fov)[]
            {
                (CamMode.Bodycam, HeadMount.Eyes, CamEffect.Clean, 105f),
                (CamMode.Bodycam, HeadMount.Eyes, CamEffect.ActionCam, 118f),
                (CamMode.Headcam, HeadMount.Chin, CamEffect.Clean, 95f),
                (CamMode.Headcam, HeadMount.Forehead, CamEffect.Cinematic, 100f),
                (CamMode.Headcam, HeadMount.Eyes, CamEffect.Clean, 100f),
                (CamMode.Headcam, HeadMount.Side, CamEffect.Clean, 110f),
                (CamMode.Headcam, HeadMount.Top, CamEffect.ActionCam, 118f),
                (CamMode.Handheld, HeadMount.Chin, CamEffect.Cinematic, 45f),
                (CamMode.Handheld, HeadMount.Chin, CamEffect.Clean, 60f),   // no look FOV: the user's
            };
            foreach (var c in cases)
            {
                // HeadMount is written directly before the mode and look are set, so the frame
                // after them sees all three.
                Core.S.HeadMount = c.mount;
                Harness.Set("Camerium/Mode", c.mode.ToString());
                Harness.Set("Camerium/Effect", c.fx.ToString());
                Harness.Frames(1);
                Assert.Equal((c.mode, c.mount, c.fx, c.fov), (c.mode, c.mount, c.fx, CameraRig.Cam.fieldOfView));
            }
        }

        [Fact]
        public void BlackGuardFallsBackInTwoStepsAndStartsOverOnALitProbeOrANewLook()
        {
            Harness.Reset();
            (Core.S.Effect, Core.S.Quality) = (CamEffect.Bodycam, Quality.Low_480p);   // bloom 3.2 and ACES
            Harness.CameraOn();
            var bg = CameraRig.Cam.backgroundColor;
            CameraRig.Cam.backgroundColor = Color.black;
            // The rig's first volume profile holds the look's Bloom and Tonemapping overrides that
            // the guard changes.
            var profile = CameraRig.Cam.transform.parent.gameObject.GetComponentsInChildren<Volume>(true)[0].sharedProfile;
            profile.TryGet(out Bloom bloom);
            profile.TryGet(out Tonemapping tone);
            var camData = CameraRig.Cam.GetComponent<UniversalAdditionalCameraData>();
            bool MapFx() => (camData.volumeLayerMask.value & 1) != 0;   // the game's Default layer
            // One probe a second: each call holds a background for one probe.
            void Second(Color bg) { CameraRig.Cam.backgroundColor = bg; Harness.Frames(60); }

            Assert.True(tone.active);
            int f = 0;
            // The 200-frame cap ends the loop even if bloom never drops below 3.
            while (bloom.intensity.value > 3f && f < 200) { Harness.Frames(1); f++; }
            Assert.InRange(f, 50, 130);   // two black probes, a second apart
            // The first step cuts bloom to 35 percent, 3.2 × 0.35 = 1.12, and turns tonemapping
            // off, while the map's volumes stay allowed.
            Assert.Equal(3.2f * 0.35f, bloom.intensity.value, 4);
            Assert.False(tone.active);
            Assert.True(MapFx());
            Harness.Frames(30);   // from here each Second holds one probe

            // With Keep Map Post FX off two more black probes leave the map's volumes allowed.
            Harness.Set("Camerium/Effects/Keep Map Post FX", "false");
            Second(Color.black); Second(Color.black);
            Harness.Set("Camerium/Effects/Keep Map Post FX", "true");
            Harness.Frames(1);
            Assert.True(MapFx());

            // A lit probe between two black ones starts the count over.
            Second(Color.black); Second(Color.white); Second(Color.black);
            // Only one black probe follows the lit one, so the map's volumes are still allowed.
            Assert.True(MapFx());
            Second(Color.black);
            // A second black probe in a row takes the second step and masks the map's volumes out.
            Assert.False(MapFx());

            Harness.Key("F8");   // CCTV: its own bloom at full strength, the map's volumes back
            // A new look starts the guard over, so CCTV's bloom comes back at its full 1.2.
            Assert.Equal(1.2f, bloom.intensity.value, 4);
            Assert.True(MapFx());
            CameraRig.Cam.backgroundColor = bg;
        }
    }
}
