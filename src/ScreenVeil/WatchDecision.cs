namespace ScreenVeil;

/// <summary>What the watcher decided.</summary>
public enum WatchDecision
{
    /// <summary>
    /// None leaves the mask as it is.
    /// </summary>
    None,

    Blur,

    Show,

    Toggle
}
