namespace ScreenVeil;

/// <summary>
/// What the camera's frames mean for the veil, with no camera in it: the faces found in each frame
/// and its brightness go in, and out comes whether to blur, show or toggle the screens.
/// </summary>
public sealed class WatchJudge
{
    /// <summary>How long no other face must be seen before the screens are shown again.</summary>
    public const long GoneMs = 2000;
    /// <summary>How long the picture must stay dark before a covering counts.</summary>
    public const long CoveredMs = 500;
    /// <summary>Mean brightness below this is a covered camera.</summary>
    public const double DarkBelow = 16;

    private int _seenInRow;
    private long _lastSeenMs;
    private long? _darkSinceMs;
    private bool _toggledThisCover, _causedBlur;

    public string Sensitivity { get; set; } = ScreenVeil.Sensitivity.Maximum;
    public bool ShowAgain { get; set; }
    public bool CoverGesture { get; set; }

    /// <summary>Faces in the last frame beyond the user's own.</summary>
    public int OthersNow { get; private set; }

    public WatchDecision Frame(IReadOnlyList<FaceBox> boxes, double brightness, long nowMs, bool screensBlurred)
    {
        // The largest face is the user's; of the rest, only faces wide enough for the sensitivity count.
        var smallest = ScreenVeil.Sensitivity.SmallestFace(Sensitivity);
        OthersNow = boxes.OrderByDescending(b => b.Width * b.Height).Skip(1).Count(b => b.Width >= smallest);

        // A dark picture shows nothing, so it says nothing about who is there.
        if (brightness < DarkBelow)
        {
            _darkSinceMs ??= nowMs;
            if (!CoverGesture || _toggledThisCover || nowMs - _darkSinceMs < CoveredMs) return WatchDecision.None;
            _toggledThisCover = true;
            return WatchDecision.Toggle;
        }
        _darkSinceMs = null;
        _toggledThisCover = false;

        if (OthersNow > 0)
        {
            _seenInRow++;
            _lastSeenMs = nowMs;
        }
        else
        {
            _seenInRow = 0;
        }

        if (!screensBlurred && !_causedBlur && _seenInRow >= ScreenVeil.Sensitivity.FramesNeeded(Sensitivity))
        {
            _causedBlur = true;
            return WatchDecision.Blur;
        }
        if (screensBlurred && _causedBlur && ShowAgain && OthersNow == 0 && nowMs - _lastSeenMs >= GoneMs)
        {
            _causedBlur = false;
            return WatchDecision.Show;
        }
        return WatchDecision.None;
    }

    /// <summary>The screens were shown by something else, so this blur is no longer the judge's to lift.</summary>
    public void ScreensShownElsewhere() => _causedBlur = false;
}
