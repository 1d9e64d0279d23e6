/*
 * Drives the camera device frame by frame through Harness and checks three rules: when a hand grip
 * grabs and lets go, how a finger poke on a key fires, and how keys and shortcuts step settings in
 * both directions. Each test resets the harness, turns the camera on and then walks a table of
 * steps. Each assertion pairs the step's inputs with the observed value in one tuple, so a failure
 * shows which row broke.
 */
using System;
using UnityEngine;
using Xunit;

namespace Camerium.Tests
{
    public class DeviceRuleTests
    {
        [Fact]
        public void GripGrabsAbove60HoldsDownTo30OnlyOnARisingEdgeAndOnlyTheHolderReleases()
        {
            Harness.Reset();
            Harness.CameraOn();
            // Each row is one frame. A grip of 0.65 grabs because it passes 0.6, 0.35 keeps
            // holding because it stays above 0.3, and 0.25 lets go. A 0.9 squeeze made away from
            // the grip and then carried onto it does not grab, because the force never rose while
            // at the grip. It grabs only after the force drops to 0 and rises again.
            var steps = new (bool right, float grip, bool atGrip, bool held)[]
            {
                (true, 0.55f, true, false),
                (true, 0.65f, true, true),
                (true, 0.35f, true, true),
                (true, 0.25f, true, false),
                (true, 0.9f, false, false),
                (true, 0.9f, true, false),    // squeezed before it reached the grip
                (true, 0f, true, false),
                (true, 0.9f, true, true),
                (false, 0.9f, true, true),    // the other hand squeezes the other grip
                (false, 0f, true, true),      // and opens: it does not hold the device
                (true, 0f, true, false),
            };
            foreach (var (right, grip, atGrip, held) in steps)
            {
                // The grip point is 0.205 m to the right or left of the device root along its
                // local X and 4 mm forward, so it turns with the device. An off-grip step puts the
                // hand 0.5 m below that point.
                var point = Device.Root.transform.TransformPoint(new Vector3(right ? 0.205f : -0.205f, 0f, 0.004f));
                Harness.Rig.HandOf(right).transform.position = atGrip ? point : point + Vector3.down * 0.5f;
                Harness.Rig.ControllerOf(right).GripForce = grip;
                // The test steps exactly one frame per row, so each row's hand position and force
                // get one update of the grab logic.
                Harness.Frames(1);
                Assert.Equal((right, grip, atGrip, held), (right, grip, atGrip, Device.Held));
            }
        }

        [Fact]
        public void PokeWantsADwellARetreatAndTheCooldown()
        {
            Harness.Reset();
            Harness.CameraOn();
            // The Light key; depth in metres from the key tops, negative in front of them.
            void Finger(float depth, int frames)
            {
                var dev = Device.Root.transform;
                var hand = Harness.Rig.RightHand.transform;
                // Matching the hand's rotation to the device's makes the hand's forward the key's
                // depth axis, so the 10.5 cm tip offset below runs straight into the key.
                hand.rotation = dev.rotation;
                // The mod reaches 12 mm past the tip bone, which sits 10.5 cm ahead of the hand.
                var tip = dev.TransformPoint(new Vector3(-0.0925f, -0.0735f, -0.0215f + depth - 0.012f));
                hand.position = tip - dev.rotation * new Vector3(0f, 0f, 0.105f);
                Harness.Frames(frames);
            }
            // The first touch row reaches 33 ms and one more frame reaches 50 ms, so the dwell
            // falls between them and the light toggles on. A 2 cm retreat does not re-arm the key,
            // but a 5 cm retreat does. Once re-armed, a touch made too soon after the previous
            // press waits out the cooldown before it toggles.
            var steps = new (float depth, int frames, bool light)[]
            {
                (-0.05f, 2, false),   // armed in front of the key
                (0f, 3, false),       // 33 ms: not yet
                (0f, 1, true),        // 50 ms: pressed
                (0f, 60, true),       // one press per touch
                (-0.02f, 5, true),    // a shallow retreat does not re-arm
                (0f, 30, true),
                (-0.05f, 2, true),
                (0f, 4, false),       // pressed again
                (-0.05f, 2, false),
                (0f, 10, false),      // 0.2 s after the last press: cooling down
                (0f, 10, true),
            };
            foreach (var (depth, frames, light) in steps)
            {
                Finger(depth, frames);
                Assert.Equal((depth, frames, light), (depth, frames, Core.S.CameraLight));
            }
        }

        [Fact]
        public void DeviceKeysAndShortcutsStepBothWaysWithWrap()
        {
            Harness.Reset();
            Harness.CameraOn();
            var s = Core.S;
            // Each case sets a start value, sends one poke or key, and reads the result. Mode and
            // effect wrap at both ends. Smoothing steps always set both values: 0.34 goes to 0.4
            // and takes PositionSmoothing from 0.1 to 0.4, 0.04 minus a step gives 0, and 0.95
            // caps at 0.9. FOV steps from 22 to 20 and from 138 to 140 and turn off UseEffectFov.
            // Quality wraps from Ultra to Low.
            var cases = new (Action setup, string input, Func<object> read, object expected)[]
            {
                (() => s.Mode = CamMode.Handheld, "poke ModePrev", () => s.Mode, CamMode.Drone),
                (() => s.Mode = CamMode.Drone, "poke ModeNext", () => s.Mode, CamMode.Handheld),
                (() => s.Mode = CamMode.Drone, "F7", () => s.Mode, CamMode.Handheld),
                (() => s.Effect = CamEffect.Clean, "poke FxPrev", () => s.Effect, CamEffect.Noir),
                (() => s.Effect = CamEffect.Noir, "poke FxNext", () => s.Effect, CamEffect.Clean),
                (() => s.Effect = CamEffect.Noir, "F8", () => s.Effect, CamEffect.Clean),
                (() => (s.RotationSmoothing, s.PositionSmoothing) = (0.34f, 0.1f), "poke SmoothPlus", () => (s.RotationSmoothing, s.PositionSmoothing), (0.4f, 0.4f)),
                (() => s.RotationSmoothing = 0.04f, "poke SmoothMinus", () => (s.RotationSmoothing, s.PositionSmoothing), (0f, 0f)),
                (() => s.RotationSmoothing = 0.95f, "poke SmoothPlus", () => (s.RotationSmoothing, s.PositionSmoothing), (0.9f, 0.9f)),
                (() => (s.Fov, s.UseEffectFov) = (22f, true), "poke FovMinus", () => (s.Fov, s.UseEffectFov), (20f, false)),
                (() => (s.Fov, s.UseEffectFov) = (138f, true), "poke FovPlus", () => (s.Fov, s.UseEffectFov), (140f, false)),
                (() => s.Quality = Quality.Ultra_1440p, "poke Quality", () => s.Quality, Quality.Low_480p),
            };
            foreach (var c in cases)
            {
                c.setup();
                // Inputs that start with "poke" go to Harness.Run as a command. Anything else is
                // sent as a keyboard key such as F7 or F8.
                if (c.input.StartsWith("poke")) Harness.Run(c.input); else Harness.Key(c.input);
                Assert.Equal((c.input, c.expected), (c.input, c.read()));
            }
        }
    }
}
