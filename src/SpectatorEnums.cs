namespace PeakSpectatorMode
{
    /// <summary>
    /// Auto comes first because L10n falls back to default(LogLanguage) and follows the game's
    /// language.
    /// </summary>
    internal enum LogLanguage
    {
        Auto,
        English,
        Chinese,
    }

    internal enum SpectatorArrowStyle
    {
        RoundedGlass,
        OutlineGlass,
    }

    /// <summary>
    /// The Cycle Label Mode steps: name + arrow (All, also read as PositionOnly), name only, then
    /// all hidden.
    /// </summary>
    internal enum OverlayCycleState
    {
        All = 0,
        PositionOnly = 0,
        NameOnly = 1,
        None = 2,
    }
}
