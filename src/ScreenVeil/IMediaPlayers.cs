namespace ScreenVeil;

/// <summary>Source of media sessions.</summary>
public interface IMediaPlayers
{
    /// <summary>
    /// May be empty when no media session is open.
    /// </summary>
    Task<IReadOnlyList<IMediaPlayer>> ListAsync();
}
