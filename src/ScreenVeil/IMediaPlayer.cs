namespace ScreenVeil;

/// <summary>A media session that Windows reports.</summary>
public interface IMediaPlayer
{
    /// <summary>
    /// Read once per decision; it may change after it is read.
    /// </summary>
    PlayerState State { get; }

    /// <summary>
    /// The bool reports whether the session accepted the request.
    /// </summary>
    Task<bool> PauseAsync();

    Task<bool> PlayAsync();
}
