/*
 * Checks that Settings keeps every value through a save and load, and which MAC texts the Utils
 * rule accepts.
 */
using Alrator.CloudbowTool.Common;
using System.IO;
using Xunit;

namespace Alrator.CloudbowTool.Tests {
    public class CommonTests {
        [Fact]
        public void SettingsSurviveSaveAndLoad() {
            try {
                new Settings { User = "admin", Password = "secret", PlcId = 7, Port = 12346, Mac = 1 }.Save();
                var loaded = Settings.Load();
                Assert.Equal(("admin", "secret", (byte?)7, (int?)12346, 1), (loaded.User, loaded.Password, loaded.PlcId, loaded.Port, loaded.Mac));

                // Saving an instance with only User set replaces the whole file, so the nullable
                // values return null and Mac returns 0.
                new Settings { User = "admin" }.Save();
                loaded = Settings.Load();
                Assert.Null(loaded.PlcId);
                Assert.Null(loaded.Port);
                Assert.Equal(0, loaded.Mac);
            } finally {
                // Removes the file even when an assertion fails, so later runs start with no saved
                // settings.
                File.Delete("settings.xml");
            }
        }

        [Fact]
        public void MacRuleTakesColonAndDashSeparatedMacsOnly() {
            Assert.True(Utils.IsMacAddress("00-1a-2B-3C-4D-5E"));
            Assert.Equal(0x001A2B3C4D5EUL, Utils.ParseMacAddress("00-1a-2B-3C-4D-5E"));
            foreach (var text in new[] { "", "00:1A:2B:3C:4D", "00:1A:2B:3C:4D:5E:6F", "001A2B3C4D5E", "00:1A:2B:3C:4D:5G", "00 1A 2B 3C 4D 5E" }) {
                Assert.False(Utils.IsMacAddress(text), text);
            }
        }
    }
}
