namespace ScreenVeil;

/// A monitor as the veil sees it, identified by Key. Bounds are the full monitor; Work is the
/// working area of that monitor.
internal sealed record ScreenInfo(string Key, PixelRect Bounds, PixelRect Work, int Dpi, bool Primary)
{
    /// Pixels needed to hold this logical size on this monitor.
    public int Px(int logical) => VeilLook.Scale(logical, Dpi);
}
