/*
 * Drives the mod through the test harness by key presses, menu settings and frame steps, then
 * checks the results it leaves behind: saved settings, camera poses, volume profiles, overlay
 * materials, photo and video files, and on-screen pixels. Every test starts with Harness.Reset,
 * and all but the settings test then turn the camera on, so each runs from the same starting
 * state. Frames are counted at 60 a second; J9 relies on this when it reads 90 frames as 1.5 s.
 * Output files are found by difference or by write time, because earlier runs may have left files
 * in the same folders.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BoneLib.Notifications;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Camerium.Tests
{
    public class CaptureTests
    {
        static Transform CamT => CameraRig.Cam.transform;

        /// <summary>
        /// Ignores alpha and passes when the summed r, g and b differences are at most 3. For
        /// example, (10, 20, 30) against (11, 21, 31) differs by 3 and counts as the same.
        /// </summary>
        static bool Same(Color32 a, Color32 b) => Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b) <= 3;

        static void Hold(string key, int frames) => Harness.Run($"hold {key} {frames}");

        [Fact]
        public void J2_AMenuChangeSavesAfterTheDebounceQuitSavesAndTheNextLoadRestores()
        {
            Harness.Reset();
            var file = Path.Combine(Settings.Folder, "settings.json");
            // The file is deleted first, so the first existence check can only see a save made by
            // this test.
            if (File.Exists(file)) File.Delete(file);

            Harness.Set("Camerium/Lens/Field of View", "75");
            // 84 frames at 60 a second is 1.4 s, still inside the 1.5 s debounce. The 12 frames
            // after it bring the total to 96 frames, 1.6 s, which is past it.
            Harness.Frames(84);
            Assert.False(File.Exists(file), "saved before 1.5 s");
            Harness.Frames(12);
            Assert.Contains("\"Fov\": 75", File.ReadAllText(file));

            Harness.Set("Camerium/Lens/Field of View", "80");
            // No frames run between the quit and the read, so the quit must write the file at once
            // rather than wait out the debounce.
            Harness.Mod.OnApplicationQuit();
            Assert.Contains("\"Fov\": 80", File.ReadAllText(file));
            // With the in-memory settings reset to defaults, a Fov of 80 after Load can only have
            // come from the file.
            Core.S = new Settings();
            Harness.Load();
            Assert.Equal(80f, Core.S.Fov);
        }

        [Fact]
        public void J4_F7StepsThroughTheNineModesEachPosingTheCamera()
        {
            Harness.Reset();
            Harness.CameraOn();
            var head = Harness.Rig.Head.transform.position;       // (0, 1.65, 0), facing +Z
            var hand = Harness.Rig.LeftHand.transform.position;   // CamHand.Left is the camera hand
            var ahead = head + Vector3.forward * 100f;
            // Where each mode puts the camera, within what distance, and a point it looks at.
            // Bodycam: the stand-in's shoulders put the mount 0.29 m below the head, 0.16 m out.
            // ThirdPerson, Orbit and Drone stop 5 cm short of their spot (collision); the drone
            // also sways up to 0.4 m sideways.
            var table = new (CamMode mode, Func<Vector3> at, float tol, Vector3 look)[]
            {
                (CamMode.Handheld, () => Device.LensTransform(false).position, 0.01f, ahead),
                (CamMode.Selfie, () => Device.LensTransform(true).position, 0.01f, head),
                (CamMode.Bodycam, () => head + new Vector3(0.05f, -0.29f, 0.16f), 0.05f, ahead),
                (CamMode.Headcam, () => head, 0.01f, ahead),
                (CamMode.Tripod, () => hand, 0.01f, ahead),
                (CamMode.SecurityCam, () => hand, 0.01f, head),
                (CamMode.ThirdPerson, () => head + new Vector3(0.45f, 0.35f, -2.2f), 0.1f, ahead),
                (CamMode.Orbit, () => head + new Vector3(0f, 0.6f, -2.5f), 0.1f, head),
                (CamMode.Drone, () => head + new Vector3(0f, 1.5f, -3f), 0.5f, head),
            };
            for (int i = 0; i < table.Length; i++)
            {
                var (mode, at, tol, look) = table[i];
                // The first row is Handheld with no key press because CameraOn starts in Handheld,
                // as J3's notification shows. Every later row presses F7 once, so the table order
                // must match the cycle order.
                if (i > 0) Harness.Key("F7");
                Harness.Frames(2);
                Assert.Equal(mode, Core.S.Mode);
                Harness.Near(at(), CamT.position, tol, mode.ToString());
                // A dot product above 0.9 means the view points within about 25.8° of the look
                // point.
                Assert.True(Vector3.Dot(CamT.forward, (look - CamT.position).normalized) > 0.9f, $"{mode} looks along {CamT.forward}");
            }
            // The tenth press, after Drone, wraps back to the first mode.
            Harness.Key("F7");
            Assert.Equal("Mode: Handheld", Harness.LastNotification);

            // Orbit circles the head at 20°/s: a second moves it about 0.85 m along its 2.5 m circle.
            Harness.Set("Camerium/Mode", "Orbit");
            Harness.Frames(2);
            var p0 = CamT.position;
            Harness.Frames(60);
            var p1 = CamT.position;
            // 20° in one second on a 2.5 m circle gives a chord of 2 × 2.5 × sin 10° ≈ 0.87 m. The
            // bounds 0.6 to 1.1 m allow for timing and the collision stop.
            Assert.InRange(Vector3.Distance(p0, p1), 0.6f, 1.1f);
            // The height is dropped, so this checks the horizontal radius alone: 2.5 m, with room
            // for the 5 cm collision stop.
            Assert.InRange(new Vector3(p1.x - head.x, 0f, p1.z - head.z).magnitude, 2.3f, 2.6f);
        }

        [Fact]
        public void J5_F8StepsTheLookWithItsVolumeRenderSizeOverlayAndHud()
        {
            Harness.Reset();
            Harness.CameraOn();
            for (int i = 0; i < 4; i++) Harness.Key("F8");
            // Only notifications titled Effect are compared, in the order they were sent, one for
            // each press.
            Assert.Equal(new[] { "Android 2007", "Android 2009", "Bodycam", "CCTV" },
                Notifier.Sent.Where(n => n.Title == "Effect").Select(n => n.Message));

            // Four presses end on CCTV, so the values below belong to that look.
            var profile = Harness.Child(CamT.parent, "Camerium_Volume").GetComponent<Volume>().sharedProfile;
            profile.TryGet(out Bloom bloom);
            profile.TryGet(out ColorAdjustments color);
            Assert.Equal(1.2f, bloom.intensity.value, 3);
            Assert.Equal((-100f, 20f), (color.saturation.value, color.contrast.value));
            Assert.Equal((480, 360), (CameraRig.RT.width, CameraRig.RT.height));

            // The overlay's quads by draw order: 3100-3110 are the look's layers (3102 blocks,
            // 3104 noise, 3106 scanlines), 3160 the HUD's text, 40x64 px a character cell.
            var shown = Harness.Child(CamT, "Camerium_Overlay").GetComponentsInChildren<MeshRenderer>()
                .Select(r => r.sharedMaterial).ToList();
            // Distinct collapses layers drawn with more than one quad, and the cut at 3150 keeps
            // the HUD's 3160 text out.
            Assert.Equal(new[] { 3102, 3104, 3106 }, shown.Select(m => m.renderQueue).Where(q => q < 3150).Distinct().OrderBy(q => q));
            // The text texture is taken from _MainTex or, failing that, _BaseMap, so either
            // property name is accepted.
            var texts = shown.Where(m => m.renderQueue == 3160).Select(m => m.GetTexture("_MainTex") ?? m.GetTexture("_BaseMap")).ToList();
            // Six characters at 40 px each give 240 px of width, and one 64 px cell gives the
            // height.
            Assert.Equal((240, 64), (texts[0].width, texts[0].height));   // "CAM 01"
            // Two rows of 64 px cells give 128.
            Assert.Equal(128, texts[1].height);                         // date over time
        }

        [Fact]
        public void J6_F9SavesAPngAtTheRenderSizeAndFlashes()
        {
            Harness.Reset();
            Directory.CreateDirectory(Settings.PhotoFolder);
            // The folder is listed before the shot so the new photo can be found by difference,
            // even when older photos are present.
            var before = Directory.GetFiles(Settings.PhotoFolder);
            Harness.Key("F9");
            // With the camera off, F9 only notifies and writes nothing.
            Assert.Equal("Camera is off: Turn the camera on first.", Harness.LastNotification);

            Harness.CameraOn();
            Harness.Key("F9");
            // Assert.Single fails if the press wrote no new file or more than one.
            var png = File.ReadAllBytes(Assert.Single(Directory.GetFiles(Settings.PhotoFolder).Except(before)));
            // The IHDR chunk follows the 8-byte signature, its length and its type: width at 16,
            // height at 20.
            Assert.Equal((CameraRig.RT.width, CameraRig.RT.height),
                (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
            // The flash must still be running, but only briefly after the shot.
            Assert.InRange(CameraRig.FlashTimer, 0.01f, 0.18f);
        }

        [Fact]
        public void J7_RecordingSavesAnH264Mp4LiftedToThe480LineFloor()
        {
            Harness.Reset();
            Harness.CameraOn();
            // Names go by the second, so an earlier test's file may be overwritten: the new file
            // is the one written since the start.
            var started = DateTime.UtcNow;
            // The session stamps frames with wall time, so each frame takes its 1/60 s.
            void RealFrames(int n) { for (int i = 0; i < n; i++) { Harness.Frames(1); Thread.Sleep(16); } }

            CameraRig.ToggleRecording();
            // 120 frames is about 2 s of recording, with a 16 ms sleep after each frame.
            RealFrames(120);
            CameraRig.ToggleRecording();
            // This waits up to 900 more frames, at least about 14 s of sleeping, for the encoder.
            // A failure notice also ends the wait, so the assert below reports it instead of
            // timing out.
            for (int i = 0; i < 900 && !Notifier.Sent.Any(n => n.Title == "Video saved" || n.Title == "Recording failed"); i++)
                RealFrames(1);

            Assert.Contains(Notifier.Sent, n => n.Title == "Video saved");
            // The run also expects the no-sound notice, so it assumes an environment where audio
            // capture fails.
            Assert.Contains(Notifier.Sent, n => n.Title == "Recording (no sound)" && n.Message.StartsWith("Couldn't capture audio"));
            var mp4 = Assert.Single(Directory.GetFiles(Recorder.VideoFolder, "*.mp4"), f => File.GetLastWriteTimeUtc(f) >= started);
            // ffprobe must be on the PATH. It prints the first video stream's codec, width and
            // height, separated by commas.
            var probe = Process.Start(new ProcessStartInfo("ffprobe",
                $"-v error -select_streams v:0 -show_entries stream=codec_name,width,height -of csv=p=0 \"{mp4}\"")
                { RedirectStandardOutput = true });
            // The camcorder's 400x300 is lifted to 480 lines at its 4:3.
            Assert.Equal("h264,640,480", probe.StandardOutput.ReadToEnd().Trim());
        }

        [Fact]
        public void J8_F5CyclesPictureInPictureFullscreenAndOff()
        {
            Harness.Reset();
            Harness.CameraOn();
            // Fixing the corner makes the sample points below predictable.
            Harness.Set("Camerium/Output/PiP Corner", "BottomRight");
            Color32 cam = CameraRig.Cam.backgroundColor;
            Color32 black = Color.black;
            int w = Screen.width, h = Screen.height;

            // Picture-in-picture: a third of the height, 16 px in from the chosen corner.
            Harness.Key("F5");
            // The sample sits 100 px and 80 px inward from the corner point 16 px in from both
            // edges, inside the picture.
            Assert.True(Same(cam, GUI.ScreenPixel(w - 16 - 100, h - 16 - 80)), "no image in the bottom right");
            // The opposite corner and the centre must stay black.
            Assert.True(Same(black, GUI.ScreenPixel(100, 80)) && Same(black, GUI.ScreenPixel(w / 2, h / 2)), "image outside the corner");

            // Fullscreen: the 4:3 image fills the height, with black bars beside it on 16:9.
            Harness.Key("F5");
            // The centre column must show the image at the top, middle and bottom rows.
            Assert.True(new[] { 1, h / 2, h - 2 }.All(y => Same(cam, GUI.ScreenPixel(w / 2, y))), "image does not fill the screen");
            // On a 1920 by 1080 screen, the 4:3 image is 1440 px wide, leaving 240 px bars on each
            // side, so x = 20 falls in a bar.
            Assert.True(Same(black, GUI.ScreenPixel(20, h / 2)));

            Harness.Key("F5");
            // The third press turns the view off.
            Assert.True(Same(black, GUI.ScreenPixel(w / 2, h / 2)), "image drawn with the view off");
        }

        [Fact]
        public void J9_PageUpZoomsInHomeResetsAndTheMenuSetsTheZoom()
        {
            Harness.Reset();
            Harness.CameraOn();
            // 30 frames of x(1 + 1.5/60) compound to 2.1; the look keeps the 60° field of view.
            Hold("PageUp", 30);
            Assert.Equal(2.1f, Core.S.Zoom, 1);
            // The field of view is the look's 60° divided by the zoom, which is about 28.6° at a
            // zoom of 2.1.
            Assert.Equal(60f / Core.S.Zoom, CameraRig.Cam.fieldOfView, 2);
            Assert.True(CameraRig.ZoomHudTimer > 0f);

            Harness.Key("Home");
            // Home restores the exact values rather than zooming back out step by step.
            Assert.Equal((1f, 60f), (Core.S.Zoom, CameraRig.Cam.fieldOfView));
            Harness.Frames(90);
            // 90 frames at 60 a second is the 1.5 s named in the message.
            Assert.True(CameraRig.ZoomHudTimer <= 0f, "zoom bar still shown 1.5 s later");

            Harness.Set("Camerium/Lens/Zoom", "2.5");
            Harness.Frames(1);
            // 60° divided by 2.5 gives 24°.
            Assert.Equal((2.5f, 24f), (Core.S.Zoom, CameraRig.Cam.fieldOfView));
            // A zoom set from the menu shows the zoom bar too, not just one set by key.
            Assert.True(CameraRig.ZoomHudTimer > 0f);
        }

        [Fact]
        public void J10_EndAndTheMenuPlantTheTripodAtTheCameraHand()
        {
            Harness.Reset();
            Harness.CameraOn();
            var hand = Harness.Rig.LeftHand.transform;   // CamHand.Left is the camera hand
            Harness.Set("Camerium/Mode", "Tripod");
            Harness.Frames(2);
            Harness.Near(hand.position, CamT.position, 0.01f);
            // A forward z above 0.99 means the tripod view is level and faces +Z.
            Assert.True(CamT.forward.z > 0.99f, "tripod not level along the view");

            Harness.Rig.Walk(1f, 0f);
            Harness.Key("End");
            // End plants the camera at wherever the hand is at that moment, after the walk.
            Assert.Equal("Tripod placed: Camera locked at your hand position.", Harness.LastNotification);
            var planted = hand.position;
            Harness.Rig.Walk(0f, 3f);
            Harness.Frames(10);
            // After a further 3 m walk, the camera must still be within 1 cm of the planted point.
            Harness.Near(planted, CamT.position, 0.01f);

            Harness.Press("Camerium/Place Tripod Here");
            Harness.Frames(1);
            // The menu button re-plants the camera at the hand's current position, which has moved
            // since the End press.
            Harness.Near(hand.position, CamT.position, 0.01f);
        }
    }
}
