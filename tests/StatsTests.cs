/*
 * Tests how free camera temporarily widens the stats plug-in's stamina bars and info displays, and
 * how the user's settings come back unchanged. Each test writes the stats config file before
 * starting, so the plug-in loads those values. It then spawns a far player (Ann, 50 units) and a
 * near one (Ben, 5 units) against a proximity of 10. The checks read object activity under
 * "PeakStatsExHud" and the stamina bar. They also compare the config file byte for byte, which
 * shows that no override is ever saved to disk.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using PeakStatsEx;
using PeakStatsEx.MonoBehaviours;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class StatsTests : HostTest
    {
        // The user's stats settings: proximity 10 and every display off.
        private const string AllOff = "[Stamina]\nTeammateStaminaBarProximity = 10\nShowInventorySlots = false\n"
            + "ShowStaminaInfo = false\nStaminaInfoShowAfflictionCountdown = false\n[Display]\nDisplayTimer = false\n"
            + "DisplayHeight = false\nDisplayLevel = false\nDisplayBiomes = false\nDisplayDayNightCountdown = false\n"
            + "DisplayFog = false\nDisplayLava = false\nDisplayMapSeed = false\n";

        private string StatsPath => Path.Combine(ConfigDir, "ExampleModder.PeakStatsEx.cfg");

        /// <summary>
        /// Reads activeSelf, so a hidden parent does not make a child read as off.
        /// </summary>
        private static bool On(string path) => GameObject.Find("PeakStatsExHud").transform.Find(path).gameObject.activeSelf;

        private static bool StaminaOn(string name) => GUIManager.instance.transform.Find("staminaBar/" + name).gameObject.activeSelf;

        // The user's bool settings as the stats plug-in reads them, by key.
        private static string Bools => string.Join(",", typeof(PluginConfig).GetProperties()
            .Select(p => p.GetValue(null)).OfType<ConfigEntry<bool>>().Select(e => e.Definition.Key + "=" + e.Value));

        // Writes the user's settings, starts, spawns Ann far and Ben near and returns the file text.
        private string Begin(string cfg = AllOff)
        {
            // The file has to exist before Start, or the plug-in would load its defaults.
            File.WriteAllText(StatsPath, cfg);
            Start("--companions");
            Run("local Me 0 0 0", "player Ann 0 0 50", "player Ben 0 0 5", "frame x2");
            return File.ReadAllText(StatsPath);
        }

        [Fact]
        public void FreeCameraShowsFarBarsAndSlotsThenTheUsersSettingsComeBack()
        {
            string cfg = Begin();
            // Outside free camera the user's proximity of 10 applies: Ben at 5 gets a bar and Ann
            // at 50 does not.
            Assert.True(On("StaminaBar_Ben"));
            Assert.False(On("StaminaBar_Ann"));
            Run("frame F3", "frame x2");
            // In free camera Ann's far bar appears, along with every inventory slot, even though
            // the user turned slots off.
            Assert.True(On("StaminaBar_Ann"));
            foreach (string slot in new[] { "Slot0", "Slot1", "Slot2", "BackpackSlot", "HeldItemSlot" })
            {
                Assert.True(On("StaminaBar_Ann/" + slot));
            }
            Run("kill Ann", "frame");
            Assert.False(On("StaminaBar_Ann"));
            // The file is unchanged after the override, so the widened values were held in memory
            // only.
            Assert.Equal(cfg, File.ReadAllText(StatsPath));
            Run("frame Escape", "frame");
            Assert.True(On("StaminaBar_Ben"));
            // After leaving, the near bar stays but the slots follow the user's setting again.
            Assert.False(On("StaminaBar_Ben/Slot0"));
            Assert.Equal(cfg, File.ReadAllText(StatsPath));
            Assert.Contains("PeakStatsEx free-camera stamina bar distance compatibility enabled.", Output.ToString());
        }

        [Fact]
        public void DistanceInMetresHoldsOnlyInsideTheManagersUpdate()
        {
            Begin();
            // With 1.6 metres per unit, Cy at 30 units falls inside the range and Ann at 50 falls
            // outside it.
            Configuration.SpectatorTeammateStaminaDistance.Value = 64f; // 40 world units
            Run("player Cy 0 0 30", "frame F3", "frame x2");
            Assert.True(On("StaminaBar_Cy"));
            Assert.False(On("StaminaBar_Ann"));
            // Read from outside the manager's update, the proximity still shows the user's 10.
            Assert.Equal(10f, PluginConfig.TeammateStaminaBarProximity.Value);
        }

        [Fact]
        public void DeadBarsStayOff()
        {
            Begin();
            Run("frame F3", "frame", "kill Ben", "frame x3");
            CharacterStaminaBar ben = Resources.FindObjectsOfTypeAll<CharacterStaminaBar>().Single(b => b.name == "StaminaBar_Ben");
            Assert.False(ben.gameObject.activeSelf);
            // A dead teammate's bar is both inactive and disabled, even in free camera, where far
            // bars are otherwise shown.
            Assert.False(ben.isEnabled);
            Assert.True(On("StaminaBar_Ann"));
        }

        [Fact]
        public void CompactHidesOnlyHeightAndFullShowsEveryDisplayWhileOn()
        {
            // The Aggregate switches on Timer, Height, Biomes and Fog in the AllOff text, one
            // Replace per name.
            string cfg = Begin(new[] { "Timer", "Height", "Biomes", "Fog" }.Aggregate(AllOff, (c, d) => c.Replace("Display" + d + " = false", "Display" + d + " = true")));
            string[] texts = { "Timer", "Height", "Level", "Biomes", "DayNight", "Fog", "Lava", "Seed" };
            Assert.True(On("Height"));
            Run("frame F3", "frame x2");
            foreach (string text in texts)
            {
                // Compact mode keeps the user's choices except Height: Timer, Biomes and Fog stay
                // on, and the rest stay off.
                Assert.True(On(text) == (text == "Timer" || text == "Biomes" || text == "Fog"), text);
            }

            Configuration.ShowFullPeakStatsExInfo.Value = true;
            Run("frame x2");
            Assert.All(texts, text => Assert.True(On(text), text));
            Assert.True(StaminaOn("StaminaInfo"));
            Assert.True(StaminaOn("AfflictionCountdown"));
            // While full mode is held, the entries themselves read true, yet the file keeps the
            // user's values.
            Assert.True(PluginConfig.DisplayLava.Value);
            Assert.Equal(cfg, File.ReadAllText(StatsPath));

            // Turned off again, the held override goes (one frame late, as the stats plug-in updates first).
            Configuration.ShowFullPeakStatsExInfo.Value = false;
            Run("frame x2");
            Assert.False(PluginConfig.DisplayLava.Value);
            Assert.False(On("Level"));
            Assert.False(On("Height"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LeavingRestoresValuesAndClearsLeftoverSlotsUnlessTheUserShowsThem(bool slots)
        {
            // Running the test with slots both off and on shows that leaving clears only slots the
            // user did not ask for.
            string cfg = Begin(AllOff.Replace("ShowInventorySlots = false", "ShowInventorySlots = " + (slots ? "true" : "false")));
            string user = Bools;
            Configuration.ShowFullPeakStatsExInfo.Value = true;
            Run("frame F3", "frame x2", "frame Escape", "frame");
            // Every bool entry is back to its snapshot, even though full mode was still on when
            // the camera left.
            Assert.Equal(user, Bools);
            Assert.False(On("Timer"));
            Assert.False(StaminaOn("StaminaInfo"));
            Assert.Equal(slots, On("StaminaBar_Ann/Slot0"));
            Assert.Equal(cfg, File.ReadAllText(StatsPath));
        }
    }
}
