/*
 * Runs at most one video recording at a time. Start sizes the output from the camera's current
 * image, picks a bitrate and opens a RecordSession. Update has to be called regularly: it paces
 * captures to the chosen frame rate, copies the camera image into a private render texture and
 * reads it back, either asynchronously or with a blocking fallback, then hands the pixels to the
 * session. Update also keeps the session's effect sound and voice distance and occlusion in step
 * with the settings. Stop only raises a flag; later Updates drain the pending readbacks, stop the
 * encoder and call Complete, which frees the textures and reports the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Camerium
{
    public static class Recorder
    {
        public static string VideoFolder => Path.Combine(Settings.Folder, "Videos");
        /// <summary>
        /// Busy stays true while a stopping session drains, whereas Active turns false as soon as
        /// Stop is called.
        /// </summary>
        public static bool Busy => _session != null;
        public static bool Active => _session != null && !_stopping;
        public static bool VoiceOn => _session != null && !_stopping && _session.HasVoice;

        private static Media.RecordSession _session;
        private static RenderTexture _rt;
        private static Texture2D _tex;
        /// <summary>
        /// Unscaled time at which the next frame may be captured.
        /// </summary>
        private static float _next;
        private static int _fps;
        private static bool _stopping;
        private static float _stopAt;
        /// <summary>
        /// -2 differs from every effect index and from -1, which means effect audio is off. This
        /// guarantees that the first Update after Start always pushes the effect sound to the
        /// session.
        /// </summary>
        private static int _soundFor = -2;

        /// <summary>
        /// _occlTarget is the raw 0 or 1 result of the throttled raycast. _occl is its smoothed
        /// value between 0 and 1, and _nextOcclCheck is the time of the next raycast.
        /// </summary>
        private static float _occl, _nextOcclCheck, _occlTarget;

        private static Settings S => Core.S;

        public static bool Start()
        {
            // Also refuses while a previous session is still draining after Stop.
            if (_session != null)
                return false;

            var src = CameraRig.Display != null ? CameraRig.Display : CameraRig.RT;
            if (src == null)
            {
                Core.Notify("Can't record", "Turn the camera on first.");
                return false;
            }

            // Examples: a 1920x1080 source keeps 1920x1080, and a 3840x2160 source is clamped to a
            // height of 1440 and becomes 2560x1440. A 640x360 source is raised to a height of 480,
            // gives a width of 853, and the width is rounded down to 852 by the even mask.
            var aspect = (float)src.width / src.height;
            var h = Mathf.Clamp(src.height, 480, 1440);
            var w = Mathf.RoundToInt(h * aspect);
            w &= ~1;
            h &= ~1; // must be even for yuv420p

            _fps = Mathf.Clamp(S.RecordFps, 10, 60);
            float bpp = S.RecordQuality switch
            {
                RecordQuality.Low => 0.08f,
                RecordQuality.High => 0.30f,
                _ => 0.16f
            };
            // At 1280x720, 30 fps and Medium quality this is 921600 * 30 * 0.16 = 4,423,680 bps,
            // which lies inside the 1 to 40 Mbps clamp.
            var bitrate = Mathf.Clamp((int)(w * h * _fps * bpp), 1000000, 40000000);

            Directory.CreateDirectory(VideoFolder);
            var file = Path.Combine(VideoFolder, $"Camerium_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{S.Effect}.mp4");

            _session = new Media.RecordSession(file, w, h, _fps, bitrate, S.RecordAudio, S.RecordVoice,
                S.GameVolume, S.VoiceVolume);

            // On failure the reference is dropped so that Busy reports false again.
            if (!_session.Start())
            {
                Core.Log.Error("Recording failed to start: " + _session.Error);
                Core.Notify("Recording failed", _session.Error ?? "unknown error");
                _session = null;
                return false;
            }
            // A game-audio or mic failure does not abort the recording; the video carries on
            // without that track.
            if (_session.AudioError != null)
            {
                Core.Log.Warning("Recording without sound: " + _session.AudioError);
                Core.Notify("Recording (no sound)", "Couldn't capture audio: " + _session.AudioError);
            }
            else if (S.RecordVoice && !_session.HasVoice)
            {
                Core.Log.Warning("Recording without voice: " + _session.VoiceError);
                Core.Notify("Recording (no mic)", "Couldn't open your microphone: " + _session.VoiceError);
            }

            // Sized from the session's own Width and Height, which the readback and copy paths
            // also use when they fill the frames the session rents out.
            _rt = new RenderTexture(_session.Width, _session.Height, 0, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            _rt.Create();
            _tex = new Texture2D(_session.Width, _session.Height, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontUnloadUnusedAsset };
            // Setting this to the current time makes the first capture happen on the next Update.
            _next = Time.unscaledTime;
            _stopping = false;
            _pending.Clear();
            // The readback mode is chosen again for each recording. A failure can switch it to
            // blocking mid-recording, and it stays blocking until the next Start.
            _async = SystemInfo.supportsAsyncGPUReadback;
            _soundFor = -2;
            Core.Log.Msg($"Recording {_session.Width}x{_session.Height}@{_fps} {bitrate / 1000}kbps game={_session.AudioError == null && S.RecordAudio} voice={_session.HasVoice} -> {file}");
            return true;
        }

        public static void Stop()
        {
            if (_session == null || _stopping)
                return;
            // _stopAt starts the 1 s and 15 s timeouts used by the stopping branch of Update.
            _stopping = true;
            _stopAt = Time.unscaledTime;
            // Readbacks still in flight are handed on first; Update stops the encoder once they
            // are drained.
        }

        public static void Update()
        {
            if (_session == null)
                return;

            if (_stopping)
            {
                // A readback comes back within a few frames; one still out after 1 s never will.
                try { PollAsync(); }
                catch { _pending.Clear(); }
                // Once the queue is empty, or after 1 s, the session is asked to stop. This
                // repeats on each later Update until Complete runs.
                if (_pending.Count == 0 || Time.unscaledTime - _stopAt > 1f)
                    _session.Stop();
                // After 15 s Complete runs even if the encoder has not finished, and it then
                // reports the recording as failed.
                if (_session.Finished || Time.unscaledTime - _stopAt > 15f)
                    Complete();
                return;
            }

            // A session error goes through Stop, so the normal drain-and-complete path still runs.
            if (_session.Error != null)
            {
                Core.Notify("Recording failed", _session.Error);
                Stop();
                return;
            }

            if (_async)
            {
                try { PollAsync(); }
                catch (Exception e)
                {
                    Core.Log.Warning("Readback: " + e.Message);
                    _async = false;
                    _pending.Clear();
                }
            }

            // effect sound follows the current effect, also when it changes mid-recording
            var sfxIdx = S.EffectAudio ? (int)S.Effect : -1;
            // SetAudioFx is called only when the index changes, and receives null when effect
            // audio is off.
            if (sfxIdx != _soundFor)
            {
                _soundFor = sfxIdx;
                _session.SetAudioFx(S.EffectAudio ? EffectProfile.SoundFor(S.Effect) : null);
            }

            try
            {
                // A failure in the spatial voice update is ignored so that it cannot end the
                // recording.
                UpdateVoiceSpatial();
            }
            catch
            {
            }

            var now = Time.unscaledTime;
            if (now < _next)
                return;
            // Example at 30 fps: with _next at 10.000 and now at 10.010, a frame is captured and
            // _next becomes 10.033. After a stall to now = 10.5, _next would still lag behind, so
            // it is rebased to 10.533 instead of firing a burst of catch-up captures.
            _next += 1f / _fps;
            if (_next < now)
                _next = now + 1f / _fps;

            // The source is looked up again on every capture; if it has gone, that frame is
            // skipped.
            var src = CameraRig.Display != null ? CameraRig.Display : CameraRig.RT;
            if (src == null)
                return;
            try
            {
                Gfx.Blit(src, _rt);
                if (_async)
                    RequestAsync();
                else
                    GrabBlocking();
            }
            catch (Exception e)
            {
                // An async failure only switches to blocking capture and loses this one frame; a
                // blocking failure ends the recording.
                if (_async)
                {
                    Core.Log.Warning("Async readback failed, using blocking capture: " + e.Message);
                    _async = false;
                    return;
                }
                Core.Log.Error("Recording frame grab failed: " + e);
                Core.Notify("Recording failed", e.Message);
                Stop();
            }
        }

        private static void UpdateVoiceSpatial()
        {
            if (!_session.HasVoice)
                return;
            var listener = CameraRig.MainCam();
            if (!S.VoiceDistance || listener == null || CameraRig.Cam == null)
            {
                // Without voice distance, or without a listener or camera, the voice gets full
                // gain and the same 20000 Hz cutoff that zero distance gives below.
                _session.SetVoiceSpatial(1f, 20000f);
                return;
            }

            // In these modes the recorder is treated as sitting on the player, so the distance is
            // 0 and the voice is never occluded.
            bool firstPerson = S.Mode == CamMode.Headcam || S.Mode == CamMode.Bodycam ||
                               ((S.Mode == CamMode.Handheld || S.Mode == CamMode.Selfie) && Device.Held);
            // The voice point is 8 cm below the listener along its up axis.
            var ear = listener.transform.position - listener.transform.up * 0.08f;
            var mic = CameraRig.Cam.transform.position;
            float dist = firstPerson ? 0f : Vector3.Distance(ear, mic);

            // The player's own rig is between their mouth and the recorder, which would
            // mute them completely. Collider-only test so it isn't defeated by the game's
            // layer mask.
            if (!firstPerson && Time.unscaledTime >= _nextOcclCheck)
            {
                // The raycast runs at most every 0.15 s.
                _nextOcclCheck = Time.unscaledTime + 0.15f;
                _occlTarget = Blocked(ear, mic) ? 1f : 0f;
            }
            if (firstPerson)
                _occlTarget = 0f;
            // Moves toward the target by 6 times the frame time each frame. At 60 fps that is 10%
            // of the remaining gap, so a change settles over roughly half a second.
            _occl += (_occlTarget - _occl) * Mathf.Min(1f, Time.unscaledDeltaTime * 6f);

            // Inverse rolloff from 1 m so standing right next to someone isn't deafening;
            // high end rolls off with distance the way a real open street does.
            float falloff = Mathf.Clamp(S.VoiceFalloff, 0f, 2f);
            // Example with a falloff of 1 at 5 m: d = 4, gain = 0.2 and cutoff = 20000 / 4.6 ≈
            // 4348 Hz. When fully occluded these become 0.09 and about 1304 Hz. They never go
            // below 0.02 gain or 300 Hz.
            var d = Mathf.Max(0f, dist - 1f) * falloff;
            float gain = 1f / (1f + d);
            float cutoff = 20000f / (1f + d * 0.9f);
            gain *= Mathf.Lerp(1f, 0.45f, _occl);
            cutoff *= Mathf.Lerp(1f, 0.30f, _occl);
            _session.SetVoiceSpatial(Mathf.Max(gain, 0.02f), Mathf.Max(cutoff, 300f));
        }

        // Collider-only ray test from the in-world mic to the listener. Skips the player's
        // own rig and the camera device, and hits right next to either end.
        private static bool Blocked(Vector3 from, Vector3 to)
        {
            var dir = to - from;
            var dist = dir.magnitude;
            // Hits within 0.25 m of either end are ignored, so below 0.6 m the test treats the
            // path as clear.
            if (dist < 0.6f)
                return false;
            dir /= dist;
            Transform own = null;
            // If reading the rig manager throws, own stays null and the player's own colliders are
            // not excluded.
            try { if (BoneLib.Player.RigManager != null) own = BoneLib.Player.RigManager.transform; } catch { }
            var dev = Device.Root != null ? Device.Root.transform : null;
            // All layers are tested, and triggers are ignored.
            var hits = Physics.RaycastAll(from, dir, dist, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
            {
                if (h.collider == null || h.distance < 0.25f || h.distance > dist - 0.25f)
                    continue;
                Transform t = h.collider.transform;
                if (own != null && t.IsChildOf(own))
                    continue;
                if (dev != null && t.IsChildOf(dev))
                    continue;
                // light physics objects are props, not barriers
                var rb = h.collider.attachedRigidbody;
                // Kinematic bodies and bodies of 20 kg or more still count as barriers.
                if (rb != null && !rb.isKinematic && rb.mass < 20f)
                    continue;
                return true;
            }
            return false;
        }

        // --- frame readback -------------------------------------------------

        // AsyncGPUReadback is non-blocking, unlike Texture2D.ReadPixels which forces a
        // full GPU flush on the main thread every recorded frame. Frames come back a few
        // frames later and are handed to the encoder in capture order.
        private static bool _async = true;
        /// <summary>
        /// Each request keeps the session time at which it was made, so a frame is stamped with its
        /// capture time rather than its arrival time.
        /// </summary>
        private static readonly List<(AsyncGPUReadbackRequest req, long capturedAt)> _pending = new();

        private static void RequestAsync()
        {
            // At most five readbacks are in flight; further captures are skipped until one
            // returns.
            if (_pending.Count >= 5)
                return; // readback can't keep up; drop the capture rate rather than queue forever
            var req = AsyncGPUReadback.Request(_rt, 0, TextureFormat.RGBA32);
            _pending.Add((req, _session.Now));
        }

        /// <summary>
        /// Works through the queue from the front and stops at the first unfinished request, so
        /// frames go out in capture order. Requests that fail, or return too little data, are
        /// dropped.
        /// </summary>
        private static void PollAsync()
        {
            while (_pending.Count > 0)
            {
                var (req, t) = _pending[0];
                if (!req.done)
                    break;
                _pending.RemoveAt(0);
                if (req.hasError)
                    continue;

                var frame = _session.Rent();
                var ptr = req.GetDataRaw(0);
                if (ptr == IntPtr.Zero || req.layerDataSize < frame.Length)
                    continue;
                Marshal.Copy(ptr, frame, 0, frame.Length);
                _session.PushFrame(frame, t);
            }
        }

        // Fallback for GPUs without async readback. Still needs the IL2CPP array trick,
        // but only runs while recording.
        private static void GrabBlocking()
        {
            // The previous active render texture is restored so that other rendering is not left
            // pointing at _rt.
            var prev = RenderTexture.active;
            RenderTexture.active = _rt;
            _tex.ReadPixels(new Rect(0, 0, _session.Width, _session.Height), 0, 0, false);
            RenderTexture.active = prev;

            var raw = _tex.GetRawTextureData();
            var frame = _session.Rent();
            if (raw.Length < frame.Length)
                return;
            Marshal.Copy(IntPtr.Add(raw.Pointer, 4 * IntPtr.Size), frame, 0, frame.Length); // skip Il2Cpp array header
            // Unlike the async path, no capture time is passed here.
            _session.PushFrame(frame);
        }

        private static void Complete()
        {
            // The static state is cleared before reporting, so a new Start is possible straight
            // away.
            var s = _session;
            _session = null;
            _stopping = false;
            _pending.Clear();
            if (_rt != null)
            {
                _rt.Release();
                UnityEngine.Object.Destroy(_rt);
                _rt = null;
            }
            if (_tex != null)
            {
                UnityEngine.Object.Destroy(_tex);
                _tex = null;
            }

            // A session that never finished, for example after the 15 s timeout, counts as a
            // failure even without an error.
            if (s.Error != null || !s.Finished)
            {
                Core.Log.Error("Recording failed: " + (s.Error ?? "encoder did not finish"));
                Core.Notify("Recording failed", s.Error ?? "The video encoder did not finish.");
                return;
            }
            Core.Log.Msg($"Saved {s.Path} ({s.FramesWritten} frames, {s.FramesDropped} dropped)");
            Core.Notify("Video saved", Path.GetFileName(s.Path) + "\nUserData/Camerium/Videos");
        }

        public static void Shutdown()
        {
            if (_session == null)
                return;
            // Blocks the calling thread and polls every 20 ms for up to 5 s. Pending readbacks are
            // not drained, and the textures are not released.
            _session.Stop();
            var t0 = DateTime.Now;
            while (!_session.Finished && (DateTime.Now - t0).TotalSeconds < 5) // flush the file on quit
                System.Threading.Thread.Sleep(20);
        }
    }
}
