using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Camerium.Tests
{
    public class HudRuleTests
    {
        // Overlay renders text into textures with placeholder glyphs, so the test keeps the text.
        class Canvas : IHudCanvas
        {
            public readonly List<string> Texts = new List<string>();
            public int Boxes;
            public float Aspect => 4f / 3f;
            public bool Osd { set { } }
            public void Box(float x, float y, float w, float h, Color c) => Boxes++;
            public void Dot(float x, float y, float size, Color c) { }
            public void Text(float x, float y, string s, float size, Color c, TextAnchor anchor = TextAnchor.UpperLeft) => Texts.Add(s);
        }

        [Fact]
        public void HudShowsEachLooksTextAndTheGridWithoutIt()
        {
            Harness.Reset();
            Core.S.RecordVideo = false;   // REC as an indicator only
            Harness.CameraOn();
            // On 29 February the fake year's date is the 28th when that year has no 29th.
            var today = DateTime.Now;
            var day = new DateTime(1997, today.Month, today.Month == 2 && today.Day == 29 ? 28 : today.Day);
            var cases = new (bool rec, CamEffect fx, Action<Settings> setup, string[] has, string[] hasNot, int boxes)[]
            {
                (false, CamEffect.Camcorder, s => { }, new[] { "STBY" }, new[] { "REC" }, -1),
                (false, CamEffect.Camcorder, s => s.FakeYear = 1997, new[] { day.ToString("MMM. d yyyy").ToUpperInvariant() }, new string[0], -1),
                (false, CamEffect.CCTV, s => (s.Mode, s.CustomText) = (CamMode.Tripod, "lobby"), new[] { "CAM 05  LOBBY" }, new[] { "lobby" }, -1),
                (false, CamEffect.Camcorder, s => (s.ShowHud, s.ShowGrid) = (false, true), new string[0], new string[0], 4),
                (true, CamEffect.Camcorder, s => { }, new[] { "REC" }, new[] { "STBY" }, -1),
                (true, CamEffect.Android2007, s => CameraRig.RecordTime = 3725f, new[] { "62:05" }, new string[0], -1),
            };
            foreach (var c in cases)
            {
                if (CameraRig.Recording != c.rec) Harness.Key("F10");
                Core.S = new Settings { Enabled = true, RecordVideo = false };
                c.setup(Core.S);
                var canvas = new Canvas();
                HudLayout.Draw(canvas, EffectProfile.Get(c.fx));
                foreach (var t in c.has) Assert.Contains(t, canvas.Texts);
                foreach (var t in c.hasNot) Assert.DoesNotContain(t, canvas.Texts);
                if (c.boxes >= 0) Assert.Equal((c.boxes, 0), (canvas.Boxes, canvas.Texts.Count));
            }
            Harness.Key("F10");
        }
    }
}
