/*
 * Holds the mod's settings: BepInEx ConfigEntry fields bound from the config file, whose values
 * can change at runtime, plus constants and readonly flags that are fixed in code. Initialize must
 * run before any entry is read. It first runs the distance unit migration on the file, then moves
 * the log language key into the display section, and only after that binds every entry, so the
 * bindings read values that have already been migrated. After binding, it replaces a few specific
 * stored values with others.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeakSpectatorMode
{
    /// <summary>
    /// 配置项声明：BepInEx ConfigEntry 静态字段（运行时可变）
    /// + 不可变守卫常量（兼容回归 / 观战集成开关 / 渲染参数）。
    /// </summary>
    internal static class Configuration
    {
        /// <summary>
        /// Every ConfigEntry is null until Initialize binds it, so reading .Value any earlier
        /// throws.
        /// </summary>
        internal static ConfigEntry<KeyCode> ToggleKey;
        internal static ConfigEntry<KeyCode> ResetKey;
        internal static ConfigEntry<KeyCode> PreviousPlayerKey;
        internal static ConfigEntry<KeyCode> NextPlayerKey;
        internal static ConfigEntry<KeyCode> ToggleOverlayKey;
        internal static ConfigEntry<KeyCode> PeakTrailsToggleKey;
        internal static ConfigEntry<KeyCode> ForcedDeathKey;
        internal static ConfigEntry<float> NormalSpeed;
        internal static ConfigEntry<float> FastSpeed;
        internal static ConfigEntry<float> TurnSpeed;
        internal static ConfigEntry<float> AltSlowSpeedMultiplier;
        internal static ConfigEntry<float> MoveDamping;
        internal static ConfigEntry<float> TurnDamping;
        internal static ConfigEntry<KeyCode> TelescopeKey;
        internal static ConfigEntry<float> TelescopeMultiplier;
        internal static ConfigEntry<bool> EnableSoftFollow;
        internal static ConfigEntry<float> SoftFollowMaxDistance;
        internal static ConfigEntry<float> NameFontSize;
        internal static ConfigEntry<float> HeightFontSize;
        internal static ConfigEntry<float> OverlayOpacity;
        internal static ConfigEntry<float> LabelTextOpacity;
        internal static ConfigEntry<SpectatorArrowStyle> HeadArrowStyle;
        internal static ConfigEntry<bool> ShowFullPeakStatsExInfo;
        internal static ConfigEntry<float> SpectatorTeammateStaminaDistance;
        internal static ConfigEntry<KeyCode> OverlayCycleKey;
        internal static ConfigEntry<LogLanguage> LogLang;

        /// <summary>
        /// These values are fixed in code and never appear in the config file, so users cannot
        /// change them.
        /// </summary>
        internal const float MaxPeakHeightMeters = 1920f;
        internal const KeyCode ResetZoomKey = KeyCode.Mouse2;
        internal const float ForcedDeathHoldSeconds = 3f;
        internal const float TelescopeTransitionSpeed = 8f;
        internal const float LabelTextOffsetY = 0f;
        internal const float LabelArrowOffsetY = -38f;
        internal const float LabelScreenPadding = 48f;
        internal const float LabelDistanceScreenPadding = 36f;
        internal const float LabelCameraForwardOffset = 0.4f;
        internal const float FloatAmplitude = 7f;
        internal const float FloatSpeed = 1.15f;
        internal const float OverlayFadeSpeed = 5f;
        internal const float XrayOpacity = 0.34f;
        internal const float XrayDetailOpacity = 0.16f;
        internal const float XrayOcclusionCheckInterval = 0.12f;

        /// <summary>
        /// These readonly flags are also not exposed in the config file. With DebugMode true,
        /// CharacterState accepts the local character as a spectator target.
        /// </summary>
        internal static readonly bool DebugMode = true;
        internal static readonly bool ShowOverlay = true;
        internal static readonly bool ShowXraySilhouette = true;
        internal static readonly bool HideHudInFreeCamera = true;
        internal static readonly bool EnablePeakTrailsCompatibility = true;
        internal static readonly bool EnablePeakStatsExCompatibility = true;
        internal static readonly bool ForcePeakStatsExInventoryInFreeCamera = true;
        internal static readonly bool EnableForcedDeath = true;
        internal static readonly bool ShowXrayDetailLayer = true;
        internal static readonly bool EnableSummitRosterCompatibility = true;
        internal static readonly bool MoveSummitRosterRight = true;
        internal static readonly bool ShowSummitRosterFocusArrow = true;
        internal static readonly bool EnableGhostSpectatorIntegration = true;
        /// <summary>
        /// Read by BetterPlayerDistanceIntegration.Suppress to decide whether to hide the other
        /// plugin's canvas.
        /// </summary>
        internal static readonly bool EnableBetterPlayerDistanceIntegration = true;

        /// <summary>
        /// The same key text is used in both the old and the new section. The migration scan and
        /// the final binding both rely on this, so changing it would orphan stored values.
        /// </summary>
        private const string LogLanguageKey = "Log Language 日志语言";
        private const string DisplaySection = "3. Display 显示";

        /// <summary>
        /// Shared by the migration and Initialize so both bind the entry with the same section,
        /// key, default and description.
        /// </summary>
        private static ConfigEntry<LogLanguage> BindLogLanguage(ConfigFile config)
        {
            return config.Bind(
                DisplaySection,
                LogLanguageKey,
                LogLanguage.Auto,
                "Language used for the mod's console/log messages. Auto follows the in-game language.\n模组控制台/日志信息使用的语言。Auto 表示跟随游戏内语言。");
        }

        /// <summary>
        /// Reads the raw file text so it can tell which sections actually contain the key, before
        /// any Bind call adds entries. If the file does not exist, there is nothing to migrate.
        /// </summary>
        private static void MigrateLogLanguage(ConfigFile config)
        {
            string path = config.ConfigFilePath;
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            string currentSection = string.Empty;
            bool oldSectionExists = false;
            bool newKeyExists = false;
            foreach (string raw in System.IO.File.ReadLines(path))
            {
                // Lines are trimmed before parsing, so indented comments, section headers and keys
                // are recognised too.
                string line = raw.Trim();
                if (line.StartsWith("#") || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                // Only the text before the first '=' is compared, after trimming, against the
                // shared key name.
                if (equals < 0 || line.Substring(0, equals).Trim() != LogLanguageKey)
                {
                    continue;
                }
                // Example: if the key appears only under "0. General 常规", the result is
                // oldSectionExists true and newKeyExists false, so the old value is copied. If the
                // key appears under both sections, the display-section value is kept and the old
                // one is still removed.
                oldSectionExists |= currentSection == "0. General 常规";
                newKeyExists |= currentSection == DisplaySection;
            }
            if (!oldSectionExists)
            {
                return;
            }

            // Saving is paused so that setting newEntry.Value does not write a file that still
            // contains the old key. The single explicit Save below writes the final state, and the
            // finally block restores the previous setting even if an exception is thrown.
            bool previousSaveOnConfigSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // The old key is bound with the same enum type so that BepInEx parses its stored
                // value.
                var oldEntry = config.Bind("0. General 常规", LogLanguageKey, LogLanguage.Auto);
                var newEntry = BindLogLanguage(config);
                if (!newKeyExists)
                {
                    newEntry.Value = oldEntry.Value;
                }
                // Removing the definition before Save keeps the old key from being written back to
                // the file.
                config.Remove(oldEntry.Definition);
                config.Save();
            }
            finally
            {
                config.SaveOnConfigSet = previousSaveOnConfigSet;
            }
        }

        internal static void Initialize(ConfigFile config)
        {
            // The predicate accepts exactly the two camera keys whose defaults and ranges are
            // multiplied by CharacterStats.unitsToMeters further down, so only their stored
            // numbers are rescaled. The rewrite happens before any Bind call, and Upgrade reloads
            // the file afterwards.
            PeakGameMeters.GameMeterMigration.Upgrade(config, CharacterStats.unitsToMeters, (section, key) =>
                section == "2. Camera 相机" &&
                (key == "Soft Follow Max Distance 软跟随最大距离" ||
                 key == "Free Camera Teammate Stamina Distance 自由相机队友体力条距离"));
            MigrateLogLanguage(config);

            // ToggleKey and ForcedDeathKey both default to F3. Only the forced-death description
            // pairs its key with Alt.
            ToggleKey = config.Bind("1. Hotkeys 热键", "Spectator Toggle 观战开关", KeyCode.F3, "Toggle the free spectator camera on/off.\n开启或关闭自由观战相机。");
            ResetKey = config.Bind("1. Hotkeys 热键", "Reset Near Self 重置到自己附近", KeyCode.F4, "Reset the free camera near the local player.\n将自由相机重置到本地玩家附近。");
            PreviousPlayerKey = config.Bind("1. Hotkeys 热键", "Previous Player 上一个玩家", KeyCode.Q, "Snap the free camera near the previous other player.\n将自由相机快速切换到上一个其他玩家附近。");
            NextPlayerKey = config.Bind("1. Hotkeys 热键", "Next Player 下一个玩家", KeyCode.E, "Snap the free camera near the next other player.\n将自由相机快速切换到下一个其他玩家附近。");
            ToggleOverlayKey = config.Bind("1. Hotkeys 热键", "Temporarily Hide Labels 临时隐藏标记", KeyCode.F, "Smoothly show/hide player names and altitude in free camera.\n自由相机模式下平滑显示或隐藏玩家名称和海拔。");
            OverlayCycleKey = config.Bind("1. Hotkeys 热键", "Cycle Label Mode 标记显示模式循环", KeyCode.C, "3-step cycle in free camera: name + arrow -> name only -> hide all -> back to name + arrow.\n自由相机下 3 段循环：名称+箭头 → 仅名称 → 全部隐藏 → 回到名称+箭头。");
            PeakTrailsToggleKey = config.Bind("1. Hotkeys 热键", "PEAKTrails Toggle PEAKTrails轨迹开关", KeyCode.R, "Toggle PEAKTrails player trails while in free camera.\n自由相机模式下切换 PEAKTrails 玩家轨迹显示或隐藏。");
            TelescopeKey = config.Bind("1. Hotkeys 热键", "Telescope Key 望远镜按键", KeyCode.X, "Hold to smoothly zoom in the free camera; release to smoothly restore the current scroll zoom.\n按住后平滑放大自由相机视角，松开后平滑恢复到当前滚轮缩放。");
            ForcedDeathKey = config.Bind("1. Hotkeys 热键", "Forced Death Key (Alt+) 强制死亡主按键（Alt+）", KeyCode.F3, "Hold together with Alt to trigger forced death.\n配合 Alt 长按触发强制死亡。");

            // BepInEx clamps any value outside an AcceptableValueRange into that range.
            NormalSpeed = config.Bind("2. Camera 相机", "Normal Speed 普通速度", 12f, new ConfigDescription("Free camera normal move speed.\n自由相机普通移动速度。", new AcceptableValueRange<float>(1f, 80f)));
            FastSpeed = config.Bind("2. Camera 相机", "Shift Speed shift速度", 60f, new ConfigDescription("Move speed while holding Shift.\n按住 Shift 时的移动速度。", new AcceptableValueRange<float>(1f, 200f)));
            TurnSpeed = config.Bind("2. Camera 相机", "Turn Speed 转向速度", 50f, new ConfigDescription("Free camera mouse turn speed.\n自由相机鼠标转向速度。", new AcceptableValueRange<float>(1f, 80f)));
            AltSlowSpeedMultiplier = config.Bind("2. Camera 相机", "Alt Slow Multiplier Alt慢速倍率", 0.33f, new ConfigDescription("Move speed multiplier while holding Alt in F3 free camera; 0.33 = 33%.\nF3 自由相机模式下按住 Alt 时的移动速度倍率，0.33 表示 33%。", new AcceptableValueRange<float>(0.05f, 1f)));
            MoveDamping = config.Bind("2. Camera 相机", "Move Damping 移动阻尼", 3f, new ConfigDescription("Free camera move damping; higher stops faster.\n自由相机移动阻尼，数值越高停下越快。", new AcceptableValueRange<float>(0.1f, 20f)));
            TurnDamping = config.Bind("2. Camera 相机", "Turn Damping 转向阻尼", 5f, new ConfigDescription("Free camera turn damping; higher turns more steadily.\n自由相机转向阻尼，数值越高转向越稳。", new AcceptableValueRange<float>(0.1f, 20f)));
            TelescopeMultiplier = config.Bind("2. Camera 相机", "Telescope Multiplier 望远镜倍率", 5f, new ConfigDescription("Zoom multiplier while holding the telescope key.\n按住望远镜按键时的放大倍率。", new AcceptableValueRange<float>(2f, 30f)));
            EnableSoftFollow = config.Bind("2. Camera 相机", "Soft Follow After Switch 切换后镜头软跟随玩家", true,
                "After switching to a player, auto soft-follow once the transition ends: the camera moves with the player; exits when you press any move key (WASD/Space/Ctrl/Q/E) or the camera goes beyond the set distance.\n切换玩家后过渡结束自动进入软跟随：相机随玩家一起移动；按任意位移键 (WASD/Space/Ctrl/Q/E) 或相机距目标超过设定距离时退出跟随。");
            // The default and both range limits are scaled by unitsToMeters. With a scale s, the
            // default is 20·s and the range runs from s to 50·s, which matches the units that the
            // migration writes.
            SoftFollowMaxDistance = config.Bind("2. Camera 相机", "Soft Follow Max Distance 软跟随最大距离", 20f * CharacterStats.unitsToMeters,
                new ConfigDescription("Auto-exit soft follow beyond this distance in game metres (matching campfires). Legacy values are converted once without changing the physical range.\n软跟随状态下相机距离目标超过此游戏米数时自动退出，与原版营火单位一致。旧配置首次升级自动换算，实际范围不变。", new AcceptableValueRange<float>(1f * CharacterStats.unitsToMeters, 50f * CharacterStats.unitsToMeters)));

            SpectatorTeammateStaminaDistance = config.Bind("2. Camera 相机",
                "Free Camera Teammate Stamina Distance 自由相机队友体力条距离", 10000f * CharacterStats.unitsToMeters,
                new ConfigDescription("Temporarily override the PeakStatsEx teammate stamina bar display distance in game metres. Converted back to world units at the compatibility boundary; the original PeakStatsEx setting is restored afterwards.\n自由相机模式下临时覆盖 PeakStatsEx 队友体力条显示距离（游戏米）。兼容接口处换回世界单位，结束覆盖后恢复 PeakStatsEx 原值。", new AcceptableValueRange<float>(1f * CharacterStats.unitsToMeters, 10000f * CharacterStats.unitsToMeters)));
            // This is an exact float comparison, so it matches only a stored value equal to the
            // product computed here. Such a value is raised to 10000·s, the top of the range.
            if (SpectatorTeammateStaminaDistance.Value == 9999f * CharacterStats.unitsToMeters)
            {
                SpectatorTeammateStaminaDistance.Value = 10000f * CharacterStats.unitsToMeters;
            }
            ShowFullPeakStatsExInfo = config.Bind("2. Camera 相机", "Show Full PeakStatsEx Info 自由相机显示完整peakstatsex信息", false,
                "When enabled, F3 free camera no longer hides PeakStatsEx top stats (timer, height, fog/lava, etc.); when disabled it stays minimal.\n开启后，F3 自由相机模式下不再隐藏 PeakStatsEx 的计时、高度、雾/岩浆等顶部统计信息；关闭时保持精简显示。");

            // This binding comes after MigrateLogLanguage, so it reads the value that was copied
            // from the old section.
            LogLang = BindLogLanguage(config);
            NameFontSize = config.Bind(DisplaySection, "Name Font Size 名字字号", 12f, new ConfigDescription("Player name font size.\n玩家名称字号。", new AcceptableValueRange<float>(9f, 60f)));
            HeightFontSize = config.Bind(DisplaySection, "World Altitude Font Size 世界海拔字号", 13f, new ConfigDescription("World altitude font size.\n世界海拔字号。", new AcceptableValueRange<float>(9f, 60f)));
            OverlayOpacity = config.Bind(DisplaySection, "Marker Opacity 标记透明度", 0.7f, new ConfigDescription("Opacity of the overhead arrow marker; label text is controlled separately by \"Label Text Opacity\" and the two are not multiplied together.\n头顶箭头标记的不透明度；文字另由“标签文字透明度”独立控制，两者互不相乘。", new AcceptableValueRange<float>(0f, 1f)));
            LabelTextOpacity = config.Bind(DisplaySection, "Label Text Opacity 标签文字透明度", 0.8f, new ConfigDescription("Opacity of the overhead label text (including its shadow); independent from \"Marker Opacity\" (arrow) and applied absolutely.\n头顶标签文字（含文字阴影）的不透明度；与“标记透明度”（箭头）相互独立、绝对生效。", new AcceptableValueRange<float>(0f, 1f)));
            HeadArrowStyle = config.Bind(DisplaySection, "Head Arrow Style 头顶箭头样式", SpectatorArrowStyle.RoundedGlass, "RoundedGlass = rounded thick glass-filled arrow; OutlineGlass = outlined glass-filled arrow.\nRoundedGlass 为圆角粗箭头玻璃填充；OutlineGlass 为线框箭头玻璃填充。");

            // The next three checks replace particular stored values with the defaults bound
            // above: LeftBracket becomes Q, RightBracket becomes E, and a telescope multiplier of
            // about 10 becomes 5.
            if (PreviousPlayerKey.Value == KeyCode.LeftBracket)
            {
                PreviousPlayerKey.Value = KeyCode.Q;
            }
            if (NextPlayerKey.Value == KeyCode.RightBracket)
            {
                NextPlayerKey.Value = KeyCode.E;
            }
            // Mathf.Approximately is used instead of == because the value is a float.
            if (Mathf.Approximately(TelescopeMultiplier.Value, 10f))
            {
                TelescopeMultiplier.Value = 5f;
            }
        }
    }
}
