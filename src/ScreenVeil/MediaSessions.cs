using Windows.Media.Control;

namespace ScreenVeil;

/// <summary>The media sessions Windows knows of, whichever app plays them.</summary>
internal sealed class MediaSessions : IMediaPlayers
{
    public async Task<IReadOnlyList<IMediaPlayer>> ListAsync()
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        return manager.GetSessions().Select(s => (IMediaPlayer)new Player(s)).ToList();
    }

    public static PlayerState StateOf(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) => status switch
    {
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => PlayerState.Playing,
        GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => PlayerState.Paused,
        _ => PlayerState.Other,
    };

    private sealed class Player(GlobalSystemMediaTransportControlsSession session) : IMediaPlayer
    {
        public PlayerState State => StateOf(session.GetPlaybackInfo().PlaybackStatus);

        public async Task<bool> PauseAsync() => await session.TryPauseAsync();

        public async Task<bool> PlayAsync() => await session.TryPlayAsync();
    }
}
