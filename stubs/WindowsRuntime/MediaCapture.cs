// Stand-in for the Windows Runtime's Windows.Media.Capture, for builds off Windows:
// opens the stand-in camera (see StandInCamera) and makes frame readers for its source.

using Windows.Media.Capture.Frames;

namespace Windows.Media.Capture;

public enum MediaCaptureSharingMode
{
    SharedReadOnly,
    ExclusiveControl
}

public enum StreamingCaptureMode
{
    AudioAndVideo,
    Audio,
    Video
}

public enum MediaCaptureMemoryPreference
{
    Auto,
    Cpu
}

public sealed class MediaCaptureInitializationSettings
{
    public MediaFrameSourceGroup? SourceGroup { get; set; }
    public MediaCaptureSharingMode SharingMode { get; set; }
    public StreamingCaptureMode StreamingCaptureMode { get; set; }
    public MediaCaptureMemoryPreference MemoryPreference { get; set; }
}

public sealed class MediaCapture : IDisposable
{
    private readonly List<MediaFrameReader> _readers = new();

    public IReadOnlyDictionary<string, MediaFrameSource> FrameSources { get; private set; } =
        new Dictionary<string, MediaFrameSource>();

    /// <summary>Opens the settings' source group, or without one the first camera found.</summary>
    public async Task InitializeAsync(MediaCaptureInitializationSettings settings)
    {
        var group = settings.SourceGroup
            ?? (await MediaFrameSourceGroup.FindAllAsync()).FirstOrDefault()
            ?? throw new InvalidOperationException("No capture devices are available.");
        FrameSources = group.SourceInfos.ToDictionary(info => info.Id, info => new MediaFrameSource(info));
    }

    public Task<MediaFrameReader> CreateFrameReaderAsync(MediaFrameSource inputSource)
    {
        if (!FrameSources.Values.Contains(inputSource))
            throw new ArgumentException("The source doesn't belong to this capture.", nameof(inputSource));
        var reader = new MediaFrameReader();
        lock (_readers) _readers.Add(reader);
        return Task.FromResult(reader);
    }

    /// <summary>Closing the capture stops its readers too.</summary>
    public void Dispose()
    {
        lock (_readers)
        {
            foreach (var reader in _readers) reader.Dispose();
            _readers.Clear();
        }
    }
}
