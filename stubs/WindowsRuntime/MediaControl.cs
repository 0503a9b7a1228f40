// Stand-in for the Windows Runtime's Windows.Media.Control, for builds off Windows: the media
// players are the lines of the file named by the environment variable SCREENVEIL_MEDIA, one
// player a line, each "Playing" or "Paused" (anything else counts as Stopped).

namespace Windows.Media.Control;

public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
{
    Closed,
    Opened,
    Changing,
    Stopped,
    Playing,
    Paused
}

public sealed class GlobalSystemMediaTransportControlsSessionManager
{
    private GlobalSystemMediaTransportControlsSessionManager() { }

    public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
        Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

    /// <summary>One session for each non-blank line of the file; none without the file.</summary>
    public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions()
    {
        var path = Environment.GetEnvironmentVariable("SCREENVEIL_MEDIA");
        var lines = string.IsNullOrEmpty(path) ? null : GlobalSystemMediaTransportControlsSession.ReadLines(path!);
        if (lines is null) return Array.Empty<GlobalSystemMediaTransportControlsSession>();
        return Enumerable.Range(0, lines.Length)
            .Where(i => lines[i].Trim().Length > 0)
            .Select(i => new GlobalSystemMediaTransportControlsSession(path!, i))
            .ToList();
    }
}

public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
{
    internal GlobalSystemMediaTransportControlsSessionPlaybackInfo(GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus) =>
        PlaybackStatus = playbackStatus;

    public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; }
}

public sealed class GlobalSystemMediaTransportControlsSession
{
    private readonly string _path;
    private readonly int _line;

    internal GlobalSystemMediaTransportControlsSession(string path, int line)
    {
        _path = path;
        _line = line;
    }

    /// <summary>The player's line as the file holds it now; Closed once the line is gone.</summary>
    public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
    {
        var lines = ReadLines(_path);
        var status = lines is null || _line >= lines.Length
            ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed
            : lines[_line].Trim().ToLowerInvariant() switch
            {
                "playing" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                "paused" => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                _ => GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped
            };
        return new GlobalSystemMediaTransportControlsSessionPlaybackInfo(status);
    }

    public Task<bool> TryPauseAsync() => Task.FromResult(Rewrite("Paused"));

    public Task<bool> TryPlayAsync() => Task.FromResult(Rewrite("Playing"));

    internal static string[]? ReadLines(string path)
    {
        try { return File.ReadAllLines(path); }
        catch (IOException) { return null; }
    }

    private bool Rewrite(string status)
    {
        var lines = ReadLines(_path);
        if (lines is null || _line >= lines.Length) return false;
        lines[_line] = status;
        File.WriteAllLines(_path, lines);
        return true;
    }
}
