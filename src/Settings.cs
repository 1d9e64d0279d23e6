/*
 * Holds every user option as a plain public field and persists it as indented JSON in a Camerium
 * folder under the mod loader's user-data directory. Enums are written by name. Load returns null
 * when the file is missing or cannot be read, leaving the caller to fall back to defaults; Save
 * logs failures instead of throwing. Clone makes an independent deep copy by serializing and then
 * deserializing the object.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Camerium
{
    /// <summary>
    /// Deserialization starts from the parameterless constructor, so keys missing from a file keep
    /// these initializers. Fields without an initializer get false, 0 or the first enum member.
    /// </summary>
    public class Settings
    {
        // --- camera ---
        public bool Enabled;
        public CamMode Mode = CamMode.Handheld;
        public CamHand Hand;
        public AspectChoice Aspect;
        public int FpsCap = 0;
        public float DutchTilt = 0f;
        public bool AutoFocus;
        public bool CameraLight = false;
        public bool HorizonLock = false;
        public bool HandheldStabilizer;
        public HeadMount HeadMount;
        public int ConfigVersion = 0;
        public bool DeviceGravity = false;
        public float OffsetForward, OffsetUp, OffsetSide, PitchOffset, YawOffset;
        public float Saturation, Exposure;
        public bool Letterbox = false;
        public bool Use24h = false;
        public int FakeYear;
        public bool ShowGrid = false;
        public DesktopOutput Desktop;
        public Corner PipCorner;
        public bool WristMonitor = false, LockButtons;

        // --- effect ---
        public CamEffect Effect = CamEffect.Camcorder;
        public float Fov = 60f;
        public float Zoom = 1.0f;
        public Quality Quality = Quality.Medium_720p;
        public bool AuthenticResolution = true;
        public float NearClip = 0.05f;
        public bool HideOwnHead = true;
        public bool UseEffectFov = true;
        public float Aperture = 2.8f;
        public float LightIntensity = 2.5f;
        public bool CameraCollision = true;
        public float PositionSmoothing = 0.35f;
        public float RotationSmoothing = 0.45f;
        public float ShakeAmount = 0.35f;
        public bool BodyBob = true;
        public bool HelmetEdge = true;
        public float DeviceSize = 1f;

        // --- positions ---
        public float ThirdPersonDistance = 2.2f;
        public float ThirdPersonHeight = 0.35f;
        public float ThirdPersonSide = 0.45f;
        public float OrbitRadius = 2.5f;
        public float OrbitSpeed = 20.0f;
        public float OrbitHeight = 0.6f;
        public float DroneDistance = 3.0f;
        public float DroneHeight = 1.5f;

        // --- post fx feel ---
        public float EffectStrength = 1f;
        public float BloomBoost = 1f, GrainBoost = 1f, VignetteBoost = 1f;
        public bool OverlayFx = true;
        public bool UseMapPostFx = true;

        // --- overlay ---
        public bool ShowHud = true;
        public bool ShowRecDot = true;
        public bool ShowTimestamp = true;
        public bool ShowBattery = true;
        public string UnitId = "UNIT 7 - OFC. FORD";
        public string CustomText = "";
        public float PipSize = 0.33f;
        public bool Viewfinder = true;
        public float WristMonitorSize = 0.14f;
        public bool ShowCameraModel = true;
        public bool ShowOwnHead = true;

        // --- input ---
        public bool ControllerShortcuts = true;
        public bool KeyboardShortcuts = true;

        // --- video recording ---
        public bool RecordVideo = true;
        public bool RecordAudio = true;
        public bool RecordVoice = true;
        public float GameVolume = 1.0f;
        /// <summary>
        /// Passed to the session only when a recording starts, so a change does not affect a
        /// recording already in progress.
        /// </summary>
        public float VoiceVolume = 1.5f;
        public bool VoiceDistance = true;
        /// <summary>
        /// Recorder clamps this to 0..2; at 0 the voice does not get quieter or duller with
        /// distance.
        /// </summary>
        public float VoiceFalloff = 1.0f;
        /// <summary>
        /// Toggling this is picked up by Recorder.Update during a recording.
        /// </summary>
        public bool EffectAudio = true;
        /// <summary>
        /// Recorder maps Low, Medium and High to 0.08, 0.16 and 0.30 bits per pixel.
        /// </summary>
        public RecordQuality RecordQuality = RecordQuality.Medium;
        /// <summary>
        /// Recorder clamps this to 10..60, so for example 120 records at 60.
        /// </summary>
        public int RecordFps = 30;

        [JsonIgnore] public static string Folder => Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "Camerium");
        [JsonIgnore] public static string PhotoFolder => Path.Combine(Folder, "Photos");

        /// <summary>
        /// IncludeFields is needed because every option is a field; without it the object would
        /// serialize as an empty JSON object. Because enums are stored by name, a renamed member
        /// makes Load fail for the whole file.
        /// </summary>
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static Settings Load(string name = "settings")
        {
            try
            {
                var path = Path.Combine(Folder, name + ".json");
                if (File.Exists(path))
                {
                    // A file containing only null deserializes to null and falls through to the
                    // null return.
                    var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Opts);
                    if (s != null)
                        return s;
                }
            }
            catch (System.Exception e)
            {
                Core.Log.Warning("Could not load " + name + ": " + e.Message);
            }
            return null;
        }

        public void Save(string name = "settings")
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Rewrites the whole file on each save.
                File.WriteAllText(Path.Combine(Folder, name + ".json"), JsonSerializer.Serialize(this, Opts));
            }
            catch (System.Exception e)
            {
                Core.Log.Warning("Could not save " + name + ": " + e.Message);
            }
        }

        public static bool Exists(string name) =>
            File.Exists(Path.Combine(Folder, name + ".json"));

        /// <summary>
        /// Round-trips through the same options, so any field the serializer skips is not copied.
        /// </summary>
        public Settings Clone() => JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(this, Opts), Opts);
    }

    /// <summary>
    /// Recorder treats Headcam and Bodycam as first person, and Handheld and Selfie as first person
    /// only while the device is held.
    /// </summary>
    public enum CamMode { Handheld, Selfie, Bodycam, Headcam, Tripod, SecurityCam, ThirdPerson, Orbit, Drone }

    public enum CamHand { Left, Right }

    /// <summary>The first member keeps the look's own aspect (CameraRig.Aspect's default branch).</summary>
    public enum AspectChoice { EffectDefault, Wide_16x9, Classic_4x3, Ultrawide_21x9, Square_1x1, Vertical_9x16 }

    public enum HeadMount { Eyes, Forehead, Chin, Side, Top }

    public enum DesktopOutput { Off, PictureInPicture, Fullscreen }

    public enum Corner { TopLeft, TopRight, BottomLeft, BottomRight }

    public enum Quality { Low_480p, Medium_720p, High_1080p, Ultra_1440p }

    public enum RecordQuality { Low, Medium, High }
}
