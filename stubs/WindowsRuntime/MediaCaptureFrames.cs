// Stand-in for the Windows Runtime's Windows.Media.Capture.Frames, for builds off Windows:
// one source group with one colour source while the stand-in camera is present (see
// StandInCamera), and a frame reader that raises FrameArrived about every 100 ms.

using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Capture.Frames;

/// <summary>
/// Imitates frame capture from a single picture file. FindAllAsync gives one group with one colour
/// source, and only while StandInCamera is present. Unlike the Windows Runtime, the reader raises
/// FrameArrived from a timer about every 100 ms, and TryAcquireLatestFrame decodes the picture
/// afresh on each call.
/// </summary>
public enum MediaFrameSourceKind
{
    Custom,
    Color,
    Infrared,
    Depth
}

public enum MediaStreamType
{
    VideoPreview,
    VideoRecord,
    Audio,
    Photo
}

public enum MediaFrameReaderAcquisitionMode
{
    Realtime,
    Buffered
}

public enum MediaFrameReaderStartStatus
{
    Success,
    UnknownFailure,
    DeviceNotAvailable,
    OutputFormatNotSupported,
    ExclusiveControlNotAvailable
}

public sealed class MediaFrameSourceGroup
{
    private MediaFrameSourceGroup(string displayName, IReadOnlyList<MediaFrameSourceInfo> sourceInfos)
    {
        DisplayName = displayName;
        SourceInfos = sourceInfos;
    }

    public string DisplayName { get; }
    public IReadOnlyList<MediaFrameSourceInfo> SourceInfos { get; }

    public static Task<IReadOnlyList<MediaFrameSourceGroup>> FindAllAsync()
    {
        if (!StandInCamera.Present)
            return Task.FromResult<IReadOnlyList<MediaFrameSourceGroup>>(Array.Empty<MediaFrameSourceGroup>());
        var device = StandInCamera.Device();
        var source = new MediaFrameSourceInfo(StandInCamera.SourceId, MediaFrameSourceKind.Color, MediaStreamType.VideoPreview, device);
        return Task.FromResult<IReadOnlyList<MediaFrameSourceGroup>>(new[] { new MediaFrameSourceGroup(device.Name, new[] { source }) });
    }
}

public sealed class MediaFrameSourceInfo
{
    internal MediaFrameSourceInfo(string id, MediaFrameSourceKind sourceKind, MediaStreamType mediaStreamType, DeviceInformation? deviceInformation)
    {
        Id = id;
        SourceKind = sourceKind;
        MediaStreamType = mediaStreamType;
        DeviceInformation = deviceInformation;
    }

    public string Id { get; }
    public MediaFrameSourceKind SourceKind { get; }
    public MediaStreamType MediaStreamType { get; }
    public DeviceInformation? DeviceInformation { get; }
}

public sealed class VideoMediaFrameFormat
{
    internal VideoMediaFrameFormat(uint width, uint height)
    {
        Width = width;
        Height = height;
    }

    public uint Width { get; }
    public uint Height { get; }
}

public sealed class MediaFrameFormat
{
    internal MediaFrameFormat(VideoMediaFrameFormat videoFormat) => VideoFormat = videoFormat;

    public VideoMediaFrameFormat VideoFormat { get; }
}

public sealed class MediaFrameSource
{
    /// <summary>The one format offered is the picture's size when the source is opened; none
    /// if the picture can't be read then. Frames always come at the picture's own size.</summary>
    internal MediaFrameSource(MediaFrameSourceInfo info)
    {
        Info = info;
        using var picture = StandInCamera.TakePicture();
        SupportedFormats = picture is null
            ? Array.Empty<MediaFrameFormat>()
            : new[] { new MediaFrameFormat(new VideoMediaFrameFormat((uint)picture.PixelWidth, (uint)picture.PixelHeight)) };
        CurrentFormat = SupportedFormats.FirstOrDefault();
    }

    public MediaFrameSourceInfo Info { get; }
    public IReadOnlyList<MediaFrameFormat> SupportedFormats { get; }
    public MediaFrameFormat? CurrentFormat { get; private set; }

    public Task SetFormatAsync(MediaFrameFormat format)
    {
        if (!SupportedFormats.Contains(format))
            throw new ArgumentException("The format isn't one this source supports.", nameof(format));
        CurrentFormat = format;
        return Task.CompletedTask;
    }
}

public sealed class MediaFrameArrivedEventArgs
{
    internal MediaFrameArrivedEventArgs() { }
}

public sealed class VideoMediaFrame
{
    internal VideoMediaFrame(SoftwareBitmap softwareBitmap) => SoftwareBitmap = softwareBitmap;

    public SoftwareBitmap? SoftwareBitmap { get; }
}

public sealed class MediaFrameReference : IDisposable
{
    internal MediaFrameReference(VideoMediaFrame videoMediaFrame) => VideoMediaFrame = videoMediaFrame;

    public VideoMediaFrame? VideoMediaFrame { get; }

    public void Dispose() => VideoMediaFrame?.SoftwareBitmap?.Dispose();
}

public sealed class MediaFrameReader : IDisposable
{
    private const int EveryMs = 100;
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;
    private int _raising;

    internal MediaFrameReader() { }

    /// <summary>
    /// AcquisitionMode is stored but ignored by this stub.
    /// </summary>
    public MediaFrameReaderAcquisitionMode AcquisitionMode { get; set; }

    public event TypedEventHandler<MediaFrameReader, MediaFrameArrivedEventArgs>? FrameArrived;

    public Task<MediaFrameReaderStartStatus> StartAsync()
    {
        if (!StandInCamera.Present) return Task.FromResult(MediaFrameReaderStartStatus.DeviceNotAvailable);
        lock (_gate) _timer ??= new System.Threading.Timer(_ => Tick(), null, EveryMs, EveryMs);
        return Task.FromResult(MediaFrameReaderStartStatus.Success);
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>The picture as the file holds it now; null when stopped or unreadable.</summary>
    public MediaFrameReference? TryAcquireLatestFrame()
    {
        lock (_gate)
            if (_timer is null) return null;
        // Each call decodes the file again rather than handing back the frame that was signalled,
        // so two calls in a row can give different pictures.
        var picture = StandInCamera.TakePicture();
        return picture is null ? null : new MediaFrameReference(new VideoMediaFrame(picture));
    }

    public void Dispose() => StopAsync();

    private void Tick()
    {
        lock (_gate)
            if (_timer is null) return;
        // A tick that comes while handlers still run for the last one is skipped, so
        // FrameArrived is never raised twice at once.
        if (Interlocked.Exchange(ref _raising, 1) == 1) return;
        try { FrameArrived?.Invoke(this, new MediaFrameArrivedEventArgs()); }
        finally { Interlocked.Exchange(ref _raising, 0); }
    }
}
