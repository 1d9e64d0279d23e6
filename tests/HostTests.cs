/*
 * Tests the device jobs through text commands sent to Harness.Run: summoning the device in front
 * of the player, carrying and releasing it by its grip, and poking keys that step the look.
 * Expected positions come from the player's eye height and facing. Near allows 2 mm of error.
 */
using UnityEngine;
using Xunit;

namespace Camerium.Tests
{
    /// <summary>The device jobs, driven by the start's commands on the stand-in player.</summary>
    public class HostTests
    {
        static void Near(Vector3 want, Vector3 got) => Harness.Near(want, got, 0.002f);

        [Fact]
        public void J11_F4SummonsTheDeviceInFrontOfThePlayerWhereverHeStands()
        {
            Harness.Reset();
            Harness.CameraOn();
            // Eyes at (0, 1.65, 0) looking along +Z: 0.45 m ahead, 0.12 m below.
            Near(new Vector3(0f, 1.53f, 0.45f), Device.Root.transform.position);

            Harness.Run("walk 2 1");
            Harness.Run("turn 90");
            // F4 summons the device again at the new spot and facing: 2 + 0.45 along X, with the
            // same 0.12 m drop, gives (2.45, 1.53, 1).
            Harness.Run("key F4");

            // The turn is about the head, so the eyes stay at (2, 1.65, 1) and look along +X.
            Near(new Vector3(2.45f, 1.53f, 1f), Device.Root.transform.position);
            Assert.True(Device.Root.transform.forward.x > 0.9f, "the lens looks away from the player");
        }

        [Fact]
        public void J12_TheDeviceIsCarriedByItsGripAndFloatsOrDropsWhenReleased()
        {
            Harness.Reset();
            Harness.CameraOn();
            Harness.Run("grab right");
            var start = Device.Root.transform.position;

            Harness.Run("walk 0.5 0");

            Assert.True(Device.Held);
            // While the grip holds the device, it moves exactly with the 0.5 m walk along X.
            Near(start + new Vector3(0.5f, 0f, 0f), Device.Root.transform.position);

            Harness.Run("release right");
            var body = Device.Root.GetComponent<Rigidbody>();
            Assert.False(Device.Held);
            // With Drop When Released off, a released device floats because its body has gravity
            // turned off.
            Assert.False(body.useGravity);

            Harness.Run("menu Camerium/Output/Drop When Released = true");
            // The menu change shows on the body only after the next frame.
            Harness.Run("frames 1");
            Assert.True(body.useGravity);
        }

        [Fact]
        public void J13_PokingAKeyStepsTheLookUnlessTheKeysAreLocked()
        {
            Harness.Reset();
            Harness.CameraOn();

            Harness.Run("poke FxNext");

            Assert.Equal(CamEffect.Android2007, Core.S.Effect);
            Assert.Equal("Effect: Android 2007", Harness.LastNotification);

            Harness.Run("menu Camerium/Output/Lock Camera Buttons = true");
            // With the keys locked, the same poke leaves the effect on Android2007.
            Harness.Run("poke FxNext");

            Assert.Equal(CamEffect.Android2007, Core.S.Effect);
        }
    }
}
