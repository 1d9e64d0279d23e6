using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Camerium.Media
{
    // One recording. Frames go to an ffmpeg process on a thread of their own; game sound and voice
    // are captured through WASAPI into raw float files beside the video; after Stop the encoder
    // thread muxes them into the .mp4 at Path. Nothing here touches the engine.
    public sealed class RecordSession
    {
        // Eight queued frames are about a quarter second at 30 fps; at 1280x720 they hold
        // 8 x 3.7 MB = 29 MB. Past that a stalled encoder costs frames, not memory.
        private const int QueueFrames = 8;

        public string Path { get; }
        public int Width { get; }
        public int Height { get; }
        public string Error => _error;
        public string AudioError { get; private set; }
        public string VoiceError { get; private set; }
        public bool HasVoice => _voice != null;
        /// <summary>
        /// True once the encoder thread is done and the temporary files are gone; with Error null
        /// the .mp4 at Path is then complete.
        /// </summary>
        public bool Finished => _finished;
        /// <summary>
        /// Frames in the video, repeats included, so it matches what a player counts.
        /// </summary>
        public int FramesWritten => _written;
        public int FramesDropped => _dropped;
        /// <summary>
        /// Session time in TimeSpan ticks (100 ns) since Start.
        /// </summary>
        public long Now => _clock.Elapsed.Ticks;

        private readonly int _fps, _bitrate;
        private readonly bool _recordAudio, _recordVoice;
        private readonly float _gameVolume, _voiceVolume;
        private readonly Stopwatch _clock = new();
        private readonly BlockingCollection<(byte[] frame, long at)> _queue = new(QueueFrames);
        private readonly ConcurrentBag<byte[]> _pool = new();
        private Process _ff;
        private Track _game, _voice;
        private volatile string _error, _ffLast;
        private volatile bool _finished;
        private int _written, _dropped;
        private volatile AudioFx _fx;
        private volatile float _voiceGain = 1f, _voiceCutoff = 20000f;

        private string Part => Path + ".part";

        public RecordSession(string path, int width, int height, int fps, int bitrate, bool recordAudio,
            bool recordVoice, float gameVolume, float voiceVolume)
        {
            Path = path;
            Width = width;
            Height = height;
            _fps = fps;
            _bitrate = bitrate;
            _recordAudio = recordAudio;
            _recordVoice = recordVoice;
            _gameVolume = gameVolume;
            _voiceVolume = voiceVolume;
        }

        public bool Start()
        {
            try
            {
                // Readback rows come bottom-up, so vflip puts the picture right side up.
                _ff = Ffmpeg(true, "-f", "rawvideo", "-pix_fmt", "rgba", "-s", $"{Width}x{Height}",
                    "-framerate", Num(_fps), "-i", "pipe:0", "-vf", "vflip", "-c:v", "libx264",
                    "-preset", "veryfast", "-b:v", Num(_bitrate), "-pix_fmt", "yuv420p", "-f", "mp4", Part);
            }
            catch (Exception e)
            {
                _error = "Couldn't start ffmpeg: " + e.Message;
                return false;
            }
            _clock.Start();
            string err = null;
            if (_recordAudio)
                _game = Open(true, Path + ".game.raw", out err);
            AudioError = err;
            err = null;
            if (_recordVoice)
                _voice = Open(false, Path + ".voice.raw", out err);
            VoiceError = err;
            new Thread(Encode) { IsBackground = true, Name = "Camerium encoder" }.Start();
            return true;
        }

        public byte[] Rent() => _pool.TryTake(out var b) ? b : new byte[Width * Height * 4];

        public void PushFrame(byte[] frame) => PushFrame(frame, Now);

        public void PushFrame(byte[] frame, long capturedAt)
        {
            if (_queue.IsAddingCompleted || !_queue.TryAdd((frame, capturedAt)))
            {
                Interlocked.Increment(ref _dropped);
                _pool.Add(frame);
            }
        }

        public void SetAudioFx(AudioFx fx) => _fx = fx;

        public void SetVoiceSpatial(float gain, float cutoffHz)
        {
            _voiceGain = gain;
            _voiceCutoff = cutoffHz;
        }

        public void Stop()
        {
            if (!_queue.IsAddingCompleted)
                _queue.CompleteAdding();
        }

        private void Encode()
        {
            byte[] last = null;
            long next = 0; // the first slot not yet written
            try
            {
                var pipe = _ff.StandardInput.BaseStream;
                foreach (var (frame, at) in _queue.GetConsumingEnumerable())
                {
                    // Example: at 30 fps, with slots 0 and 1 written, a frame stamped 0.140 s goes to
                    // slot round(4.2) = 4 and slots 2 and 3 repeat the last frame; one stamped
                    // 0.040 s after that (slot 1) is too early and dropped.
                    var slot = (long)Math.Round(at * (double)_fps / TimeSpan.TicksPerSecond);
                    if (slot < next)
                    {
                        Interlocked.Increment(ref _dropped);
                        _pool.Add(frame);
                        continue;
                    }
                    // The first frame also fills the slots before it, so the video starts with the sound.
                    for (var fill = last ?? frame; next <= slot; next++, _written++)
                        pipe.Write(next == slot ? frame : fill);
                    if (last != null)
                        _pool.Add(last);
                    last = frame;
                }
                pipe.Close();
                _ff.WaitForExit();
                if (_ff.ExitCode != 0)
                    throw new Exception("ffmpeg failed: " + _ffLast);
                Close(_game);
                Close(_voice);
                Mux(next / (double)_fps);
            }
            catch (Exception e)
            {
                // A write fails with a bare "Broken pipe" when ffmpeg has quit; its own words say why.
                _error ??= e is IOException && _ffLast != null ? "ffmpeg failed: " + _ffLast : e.Message;
                try { _ff.Kill(); } catch { }
            }
            finally
            {
                Close(_game);
                Close(_voice);
                foreach (var f in new[] { Part, Path + ".game.raw", Path + ".voice.raw" })
                    try { File.Delete(f); } catch { }
                _finished = true;
            }
        }

        private void Mux(double seconds)
        {
            var tracks = new[] { _game, _voice }.Where(t => t != null && t.Frames > 0).ToList();
            if (tracks.Count == 0)
            {
                File.Move(Part, Path, true);
                return;
            }
            var args = new List<string> { "-nostdin", "-i", Part };
            foreach (var t in tracks)
                args.AddRange(new[] { "-f", "f32le", "-ar", Num(t.Rate), "-ac", "2", "-i", t.FileName });
            // normalize=0 adds the tracks as they are; amix's default would halve each of two.
            // -t cuts the sound that went on while the last queued frames were encoded.
            var inputs = string.Concat(tracks.Select((_, i) => $"[{i + 1}:a]"));
            args.AddRange(new[] { "-filter_complex", $"{inputs}amix=inputs={tracks.Count}:normalize=0[a]",
                "-map", "0:v", "-map", "[a]", "-c:v", "copy", "-c:a", "aac", "-b:a", "160k",
                "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture), "-movflags", "+faststart", Path });
            var p = Ffmpeg(false, args.ToArray());
            p.WaitForExit();
            if (p.ExitCode != 0)
                throw new Exception("ffmpeg couldn't add the sound: " + _ffLast);
        }

        private Process Ffmpeg(bool stdin, params string[] args)
        {
            var psi = new ProcessStartInfo("ffmpeg")
            {
                UseShellExecute = false,
                RedirectStandardInput = stdin,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args))
                psi.ArgumentList.Add(a);
            var p = Process.Start(psi);
            // The last line ffmpeg complained with is what Error reports.
            p.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    _ffLast = e.Data;
            };
            p.BeginErrorReadLine();
            return p;
        }

        private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);

        // --- sound ----------------------------------------------------------

        // One WASAPI capture, written as interleaved stereo 32-bit float at the device's rate and
        // already processed, so the mux only has to mix and encode.
        private sealed class Track
        {
            public IWaveIn Capture;
            public FileStream Out;
            public string FileName;
            public int Rate;
            public long Frames;
            public float[] Buf = new float[0];
            public float LpL, LpR;
            public AudioFxProcessor Fx;
        }

        private Track Open(bool loopback, string file, out string error)
        {
            error = null;
            var t = new Track { FileName = file };
            try
            {
                // Off Windows the first COM call throws at once (PlatformNotSupportedException).
                t.Capture = loopback ? new WasapiLoopbackCapture() : new WasapiCapture();
                t.Rate = t.Capture.WaveFormat.SampleRate;
                t.Fx = new AudioFxProcessor(t.Rate);
                t.Out = new FileStream(file, FileMode.Create);
                t.Capture.DataAvailable += (_, e) => OnData(t, e, loopback);
                t.Capture.StartRecording();
                return t;
            }
            catch (Exception e)
            {
                error = e is PlatformNotSupportedException
                    ? "WASAPI is not available on this system (" + e.Message + ")"
                    : e.Message;
                Close(t);
                return null;
            }
        }

        // Runs on NAudio's capture thread.
        private void OnData(Track t, WaveInEventArgs e, bool game)
        {
            var wf = t.Capture.WaveFormat;
            int size = wf.BitsPerSample / 8, right = wf.Channels > 1 ? size : 0;
            int n = e.BytesRecorded / wf.BlockAlign;
            lock (t)
            {
                if (t.Out == null)
                    return;
                // Loopback sends nothing while nothing plays, so a silence is written back in to
                // keep the sound in step with the video. Example: 48 kHz and 0.5 s without
                // packets gives 24000 frames of zeros; gaps under 0.1 s are jitter.
                var due = (long)(_clock.Elapsed.TotalSeconds * t.Rate) - n;
                if (due - t.Frames > t.Rate / 10)
                {
                    t.Out.Write(new byte[(due - t.Frames) * 8]);
                    t.Frames = due;
                }
                if (t.Buf.Length < n * 2)
                    t.Buf = new float[n * 2];
                var buf = t.Buf;
                for (int i = 0; i < n; i++)
                {
                    int o = i * wf.BlockAlign;
                    buf[i * 2] = Sample(e.Buffer, o, size);
                    buf[i * 2 + 1] = Sample(e.Buffer, o + right, size);
                }
                if (game)
                {
                    t.Fx.Process(buf, n, _fx);
                    for (int i = 0; i < n * 2; i++)
                        buf[i] *= _gameVolume;
                }
                else
                {
                    // One-pole low-pass; 20 kHz, what Recorder sends for an unfiltered voice, passes
                    // it through. Example: 4348 Hz at 48 kHz gives a = 1 - e^-0.569 = 0.434.
                    float fc = _voiceCutoff, g = _voiceGain * _voiceVolume;
                    float a = fc >= 20000f ? 1f : 1f - (float)Math.Exp(-2.0 * Math.PI * fc / t.Rate);
                    for (int i = 0; i < n; i++)
                    {
                        t.LpL += a * (buf[i * 2] - t.LpL);
                        t.LpR += a * (buf[i * 2 + 1] - t.LpR);
                        buf[i * 2] = t.LpL * g;
                        buf[i * 2 + 1] = t.LpR * g;
                    }
                }
                t.Out.Write(MemoryMarshal.AsBytes(buf.AsSpan(0, n * 2)));
                t.Frames += n;
            }
        }

        // Shared-mode WASAPI gives 32-bit float; 16-bit PCM is read as well.
        private static float Sample(byte[] b, int o, int size) =>
            size == 2 ? BitConverter.ToInt16(b, o) / 32768f : BitConverter.ToSingle(b, o);

        private static void Close(Track t)
        {
            if (t == null)
                return;
            // Dispose stops the capture and waits for its thread, so no packet comes after.
            try { t.Capture?.Dispose(); } catch { }
            lock (t)
            {
                t.Out?.Dispose();
                t.Out = null;
            }
        }
    }
}
