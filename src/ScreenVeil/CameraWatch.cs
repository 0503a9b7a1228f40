using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.FaceAnalysis;
using Windows.Storage.Streams;

namespace ScreenVeil;

/// <summary>
/// The camera's share of the watching. About every 160 ms a frame from the
/// camera is given to Windows' own face finder. The faces it finds and the
/// frame's brightness go to the judge, and the picture itself is not kept.
/// </summary>
internal sealed class CameraWatch : IDisposable
{
    private const int EveryMs = 160;
    private readonly SynchronizationContext _ui;
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    private FaceDetector? _detector;
    private int _busy, _generation;
    private volatile bool _screensBlurred;

    private readonly WatchJudge _judge = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Starting at -160 lets the very first frame count, since 0 - (-160) is already 160 ms.
    /// </summary>
    private long _last = -EveryMs;

    public string CameraName { get; private set; } = "";
    public string Problem { get; private set; } = "";

    public CameraWatch(SynchronizationContext ui) => _ui = ui;

    public event Action<WatchDecision>? Decided;
    public event Action? Changed;
    public State Now { get; private set; } = State.Off;
    public int Others => _judge.OthersNow;

    public enum State { Off, Starting, Watching, NoAccess, NoCamera, Unsupported, Failed }

    public string StatusText => Now switch
    {
        State.Starting => "Starting the camera…",
        State.Watching => Words.CameraWatching(CameraName, Others),
        State.NoAccess => "Windows isn't letting Screen Veil use the camera. Open Settings › Privacy & security › Camera and turn on \"Camera access\" and \"Let desktop apps access your camera\".",
        State.NoCamera => "No camera was found.",
        State.Unsupported => "This version of Windows has no face finder, so the camera can't be used.",
        State.Failed => Words.CameraFailed(Problem),
        _ => "Off"
    };

    /// Cameras present now, as id and name; empty if they can't be listed.
    public static async Task<IReadOnlyList<(string Id, string Name)>> CamerasAsync()
    {
        try
        {
            var found = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            return found.Select(d => (d.Id, d.Name)).ToList();
        }
        catch { return Array.Empty<(string, string)>(); }
    }

    /// <param name="cameraId">Which camera to use; empty takes whichever Windows offers.</param>
    public async Task StartAsync(string cameraId)
    {
        await StopAsync();
        // Each start takes a new number, and StopAsync and Dispose bump it too. Any await below
        // that finds a different number means a newer start or a stop came in meanwhile, so this
        // start gives up.
        int generation = ++_generation;
        Set(State.Starting);

        try
        {
            if (!FaceDetector.IsSupported)
            {
                Set(State.Unsupported);
                return;
            }
            _detector ??= await FaceDetector.CreateAsync();
            TrySmallestFace(_detector);

            // Take the colour camera asked for and, failing that, any other.
            var groups = await MediaFrameSourceGroup.FindAllAsync();
            (MediaFrameSourceGroup group, MediaFrameSourceInfo info)? chosen = null;
            foreach (var g in groups)
                foreach (var s in g.SourceInfos)
                    if (s.SourceKind == MediaFrameSourceKind.Color && chosen is null
                        && (cameraId.Length == 0 || string.Equals(s.DeviceInformation?.Id, cameraId, StringComparison.OrdinalIgnoreCase)))
                        chosen = (g, s);
            // This second pass is needed only when a camera was asked for by id and none of its
            // colour sources was found.
            if (chosen is null && cameraId.Length > 0)
                foreach (var g in groups)
                    foreach (var s in g.SourceInfos)
                        if (s.SourceKind == MediaFrameSourceKind.Color && chosen is null)
                            chosen = (g, s);
            // The camera search took time, and a stop or a later start may have happened during
            // it.
            if (generation != _generation) return;
            if (chosen is null) { Set(State.NoCamera); return; }

            // Shared first, so another program may keep using the camera;
            // exclusive only if that is refused.
            var capture = new MediaCapture();
            try { await capture.InitializeAsync(Settings(chosen.Value.group, MediaCaptureSharingMode.SharedReadOnly)); }
            catch (Exception ex) when (ex is not UnauthorizedAccessException)
            {
                capture.Dispose();
                capture = new MediaCapture();
                try { await capture.InitializeAsync(Settings(chosen.Value.group, MediaCaptureSharingMode.ExclusiveControl)); }
                catch { capture.Dispose(); throw; }
            }
            catch (UnauthorizedAccessException) { capture.Dispose(); throw; }
            // A capture set up for a start that is no longer current is thrown away here, so it
            // never takes the place of the newer one.
            if (generation != _generation) { capture.Dispose(); return; }
            _capture = capture;

            var source = capture.FrameSources[chosen.Value.info.Id];

            // Small frames. The face finder only needs faces, and a small frame
            // makes this almost nothing.
            await PreferSmallFormat(source);
            var reader = await capture.CreateFrameReaderAsync(source);
            if (generation != _generation) { reader.Dispose(); return; }
            _reader = reader;
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrame;
            var status = await reader.StartAsync();
            // A stop or a newer start during the start has stopped this reader already.
            if (generation != _generation) return;
            if (status != MediaFrameReaderStartStatus.Success)
            {
                Problem = status.ToString();
                // StopAsync sets Off, and the Set just after it replaces that with the real
                // reason.
                await StopAsync();
                Set(status == MediaFrameReaderStartStatus.DeviceNotAvailable ? State.NoCamera : State.Failed);
                return;
            }

            CameraName = chosen.Value.info.DeviceInformation?.Name ?? chosen.Value.group.DisplayName ?? "the camera";
            Set(State.Watching);
        }
        // A start that a stop or a newer start has replaced leaves the state and the camera to them.
        catch (Exception) when (generation != _generation) { }
        catch (UnauthorizedAccessException) { await StopAsync(); Set(State.NoAccess); }
        catch (Exception ex) { Problem = ex.Message; await StopAsync(); Set(State.Failed); }
    }

    private static MediaCaptureInitializationSettings Settings(MediaFrameSourceGroup group, MediaCaptureSharingMode sharing) => new()
    {
        SourceGroup = group,
        SharingMode = sharing,
        StreamingCaptureMode = StreamingCaptureMode.Video,
        MemoryPreference = MediaCaptureMemoryPreference.Cpu
    };

    /// <summary>The format nearest 640 wide, from those between 320 and 1280 wide.</summary>
    private static async Task PreferSmallFormat(MediaFrameSource source)
    {
        if (source.Info.MediaStreamType is not (MediaStreamType.VideoPreview or MediaStreamType.VideoRecord)) return;
        try
        {
            var chosen = source.SupportedFormats
                .Where(f => f.VideoFormat is not null && f.VideoFormat.Width >= 320 && f.VideoFormat.Width <= 1280)
                .OrderBy(f => Math.Abs((int)f.VideoFormat!.Width - 640))
                .FirstOrDefault();
            if (chosen is not null && chosen != source.CurrentFormat)
                await source.SetFormatAsync(chosen);
        }
        catch { }
    }

    /// <summary>Detect faces down to 24 pixels, so one farther away still counts.</summary>
    private static void TrySmallestFace(FaceDetector d)
    {
        try
        {
            // The size is only ever lowered, never raised.
            if (d.MinDetectableFaceSize.Width > 24)
                d.MinDetectableFaceSize = new BitmapSize { Width = 24, Height = 24 };
        }
        catch { }
    }

    // ---------------------------------------------------------------- analysis

    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        long now = _clock.ElapsedMilliseconds;
        if (now - _last < EveryMs) return;
        // Only one frame is analysed at a time. A frame that comes while the last one is still
        // being analysed is dropped, not queued, so slow face finding can never build a backlog.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        // The time is stamped only after the busy check has passed, so a dropped frame does not
        // push the next analysis a further 160 ms away.
        _last = now;
        _ = Analyse(sender, now);
    }

    private async Task Analyse(MediaFrameReader reader, long now)
    {
        try
        {
            using var reference = reader.TryAcquireLatestFrame();
            var bitmap = reference?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null || _detector is null) return;

            // Grey for both the face finder and the brightness.
            using var gray = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Gray8);

            double average = Brightness(gray);
            var faces = await _detector.DetectFacesAsync(gray);

            double w = gray.PixelWidth, h = gray.PixelHeight;
            // The boxes are given as fractions of the frame. For example, a box 64 wide in a 640
            // wide frame becomes 0.1, so the judge does not depend on which format was picked.
            var boxes = faces.Select(f => new FaceBox(f.FaceBox.X / w, f.FaceBox.Y / h, f.FaceBox.Width / w, f.FaceBox.Height / h)).ToList();

            // The count is read before the frame is judged, so Changed is posted only when the
            // number of others actually changes.
            int beforeOthers = _judge.OthersNow;
            var decision = _judge.Frame(boxes, average, now, _screensBlurred);
            // Posting to the UI context means the handlers never run on the camera's thread.
            if (decision != WatchDecision.None) _ui.Post(_ => Decided?.Invoke(decision), null);
            if (beforeOthers != _judge.OthersNow) _ui.Post(_ => Changed?.Invoke(), null);
        }
        catch { }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Mean brightness, from every sixteenth byte.</summary>
    private static double Brightness(SoftwareBitmap gray)
    {
        // Every sixteenth byte rather than every byte. The mean is all the
        // judge needs.
        int size;
        using (var view = gray.LockBuffer(BitmapBufferAccessMode.Read))
        {
            var plane = view.GetPlaneDescription(0);
            // The stride may be wider than the pixel width, so the padding bytes are sampled too.
            // For example, 640×480 with a stride of 640 gives 307200 bytes and 19200 samples.
            size = plane.Stride * plane.Height;
        }
        // 128 is mid-grey, used when there is nothing to measure.
        if (size <= 0) return 128;

        var storage = new Windows.Storage.Streams.Buffer((uint)size);
        gray.CopyToBuffer(storage);
        var bytes = storage.ToArray();

        long total = 0;
        int taken = 0;
        for (int i = 0; i < bytes.Length; i += 16) { total += bytes[i]; taken++; }
        return taken == 0 ? 128 : (double)total / taken;
    }

    // ------------------------------------------------------------------ stop

    public async Task StopAsync()
    {
        // Bumping the number first makes a start still in progress give up at its next check.
        _generation++;
        // The fields are cleared before any await, so a start running at the same time never sees
        // a reader or capture that is half stopped.
        var reader = _reader;
        var capture = _capture;
        _reader = null;
        _capture = null;
        if (reader is not null)
        {
            try
            {
                reader.FrameArrived -= OnFrame;
                await reader.StopAsync();
                reader.Dispose();
            }
            catch { }
        }
        try { capture?.Dispose(); } catch { }
        // Set is skipped when already off, so a repeated stop posts no needless Changed.
        if (Now != State.Off) Set(State.Off);
    }

    private void Set(State s)
    {
        Now = s;
        _ui.Post(_ => Changed?.Invoke(), null);
    }

    public void Configure(string sensitivity, bool showAgain, bool cover)
    {
        _judge.Sensitivity = sensitivity;
        _judge.ShowAgain = showAgain;
        _judge.CoverGesture = cover;
    }

    /// <summary>Tells the judge whether the screens are blurred; once they are shown
    /// again, the judge is told so.</summary>
    public void ScreensBlurred(bool blurred)
    {
        _screensBlurred = blurred;
        // Only a change to shown is passed on to the judge; a change to blurred is just recorded
        // for the next frame.
        if (!blurred) _judge.ScreensShownElsewhere();
    }

    public void Dispose()
    {
        _generation++;
        try { _reader?.Dispose(); } catch { }
        try { _capture?.Dispose(); } catch { }
        _reader = null;
        _capture = null;
    }
}
