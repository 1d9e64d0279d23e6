using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using Xunit;

namespace Camerium.Tests
{
    public class SettingsRuleTests
    {
        /// <summary>
        /// IncludeFields makes public fields part of the JSON, and the string enum converter writes
        /// enums by name, so two serialized Settings match only if every field matches.
        /// </summary>
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, Converters = { new JsonStringEnumConverter() } };
        static string FilePath => Path.Combine(Settings.Folder, "settings.json");

        [Fact]
        public void LoadFallsBackToDefaultsAndMigratesByVersion()
        {
            Harness.Reset();
            // A null file means no settings file exists; only the truncated JSON should log a
            // warning, while the literal "null" silently falls back to defaults.
            var cases = new (string file, bool warns, HeadMount mount, float fov)[]
            {
                (null, false, HeadMount.Eyes, 60f),
                ("{ \"Fov\": 75, ", true, HeadMount.Eyes, 60f),
                ("null", false, HeadMount.Eyes, 60f),
                // Version 3 takes only the second step; version 4 keeps its mount.
                ("{ \"ConfigVersion\": 3, \"HeadMount\": \"Side\", \"Fov\": 75 }", false, HeadMount.Eyes, 75f),
                ("{ \"ConfigVersion\": 4, \"HeadMount\": \"Side\", \"Fov\": 75 }", false, HeadMount.Side, 75f),
            };
            int warnings = 0;
            Action<string> log = l => { if (l.Contains("[WARNING] Could not load settings")) warnings++; };
            MelonLogger.Printed += log;
            try
            {
                foreach (var c in cases)
                {
                    // File.Delete throws when the folder is missing, so the folder is created
                    // first.
                    Directory.CreateDirectory(Settings.Folder);
                    File.Delete(FilePath);
                    if (c.file != null) File.WriteAllText(FilePath, c.file);
                    warnings = 0;
                    Harness.Load();
                    // Every case should end at ConfigVersion 4 with all other fields at their
                    // defaults.
                    var expected = new Settings { ConfigVersion = 4, HeadMount = c.mount, Fov = c.fov };
                    // Comparing serialized text checks every field without relying on an Equals
                    // override.
                    Assert.Equal(JsonSerializer.Serialize(expected, Json), JsonSerializer.Serialize(Core.S, Json));
                    Assert.Equal(c.warns ? 1 : 0, warnings);
                }
            }
            finally
            {
                // Unsubscribing here stops later tests from updating this counter.
                MelonLogger.Printed -= log;
                File.Delete(FilePath);
            }
        }

        [Fact]
        public void ChangesSaveOnce1Point5SecondsAfterTheLastWithEnumsByName()
        {
            Harness.Reset();
            Harness.Frames(100);   // a save left pending by an earlier test happens now
            File.Delete(FilePath);

            Harness.Set("Camerium/Mode", "Orbit");
            Harness.Frames(60);
            Harness.Set("Camerium/Lens/Resolution", "High_1080p");
            Harness.Frames(85);    // 2.4 s after the first change, 1.4 s after the last
            Assert.False(File.Exists(FilePath));
            Harness.Frames(10);
            var text = File.ReadAllText(FilePath);
            Assert.Contains("\"Mode\": \"Orbit\"", text);
            // The Lens/Resolution setting is saved under the "Quality" key.
            Assert.Contains("\"Quality\": \"High_1080p\"", text);

            File.Delete(FilePath);
            // With no further changes, the deleted file must not be written again.
            Harness.Frames(200);
            Assert.False(File.Exists(FilePath));
        }
    }
}
