// Stand-in for NAudio's NAudio.CoreAudioApi, for builds off Windows: the only audio device is
// a pair of speakers whose mute state is the file named by the environment variable
// SCREENVEIL_SPEAKERS, holding "muted" or "on". Without that file there is no audio device.

using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All
}

public enum Role
{
    Console,
    Multimedia,
    Communications
}

public sealed class MMDeviceEnumerator : IDisposable
{
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
    {
        if (dataFlow != DataFlow.Render) throw StandInSpeakers.NotFound();
        _ = StandInSpeakers.FilePath();
        return new MMDevice();
    }

    public MMDevice GetDevice(string id)
    {
        if (id != StandInSpeakers.Id) throw StandInSpeakers.NotFound();
        _ = StandInSpeakers.FilePath();
        return new MMDevice();
    }

    public void Dispose() { }
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice() { }

    public string ID => StandInSpeakers.Id;

    public AudioEndpointVolume AudioEndpointVolume { get; } = new();

    public void Dispose() { }
}

public sealed class AudioEndpointVolume
{
    internal AudioEndpointVolume() { }

    /// <summary>Read from and written to the speakers' file each time.</summary>
    public bool Mute
    {
        get => File.ReadAllText(StandInSpeakers.FilePath()).Trim().Equals("muted", StringComparison.OrdinalIgnoreCase);
        set => File.WriteAllText(StandInSpeakers.FilePath(), value ? "muted" : "on");
    }
}

internal static class StandInSpeakers
{
    public const string Id = "{0.0.0.00000000}.stand-in-speakers";

    /// <summary>The speakers' file; throws as Windows does for a missing device when there is none.</summary>
    public static string FilePath() =>
        Environment.GetEnvironmentVariable("SCREENVEIL_SPEAKERS") is { Length: > 0 } path && File.Exists(path)
            ? path
            : throw NotFound();

    /// <summary>E_NOTFOUND, "Element not found", as Windows reports a missing audio device.</summary>
    public static COMException NotFound() =>
        new("Element not found. (Exception from HRESULT: 0x80070490)", unchecked((int)0x80070490));
}
