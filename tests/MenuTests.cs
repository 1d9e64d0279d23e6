/*
 * Drives the Camerium menu by slash-separated element paths through Harness.Set and Harness.Press,
 * and checks that each page changes the live rig. The rig here covers the camera, overlay quads,
 * HUD, recording, presets, folders and the avatar copy. Most tests reset, turn the camera on,
 * change a control and step one or more frames so the rig picks up the change. They then read the
 * camera, the overlay or the notifications. Control reads a menu element's current value, so a
 * test can check that the menu shows what the settings hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Camerium.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Builds the HUD for the current look, CameraRig.Fx, and returns only its texts.
        /// </summary>
        static List<string> HudTexts() => Harness.Hud(CameraRig.Fx).Texts;

        /// <summary>
        /// This is the camera's parent. The tests search its children for Camerium_Volume and
        /// Camerium_WristMonitor.
        /// </summary>
        static Transform RigRoot => CameraRig.Cam.transform.parent;

        // The overlay's quads in use, by their draw order: 3109 letterbox, 3110 flash, 3160 text.
        static int Shown(int queue)
        {
            // Only active quads whose material uses the given render queue are counted, so hidden
            // quads do not add to the total.
            var root = Harness.Child(CameraRig.Cam.transform, "Camerium_Overlay");
            return Enumerable.Range(0, root.childCount).Select(root.GetChild)
                .Count(q => q.gameObject.activeSelf && q.GetComponent<MeshRenderer>().sharedMaterial.renderQueue == queue);
        }

        /// <summary>
        /// Float, int and enum elements return their value. Any other kind throws with its element
        /// name, so a wrong path fails the test.
        /// </summary>
        static object Control(string path) => Harness.Menu(path) switch
        {
            FloatElement f => f.Value,
            IntElement i => i.Value,
            EnumElement e => e.Value,
            var other => throw new InvalidOperationException(other.ElementName)
        };

        [Fact]
        public void J14_CaptureHudAndOverlayFollowTheLookAndRecording()
        {
            Harness.Reset();
            Harness.CameraOn();
            // This button sets the fake year that the date text shows once recording starts.
            Harness.Press("Camerium/HUD/Fake Year: 1996");
            Harness.Set("Camerium/HUD/Custom Text", "hello");
            Harness.Frames(1);
            Assert.Contains("STBY", HudTexts());

            // With video saving off, F10 starts recording as an indicator only, so no file is
            // written.
            Harness.Set("Camerium/Recording/Save Video File (.mp4)", "false");
            Harness.Key("F10");
            // At 60 frames a second, 70 frames is just over one second, so the timer reads
            // 0:00:01.
            Harness.Frames(70);
            var texts = HudTexts();
            Assert.DoesNotContain("STBY", texts);
            Assert.Contains("REC", texts);
            Assert.Contains("0:00:01", texts);
            Assert.Contains("hello", texts);
            Assert.Contains(texts, t => t.EndsWith(" 1996"));
            // Each HUD text uses one active quad on the text queue, so the two counts must match.
            Assert.Equal(texts.Count, Shown(3160));

            Harness.Set("Camerium/Effect", "Bodycam");
            Harness.Frames(1);
            // Bodycam joins the date, its unit line and the custom text, upper-cased, into one
            // text separated by newlines.
            Assert.Contains(HudTexts(), t => t.Contains("1996-") && t.Contains("\nUNIT 7 - OFC. FORD\nHELLO"));

            Harness.Set("Camerium/Effect", "Cinematic");
            Harness.Frames(2);
            // Cinematic shows both letterbox bars. The flash quad stays hidden until F9 shows one.
            Assert.Equal(2, Shown(3109));
            Assert.Equal(0, Shown(3110));
            Harness.Key("F9");
            Assert.Equal(1, Shown(3110));
            // Stops the indicator recording so the next test starts idle.
            Harness.Key("F10");
        }

        [Fact]
        public void J15_LensMotionAndPlacementPagesMoveTheCameraLive()
        {
            Harness.Reset();
            Harness.CameraOn();
            // With Effect Picks FOV off, the Field of View control set next decides the camera's
            // FOV.
            Harness.Set("Camerium/Lens/Effect Picks FOV", "false");
            Harness.Set("Camerium/Lens/Field of View", "90");
            Harness.Set("Camerium/Lens/Near Clip", "0.2");
            Harness.Frames(1);
            Assert.Equal(90f, CameraRig.Cam.fieldOfView, 3);
            Assert.Equal(0.2f, CameraRig.Cam.nearClipPlane, 3);

            // With no smoothing, collision keeps the third-person camera 5 cm short of its spot.
            Harness.Set("Camerium/Mode", "ThirdPerson");
            Harness.Set("Camerium/Motion/Position Smoothing", "0");
            // Two frames let the new mode settle before the distance is measured.
            Harness.Frames(2);
            var head = Harness.Rig.Head.transform.position;
            float blocked = Vector3.Distance(head, CameraRig.Cam.transform.position);
            Harness.Set("Camerium/Motion/Camera Collision", "false");
            Harness.Frames(1);
            // The test compares a difference, not an absolute distance, so the mode's own distance
            // does not matter.
            Assert.Equal(0.05f, Vector3.Distance(head, CameraRig.Cam.transform.position) - blocked, 3);

            Harness.Set("Camerium/Mode", "Tripod");
            Harness.Frames(2);
            // The tripod stays where it was planted, so the offsets below are measured from this
            // spot.
            var planted = CameraRig.Cam.transform.position;
            Harness.Set("Camerium/Placement/Offset Up", "0.2");
            Harness.Frames(1);
            // Offset Up of 0.2 raises the camera 0.2 m straight up from the planted spot.
            Harness.Near(planted + Vector3.up * 0.2f, CameraRig.Cam.transform.position);

            Harness.Set("Camerium/Placement/Offset Forward", "0.3");
            Harness.Set("Camerium/Placement/Yaw", "45");
            // Reset Offsets clears the forward, yaw and up offsets together, which puts the camera
            // back on the planted spot. The loop then checks that all five sliders show 0.
            Harness.Press("Camerium/Placement/Reset Offsets");
            Harness.Frames(1);
            Harness.Near(planted, CameraRig.Cam.transform.position);
            foreach (var name in new[] { "Offset Forward", "Offset Up", "Offset Side", "Pitch", "Yaw" })
                Assert.Equal(0f, Control("Camerium/Placement/" + name));
        }

        [Fact]
        public void J15_EffectsHudOutputRecordingAndShortcutsPagesApplyLive()
        {
            Harness.Reset();
            Harness.CameraOn();
            Harness.Set("Camerium/Effects/Effect Strength", "0.5");
            // Effect Strength scales the look's bloom in the rig's volume profile, so 0.5 halves
            // BloomIntensity.
            Harness.Child(RigRoot, "Camerium_Volume").GetComponent<Volume>().sharedProfile.TryGet<Bloom>(out var bloom);
            Assert.Equal(CameraRig.Fx.BloomIntensity * 0.5f, bloom.intensity.value, 3);

            Harness.Press("Camerium/HUD/Fake Year: 1996");
            Assert.Equal(1996, Core.S.FakeYear);
            // The button updates both the setting and the Fake Year slider.
            Assert.Equal(1996, Control("Camerium/HUD/Fake Year (0=real)"));

            // The 4:3 picture fills the middle of the 1280x720 window once the view is fullscreen.
            Assert.Equal(new Color32(0, 0, 0, 255), GUI.ScreenPixel(640, 360));
            Harness.Set("Camerium/Output/Desktop View", "Fullscreen");
            Harness.Frames(1);
            // Once fullscreen, the centre pixel shows the scene. Here that is the camera's
            // background colour, matched within 2 per channel.
            var sky = (Color32)CameraRig.Cam.backgroundColor;
            var px = GUI.ScreenPixel(640, 360);
            Assert.True(Math.Abs(px.r - sky.r) <= 2 && Math.Abs(px.g - sky.g) <= 2 && Math.Abs(px.b - sky.b) <= 2, px.ToString());

            Harness.Set("Camerium/Recording/Save Video File (.mp4)", "false");
            Harness.Key("F10");
            Assert.True(CameraRig.Recording);
            // Indicator-only recording leaves the recorder idle.
            Assert.False(Recorder.Busy);
            Assert.Equal("REC: Indicator only (video saving is off)", Harness.LastNotification);
            Harness.Key("F10");
            Assert.Equal("STOP: Recording stopped.", Harness.LastNotification);

            Harness.Set("Camerium/Shortcuts/Keyboard Shortcuts", "false");
            // With keyboard shortcuts off, F6 does nothing and the camera stays on.
            Harness.Key("F6");
            Assert.True(Core.S.Enabled);
        }

        [Fact]
        public void J16_PresetsSaveLoadAndQuickSetups()
        {
            Harness.Reset();
            // The empty-slot check below needs slot 3 to have no file, so any leftover
            // preset3.json is deleted.
            if (Settings.Exists("preset3")) File.Delete(Path.Combine(Settings.Folder, "preset3.json"));
            Harness.CameraOn();
            Harness.Set("Camerium/Mode", "Orbit");
            Harness.Set("Camerium/Effect", "VHS");
            Harness.Set("Camerium/Lens/Field of View", "80");
            Harness.Press("Camerium/Presets/Save Preset 1");
            Assert.Equal("Preset 1 saved: Orbit · " + EffectProfile.Get(CamEffect.VHS).Name, Harness.LastNotification);

            Harness.Set("Camerium/Mode", "Drone");
            Harness.Set("Camerium/Effect", "Clean");
            Harness.Set("Camerium/Lens/Field of View", "30");
            // F6 turns the camera off first. Loading preset 1 restores mode, effect and FOV but
            // leaves the camera off.
            Harness.Key("F6");
            Harness.Press("Camerium/Presets/Load Preset 1");
            Assert.Equal((CamMode.Orbit, CamEffect.VHS, 80f, false), (Core.S.Mode, Core.S.Effect, Core.S.Fov, Core.S.Enabled));
            // Loading also refreshes the menu controls to the loaded values.
            Assert.Equal(CamMode.Orbit, Control("Camerium/Mode"));
            Assert.Equal(80f, Control("Camerium/Lens/Field of View"));

            Harness.Press("Camerium/Presets/Load Preset 3");
            Assert.Equal("Preset 3: Empty slot.", Harness.LastNotification);
            // Loading an empty slot only sends a notification and leaves the settings alone.
            Assert.Equal(CamMode.Orbit, Core.S.Mode);

            Harness.Press("Camerium/Presets/Quick: Security Footage");
            Harness.Frames(2);
            // A quick setup also switches the camera on and brings the rig up enabled, after two
            // frames.
            Assert.Equal((CamMode.SecurityCam, CamEffect.CCTV, true), (Core.S.Mode, Core.S.Effect, Core.S.Enabled));
            Assert.Contains(Notifier.Sent, n => n.Message == "Camera ON · SecurityCam · CCTV");
            Assert.True(CameraRig.Alive && CameraRig.Cam.enabled);
        }

        [Fact]
        public void J17_ResetAllSettingsAsksFirst()
        {
            Harness.Reset();
            Harness.CameraOn();
            Harness.Set("Camerium/Mode", "Drone");
            Harness.Set("Camerium/Lens/Field of View", "90");

            Harness.Press("Camerium/Reset All Settings");
            // Reset opens a confirmation first. Answering no keeps every setting.
            Assert.Equal("Reset Camerium?", BoneLib.BoneMenu.Menu.Open.Title);
            BoneLib.BoneMenu.Menu.Answer(false);
            Assert.Equal((CamMode.Drone, 90f), (Core.S.Mode, Core.S.Fov));

            Harness.Press("Camerium/Reset All Settings");
            BoneLib.BoneMenu.Menu.Answer(true);
            // Answering yes restores the defaults, Handheld at 60, keeps the camera enabled and
            // refreshes the controls to match.
            Assert.Equal((CamMode.Handheld, 60f, true), (Core.S.Mode, Core.S.Fov, Core.S.Enabled));
            Assert.Equal(CamMode.Handheld, Control("Camerium/Mode"));
            Assert.Equal(60f, Control("Camerium/Lens/Field of View"));
        }

        [Fact]
        public void J18_OpenFolderButtonsCreateThePhotosAndVideosFolders()
        {
            Harness.Reset();
            var home = MelonEnvironment.UserDataDirectory;
            // A new GUID-named user data folder starts empty, so the checks below prove the
            // buttons create the folders.
            var fresh = Path.Combine(home, "fresh-" + Guid.NewGuid().ToString("N"));
            MelonEnvironment.UserDataDirectory = fresh;
            try
            {
                Harness.Press("Camerium/Output/Open Photos Folder");
                Harness.Press("Camerium/Recording/Open Videos Folder");
                Assert.True(Directory.Exists(Path.Combine(fresh, "Camerium", "Photos")));
                Assert.True(Directory.Exists(Path.Combine(fresh, "Camerium", "Videos")));
                // No file browser here is fine, as long as the failure is told and not thrown.
                Assert.All(Notifier.Sent, n => Assert.Equal("Could not open folder", n.Title));
            }
            finally
            {
                // The earlier user data path is restored even if an assertion fails.
                MelonEnvironment.UserDataDirectory = home;
            }
        }

        [Fact]
        public void J19_CameraInfoTellsShadersDeviceOverlayAndArt()
        {
            Harness.Reset();
            Harness.CameraOn();
            Harness.Press("Camerium/Output/Camera Info (debug)");
            var n = Notifier.Sent.Last();
            Assert.Equal("Camerium info", n.Title);
            // The info message joins its parts with " | ": shader info first, then the device's
            // visibility, distance and held state, then the overlay and art state last.
            Assert.StartsWith(Gfx.ShaderInfo + " | ", n.Message);
            // Summoned 0.45 m ahead and 0.12 m below the eye: 0.47 m away.
            Assert.Contains("device visible, 0.47m away, held False", n.Message);
            Assert.EndsWith(" | overlay True | art " + Art.Ready, n.Message);
        }

        [Fact]
        public void J20_WristMonitorFloatsAboveTheOtherHand()
        {
            Harness.Reset();
            Harness.CameraOn();
            var wrist = Harness.Child(RigRoot, "Camerium_WristMonitor").gameObject;
            // The wrist monitor exists as part of the rig but starts inactive.
            Assert.False(wrist.activeSelf);

            Harness.Set("Camerium/Output/Wrist Monitor", "true");
            Harness.Set("Camerium/Output/Wrist Monitor Size", "0.2");
            Harness.Frames(1);
            Assert.True(wrist.activeInHierarchy);
            // The camera hand is the left one by default, so the monitor sits 9 cm over the right.
            Harness.Near(Harness.Rig.RightHand.transform.position + Vector3.up * 0.09f, wrist.transform.position);
            float aspect = (float)CameraRig.RT.width / CameraRig.RT.height;
            // The height is the Size setting and the width is that times the render texture's
            // aspect. At 16:9, for example, 0.2 gives a width of about 0.356.
            Harness.Near(new Vector3(0.2f * aspect, 0.2f, 1f), wrist.transform.localScale);

            Harness.Set("Camerium/Output/Wrist Monitor", "false");
            Harness.Frames(1);
            Assert.False(wrist.activeSelf);
        }

        [Fact]
        public void J21_OwnHeadCopyStaysFullSizeOnTheCameraLayer()
        {
            Harness.Reset();
            Harness.CameraOn();
            // There must be exactly one skinned copy of the avatar, recognised by its
            // Camerium_AvatarCopy_ name prefix.
            var copy = Assert.Single(Harness.Rig.Avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                r => r.name.StartsWith("Camerium_AvatarCopy_"));
            int bit = 1 << copy.gameObject.layer;
            // The copy's layer is drawn by the rig camera but culled by the player's head camera.
            Assert.True((CameraRig.Cam.cullingMask & bit) != 0 && (Harness.Rig.Head.cullingMask & bit) == 0);
            Assert.True(copy.enabled);
            var head = copy.bones[0];
            Assert.True(head != Harness.Rig.HeadBone);
            Assert.Equal("Camerium_Bone_Head", head.name);
            // The game's head bone is shrunk to 0.01. The copy's own head bone keeps full scale
            // and sits at the same position.
            Assert.Equal(0.01f, Harness.Rig.HeadBone.localScale.x, 4);
            Harness.Near(Vector3.one, head.localScale);
            Harness.Near(Harness.Rig.HeadBone.position, head.position);

            Harness.Set("Camerium/Output/Show Your Head On Camera", "false");
            Harness.Frames(1);
            Assert.False(copy.enabled);
            Harness.Set("Camerium/Output/Show Your Head On Camera", "true");
            Harness.Frames(1);
            Assert.True(copy.enabled);
            Harness.Set("Camerium/Mode", "Headcam");
            Harness.Frames(1);
            // In Headcam mode the copy stays disabled even with the option on.
            Assert.False(copy.enabled);
        }

        [Fact]
        public void J22_LevelChangeStopsRecordingAndResetsTripodAndDevice()
        {
            Harness.Reset();
            Harness.CameraOn();
            Harness.Set("Camerium/Mode", "Tripod");
            Harness.Key("F10");
            // Here F10 starts the recorder itself, unlike the indicator-only runs in other tests.
            Assert.True(Recorder.Active);
            Harness.Frames(30);
            // A 3 m walk means the reset positions below are measured from a new place.
            Harness.Rig.Walk(0f, 3f);
            Harness.Frames(1);

            // A level unload stops recording at once, before any further frame runs.
            BoneLib.Hooking.RaiseLevelUnloaded();
            Assert.False(CameraRig.Recording);
            Assert.False(Recorder.Active);
            Harness.Frames(1);
            var eye = Harness.Rig.Head.transform.position;
            // After one frame, the device is summoned again in front of the eye and the tripod
            // camera sits at the left hand.
            Harness.Near(eye + Vector3.forward * 0.45f - Vector3.up * 0.12f, Device.Root.transform.position);
            Harness.Near(Harness.Rig.LeftHand.transform.position, CameraRig.Cam.transform.position);

            // Waits up to 800 frames, sleeping 10 ms between them, for the recorder to stop being
            // busy before the final notification is checked.
            for (int i = 0; i < 800 && Recorder.Busy; i++)
            {
                Harness.Frames(1);
                Thread.Sleep(10);
            }
            Assert.StartsWith("Video saved: ", Harness.LastNotification);
        }
    }
}
