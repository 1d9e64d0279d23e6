/*
 * Builds the HUD canvas for several looks and settings and checks which texts and grid boxes it
 * draws. For each row, F10 toggles recording to match the row. Settings is then replaced with a
 * fresh object so earlier rows leave nothing behind, and the row's setup runs before the canvas is
 * built.
 */
using System;
using Xunit;

namespace Camerium.Tests
{
    public class HudRuleTests
    {
        [Fact]
        public void HudShowsEachLooksTextAndTheGridWithoutIt()
        {
            Harness.Reset();
            Core.S.RecordVideo = false;   // REC as an indicator only
            Harness.CameraOn();
            // Tripod mode under CCTV shows the custom text upper-cased in the camera line. With
            // HUD off and grid on, Camcorder draws 4 boxes and no text. A record time of 3725
            // seconds reads 62:05, since 62 × 60 + 5 = 3725.
            var cases = new (bool rec, CamEffect fx, Action<Settings> setup, string[] has, string[] hasNot, int boxes)[]
            {
                (false, CamEffect.CCTV, s => (s.Mode, s.CustomText) = (CamMode.Tripod, "lobby"), new[] { "CAM 05  LOBBY" }, new[] { "lobby" }, -1),
                (false, CamEffect.Camcorder, s => (s.ShowHud, s.ShowGrid) = (false, true), new string[0], new string[0], 4),
                (true, CamEffect.Android2007, s => CameraRig.RecordTime = 3725f, new[] { "62:05" }, new string[0], -1),
            };
            foreach (var c in cases)
            {
                if (CameraRig.Recording != c.rec) Harness.Key("F10");
                Core.S = new Settings { Enabled = true, RecordVideo = false };
                c.setup(Core.S);
                var canvas = Harness.Hud(EffectProfile.Get(c.fx));
                foreach (var t in c.has) Assert.Contains(t, canvas.Texts);
                foreach (var t in c.hasNot) Assert.DoesNotContain(t, canvas.Texts);
                // A box count of -1 skips this check. Otherwise the row must draw exactly that
                // many boxes and no text at all.
                if (c.boxes >= 0) Assert.Equal((c.boxes, 0), (canvas.Boxes, canvas.Texts.Count));
            }
            // F10 ends the recording that the last row started.
            Harness.Key("F10");
        }
    }
}
