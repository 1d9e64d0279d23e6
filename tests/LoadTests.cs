/*
 * Writes a settings file at config version 2 before loading, then checks the load. Loading moves
 * the file to version 4, changes a Side head mount to Eyes, forces Enabled off, and builds the
 * Camerium menu with its nine sub-pages in a fixed order.
 */
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace Camerium.Tests
{
    public class LoadTests
    {
        [Fact]
        public void J1_LoadMigratesSettingsForcesCameraOffAndBuildsTheMenu()
        {
            Harness.Reset();
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(Path.Combine(Settings.Folder, "settings.json"),
                "{ \"ConfigVersion\": 2, \"HeadMount\": \"Side\", \"Enabled\": true }");

            Harness.Load();

            Assert.Equal(HeadMount.Eyes, Core.S.HeadMount);
            Assert.Equal(4, Core.S.ConfigVersion);
            Assert.False(Core.S.Enabled);
            var page = (Page)Harness.Menu("Camerium");
            var pages = page.Elements.OfType<Page>().Select(p => p.ElementName);
            Assert.Equal(new[] { "Lens", "Motion", "Placement", "Effects", "HUD", "Output", "Recording", "Presets", "Shortcuts" }, pages);
        }
    }
}
