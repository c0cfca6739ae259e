/*
 * Chooses between paired English and Chinese strings: on-screen text follows the game's language,
 * while log text follows the LogLang setting and falls back to the game's language.
 */
namespace PeakSpectatorMode;

internal static class L10n
{
    internal static bool GameIsChinese
    {
        get
        {
            var lang = LocalizedText.CURRENT_LANGUAGE;
            return lang == LocalizedText.Language.SimplifiedChinese || lang == LocalizedText.Language.TraditionalChinese;
        }
    }

    internal static bool UseChineseForLogs
    {
        get
        {
            // A null config entry yields default(LogLanguage), which is matched like any other
            // value.
            switch (Configuration.LogLang?.Value ?? default(LogLanguage))
            {
                case LogLanguage.English: return false;
                case LogLanguage.Chinese: return true;
                // Both Simplified and Traditional Chinese get the same zh text.
                default: return GameIsChinese;
            }
        }
    }

    internal static string Game(string en, string zh) => GameIsChinese ? zh : en;

    /// <summary>
    /// When Plugin.Log is null the message is dropped without error.
    /// </summary>
    internal static void LogInfo(string en, string zh) => Plugin.Log?.LogInfo(UseChineseForLogs ? zh : en);
    internal static void LogWarning(string en, string zh) => Plugin.Log?.LogWarning(UseChineseForLogs ? zh : en);
    internal static void LogError(string en, string zh) => Plugin.Log?.LogError(UseChineseForLogs ? zh : en);
    internal static void LogDebug(string en, string zh) => Plugin.Log?.LogDebug(UseChineseForLogs ? zh : en);
}
