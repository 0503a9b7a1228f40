namespace ScreenVeil;

/// <summary>What a media session was doing — enough for the app's decision, no more.</summary>
public enum PlayerState
{
    /// <summary>
    /// Anything not clearly playing or paused falls into Other.
    /// </summary>
    Playing,
    Paused,
    Other
}
