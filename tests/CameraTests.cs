/*
 * Checks that turning the camera on enables it, builds and shows the rig, device and overlay,
 * announces Handheld with the 90s Camcorder look, and renders at 400 by 300.
 */
using System.IO;
using Xunit;

namespace Camerium.Tests
{
    public class CameraTests
    {
        [Fact]
        public void J3_F6TurnsTheCameraOnAndBuildsTheRig()
        {
            Harness.Reset();
            Harness.CameraOn();

            Assert.True(Core.S.Enabled);
            Assert.True(CameraRig.Alive);
            Assert.Equal("Camerium: Camera ON · Handheld · 90s Camcorder", Harness.LastNotification);
            Assert.True(Device.Root != null && Device.Root.activeInHierarchy);
            Assert.True(Overlay.Ready);
            Assert.Equal(400, CameraRig.RT.width);
            Assert.Equal(300, CameraRig.RT.height);
        }
    }
}
