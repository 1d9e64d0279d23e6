/*
 * Runs audio effects over a synthetic stereo buffer and checks their output, then drives the
 * loaded mod to start and stop recordings and reads back the size, frame rate and bitrate it logs.
 * The recorder test resets the shared harness, sets each case through the menu and settings, then
 * toggles F10 twice, waiting for the recorder to finish before the next case.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Camerium.Media;
using MelonLoader;
using Xunit;

namespace Camerium.Tests
{
    public class SoundRuleTests
    {
        // 480 samples of 48 kHz stereo that differ between the sides and from sample to sample.
        static float[] Process(AudioFx fx, int nanAt = -1)
        {
            // 480 interleaved stereo frames: left at even indices, right at odd.
            var buf = new float[960];
            for (int i = 0; i < 480; i++)
            {
                buf[2 * i] = 0.9f * MathF.Sin(i * 0.07f);
                buf[2 * i + 1] = 0.4f * MathF.Cos(i * 0.05f);
            }
            // The NaN goes into the left channel only, at frame nanAt.
            if (nanAt >= 0) buf[2 * nanAt] = float.NaN;
            // A new processor per call, so no filter state carries from one call to the next.
            new AudioFxProcessor(48000).Process(buf, 480, fx);
            return buf;
        }

        [Fact]
        public void AudioFxCouplesCrushesHoldsAndRecoversFromNaN()
        {
            var mono = Process(new AudioFx { Mono = true });
            for (int i = 0; i < 480; i++)
            {
                Assert.Equal(mono[2 * i], mono[2 * i + 1]);
                // Mono is the mean of both sides, compared to 5 decimal places.
                Assert.Equal((0.9f * MathF.Sin(i * 0.07f) + 0.4f * MathF.Cos(i * 0.05f)) * 0.5f, mono[2 * i], 5);
            }

            // 8 bits: 128 levels per unit.
            var crushed = Process(new AudioFx { Bits = 8 });
            // Every value times 128 must be whole to 3 places, so it lies on the 1/128 grid.
            Assert.All(crushed, v => Assert.Equal(Math.Round(v * 128.0), v * 128.0, 3));
            // Rules out crushing down to a few levels or to silence.
            Assert.True(crushed.Distinct().Count() > 100);

            // 8 kHz at 48 kHz: every value held 6 samples (the first run and the cut last one aside).
            var held = Process(new AudioFx { DownsampleHz = 8000 }).Where((_, i) => i % 2 == 0).ToArray();
            // Start indices of each run of equal values; index 0 always counts as a start.
            var runs = held.Select((v, i) => i).Where(i => i == 0 || held[i] != held[i - 1]).ToArray();
            // Gaps between run starts; Skip(1) drops the first run, and the last run has no
            // following start, so it is never measured.
            var lengths = runs.Zip(runs.Skip(1), (a, b) => b - a).Skip(1).ToArray();
            // 480 frames / 6 gives about 80 runs, so most of them are checked.
            Assert.True(lengths.Length > 70);
            Assert.All(lengths, n => Assert.Equal(6, n));

            // A NaN gives silence at that sample, never NaN later, and the sound comes back.
            var fx = new AudioFx { HighpassHz = 200, LowpassHz = 5000, Compress = 0.5f };
            var afterNaN = Process(fx, 100);
            // Index 200 is the left sample of frame 100, where the NaN was placed.
            Assert.Equal(0f, afterNaN[200]);
            Assert.All(afterNaN, v => Assert.True(float.IsFinite(v)));
            // Skip(600) looks at frames 300 onwards.
            Assert.True(afterNaN.Skip(600).Max(Math.Abs) > 0.05f, "the sound stays silent after one NaN sample");

            // Warble 3 swings the drift delay below zero around 1 s in; the read stays in the line.
            var warbled = new float[192000];
            for (int i = 0; i < warbled.Length; i++) warbled[i] = 0.5f * MathF.Sin(i * 0.01f);
            // 96000 stereo frames fill all 192000 floats: 2 seconds at 48 kHz.
            new AudioFxProcessor(48000).Process(warbled, 96000, new AudioFx { Warble = 3 });
            Assert.All(warbled, v => Assert.True(Math.Abs(v) <= 0.5f));
        }

        [Fact]
        public void RecorderMakesAnEvenSizeWithin480To1440AndClampsFpsAndBitrate()
        {
            Harness.Reset();
            // Audio and voice off, so only video is recorded.
            Core.S.RecordAudio = Core.S.RecordVoice = false;
            Harness.CameraOn();
            string line = null;
            // Keeps only the latest line that contains "Recording ".
            Action<string> log = l => { if (l.Contains("Recording ")) line = l; };
            var cases = new (CamEffect fx, Quality q, AspectChoice a, int fps, RecordQuality rq, string expect)[]
            {
                // 853x480: the odd width is made even.
                (CamEffect.Clean, Quality.Low_480p, AspectChoice.EffectDefault, 30, RecordQuality.Medium, "852x480@30 1963kbps"),
                // 400x300 is raised to 480 lines; 5 fps to 10; 0.25 Mbps to 1.
                (CamEffect.Camcorder, Quality.Medium_720p, AspectChoice.EffectDefault, 5, RecordQuality.Low, "640x480@10 1000kbps"),
                // 1080x1920 is lowered to 1440 lines; 100 fps to 60.
                (CamEffect.Clean, Quality.High_1080p, AspectChoice.Vertical_9x16, 100, RecordQuality.High, "810x1440@60 20995kbps"),
                // 66 Mbps is held to 40.
                (CamEffect.Clean, Quality.Ultra_1440p, AspectChoice.Wide_16x9, 60, RecordQuality.High, "2560x1440@60 40000kbps"),
            };
            // Files already there are remembered, so cleanup deletes only this test's recordings.
            var before = Directory.Exists(Recorder.VideoFolder) ? Directory.GetFiles(Recorder.VideoFolder) : new string[0];
            MelonLogger.Printed += log;
            try
            {
                foreach (var c in cases)
                {
                    Harness.Set("Camerium/Effect", c.fx.ToString());
                    (Core.S.Quality, Core.S.Aspect, Core.S.RecordFps, Core.S.RecordQuality) = (c.q, c.a, c.fps, c.rq);
                    // Two frames let the new settings take effect before recording starts.
                    Harness.Frames(2);
                    line = null;
                    Harness.Key("F10");
                    Assert.True(CameraRig.Recording);
                    // The trailing space makes the bitrate match in full rather than as a prefix.
                    Assert.Contains("Recording " + c.expect + " ", line);
                    Harness.Key("F10");
                    // Waits up to 600 frames, sleeping between them, for the background work to
                    // finish.
                    for (int i = 0; i < 600 && Recorder.Busy; i++) { Harness.Frames(1); Thread.Sleep(10); }
                    Assert.False(Recorder.Busy);
                }
            }
            finally
            {
                MelonLogger.Printed -= log;
                foreach (var f in Directory.GetFiles(Recorder.VideoFolder).Except(before)) File.Delete(f);
            }
        }
    }
}
