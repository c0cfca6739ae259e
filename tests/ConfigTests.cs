/*
 * Checks config start-up behaviour. This covers the one-time conversion of legacy distances to
 * game metres, tracked by a record file next to the config, and moving the log language key into
 * the Display section. It also covers correcting old values, disabling the plug-in on a broken
 * record or value, and the language of the load line. Tests write the config file and/or the
 * record before Start, then read values through Configuration and the rewritten file.
 */
using System;
using System.Globalization;
using System.IO;
using HarmonyLib;
using PeakGameMeters;
using UnityEngine;
using Xunit;

namespace PeakSpectatorMode.Tests
{
    public class ConfigTests : HostTest
    {
        /// <summary>
        /// Section and key names are written exactly as they appear in the file, with both
        /// languages in each name.
        /// </summary>
        private const string Camera = "[2. Camera 相机]\n";
        private const string SoftFollow = "Soft Follow Max Distance 软跟随最大距离";
        private const string Stamina = "Free Camera Teammate Stamina Distance 自由相机队友体力条距离";
        private const string LogLanguage = "Log Language 日志语言";

        /// <summary>
        /// A record file whose content equals GameMeterMigration.Marker means conversion is done,
        /// so no scaling happens.
        /// </summary>
        private string RecordPath => ConfigPath + ".game-meters-v1";

        [Fact]
        public void LegacyDistancesAreConvertedToGameMetresOnce()
        {
            // Legacy distances sit in the Camera section. The same soft-follow key also appears
            // under Display as a decoy.
            File.WriteAllText(ConfigPath, Camera + SoftFollow + " = 20\n" + Stamina + " = 5000\n[3. Display 显示]\n" + SoftFollow + " = 20\n");
            Start();
            // Both values are multiplied by 1.6: 20 becomes 32 and 5000 becomes 8000.
            Assert.Equal(32f, Configuration.SoftFollowMaxDistance.Value);
            Assert.Equal(8000f, Configuration.SpectatorTeammateStaminaDistance.Value);
            string cfg = File.ReadAllText(ConfigPath);
            Assert.Contains(SoftFollow + " = 32", cfg);
            Assert.Contains(SoftFollow + " = 20", cfg); // the same key in another section is left alone
            // Exactly one backup matching *.unity-units-*.bak keeps the text from before
            // conversion.
            Assert.Contains(SoftFollow + " = 20", File.ReadAllText(Assert.Single(Directory.GetFiles(ConfigDir, "*.unity-units-*.bak"))));
            Assert.Equal(GameMeterMigration.Marker, File.ReadAllText(RecordPath));

            Host.Dispose();
            // A second start must not scale again, which would give 51.2, and must not write
            // another backup.
            Start();
            Assert.Equal(32f, Configuration.SoftFollowMaxDistance.Value);
            Assert.Single(Directory.GetFiles(ConfigDir, "*.bak"));
        }

        [Fact]
        public void AFreshInstallIsNeverScaled()
        {
            Start();
            // A fresh install writes the record straight away. After a restart the default 32 is
            // unscaled and there is no backup.
            Assert.Equal(GameMeterMigration.Marker, File.ReadAllText(RecordPath));
            Host.Dispose();
            Start();
            Assert.Equal(32f, Configuration.SoftFollowMaxDistance.Value);
            Assert.Empty(Directory.GetFiles(ConfigDir, "*.bak"));
        }

        [Fact]
        public void UpgradeTextScalesOnlyMatchingLinesOnce()
        {
            // The predicate selects key D only inside section C.
            Func<string, string, bool> matches = (section, key) => section == "C" && key == "D";
            string text = "[A]\r\nD = 2\r\n[C]\r\n# D = 2\r\nD = 2\r\nE = 2";
            string upgraded = GameMeterMigration.UpgradeText(text, 1.5f, matches);
            // Only the live D in [C] is scaled: 2 × 1.5 = 3. The commented line, D under [A] and E
            // are untouched. The marker is prepended using the text's own \r\n line ending.
            Assert.Equal(GameMeterMigration.Marker + "\r\n[A]\r\nD = 2\r\n[C]\r\n# D = 2\r\nD = 3\r\nE = 2", upgraded);
            // A text that already starts with the marker is returned unchanged, so repeated
            // upgrades are idempotent.
            Assert.Equal(upgraded, GameMeterMigration.UpgradeText(upgraded, 1.5f, matches));

            // A factor of 0 or NaN is rejected, and so is a matching value that does not parse as
            // a number.
            Assert.Throws<InvalidOperationException>(() => GameMeterMigration.UpgradeText(text, 0f, matches));
            Assert.Throws<InvalidOperationException>(() => GameMeterMigration.UpgradeText(text, float.NaN, matches));
            Assert.Throws<FormatException>(() => GameMeterMigration.UpgradeText("[C]\nD = far", 1.5f, matches));
        }

        [Theory]
        [InlineData(".game-meters-v1", "done")]
        [InlineData("", Camera + SoftFollow + " = far")]
        public void ABrokenRecordOrLegacyValueDisablesThePlugin(string suffix, string content)
        {
            // In the first case there is a record whose content is not the marker. In the second
            // there is no record, and the legacy value is not numeric.
            File.WriteAllText(ConfigPath + suffix, content);
            Start();
            Assert.Contains("[Error  :PeakSpectatorMode] Config initialization failed; spectator plugin disabled: ", Output.ToString());
            // No Harmony patches remain under the plug-in's id.
            Assert.False(Harmony.HasAnyPatches("com.IxlaVik.peakspectatormode"));
            // Even with the plug-in disabled, F3 leaves the god cam off and the default reticle
            // visible.
            Run("local Me 0 0 0", "frame F3", "frame x2", "dump none");
            Assert.Contains("godcam=off", Output.ToString());
            Assert.True(GUIManager.instance.reticleDefault.activeSelf);
        }

        [Theory]
        [InlineData("", "Chinese")]
        [InlineData("[3. Display 显示]\n" + LogLanguage + " = English\n", "English")]
        public void LogLanguageMovesToTheDisplaySection(string display, string expected)
        {
            // Writing the record first rules out scaling, so only the key move is exercised.
            File.WriteAllText(RecordPath, GameMeterMigration.Marker);
            File.WriteAllText(ConfigPath, "[0. General 常规]\n" + LogLanguage + " = Chinese\n" + display);
            Start();
            // A value already under Display wins. Otherwise the General value moves across, and
            // the General section disappears.
            Assert.Equal(expected, Configuration.LogLang.Value.ToString());
            string cfg = File.ReadAllText(ConfigPath);
            Assert.DoesNotContain("0. General", cfg);
            Assert.Contains("[3. Display 显示]", cfg);
            Assert.Contains(LogLanguage + " = " + expected, cfg);
        }

        [Fact]
        public void StartUpCorrectsOldValues()
        {
            // The stamina distance is stored as 9999 game units converted to metres and comes back
            // as 10000 units in metres.
            float meters = CharacterStats.unitsToMeters;
            File.WriteAllText(RecordPath, GameMeterMigration.Marker);
            File.WriteAllText(ConfigPath, "[1. Hotkeys 热键]\nPrevious Player 上一个玩家 = LeftBracket\nNext Player 下一个玩家 = RightBracket\n"
                + Camera + "Telescope Multiplier 望远镜倍率 = 10\nNormal Speed 普通速度 = 500\n"
                + Stamina + " = " + (9999f * meters).ToString(CultureInfo.InvariantCulture) + "\n");
            Start();
            // The bracket hotkeys come back as Q and E, telescope 10 becomes 5 and normal speed
            // 500 becomes 80. Only the telescope line is checked in the rewritten file.
            Assert.Equal(KeyCode.Q, Configuration.PreviousPlayerKey.Value);
            Assert.Equal(KeyCode.E, Configuration.NextPlayerKey.Value);
            Assert.Equal(5f, Configuration.TelescopeMultiplier.Value);
            Assert.Equal(80f, Configuration.NormalSpeed.Value);
            Assert.Equal(10000f * meters, Configuration.SpectatorTeammateStaminaDistance.Value);
            Assert.Contains("Telescope Multiplier 望远镜倍率 = 5", File.ReadAllText(ConfigPath));
        }

        [Theory]
        [InlineData("Chinese", "English", true)]
        [InlineData("Auto", "SimplifiedChinese", true)]
        [InlineData("English", "SimplifiedChinese", false)]
        public void LogLanguagePicksTheLoadLine(string setting, string language, bool chinese)
        {
            File.WriteAllText(ConfigPath, "[3. Display 显示]\n" + LogLanguage + " = " + setting + "\n");
            // --language sets the game's language. A Chinese setting wins over an English game,
            // Auto follows a Chinese game, and English wins over a Chinese game.
            Start("--language", language);
            Assert.Contains(chinese ? "更好的观战视角 v1.2.2 已加载。" : "PeakSpectatorMode v1.2.2 loaded.", Output.ToString());
        }
    }
}
