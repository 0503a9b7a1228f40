namespace ScreenVeil;

/// <summary>The camera's status lines that need numbers or names put in.</summary>
internal static class Words
{
    public static string CameraWatching(string camera, int others) => $"Watching with {camera}: " + others switch
    {
        0 => "no one else in view.",
        1 => "someone else is in view.",
        _ => $"{others} other people are in view.",
    };

    public static string CameraFailed(string problem)
        => "The camera couldn't be started" + (string.IsNullOrEmpty(problem) ? "." : $": {problem}");
}
