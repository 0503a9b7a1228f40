using System;
using System.Collections.Generic;
namespace ScreenVeil;
/// <summary>Which sounds the veil silences when it goes up in front of you.</summary>
public readonly record struct SoundChoices(bool Mute, bool Pause, bool PlayAgain);
/// <summary>Whether sound handling applies to a blur, by what caused it: a blur the camera caused
/// leaves sound alone.</summary>
public static class SoundRules
{
    /// <summary>
    /// The match ignores case, and anything other than "camera", null included, counts as applying.
    /// </summary>
    public static bool Applies(string how) => !string.Equals(how, "camera", System.StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Quiets everything the screen says while a veil is the thing hiding it: mutes the default speakers
/// and pauses whatever media sessions are playing regardless of which app owns them, then lets it
/// back when the picture comes back clean and remembers which device it muted across a crash or
/// restart. The Windows seams sit behind interfaces and every change is serialized off the caller
/// thread, so the decisions here test without the real audio or media APIs.
/// </summary>
public sealed class BlurSound
{
    private readonly ISoundMute _mute;
    private readonly IMediaPlayers _players;
    private string? _mutedDevice;
    private List<IMediaPlayer> _paused = new();
    private bool _handling;
    private readonly object _gate = new();
    private System.Threading.Tasks.Task _tail = System.Threading.Tasks.Task.CompletedTask;
    public BlurSound(ISoundMute mute, IMediaPlayers players) { _mute = mute; _players = players; }
    /// <summary>Fired (on the thread doing the work) whenever the device it had to mute changes —
    /// to a name when it takes one, to null once it has given it back.</summary>
    public event System.Action<string?>? MutedDeviceChanged;
    /// <summary>The device this turned off and has not given back, for the app to keep across crashes.</summary>
    public string? MutedDevice => _mutedDevice;
    /// <summary>Waits until every change already asked for has been made.</summary>
    public System.Threading.Tasks.Task WhenIdle() { lock (_gate) return _tail; }
    /// <summary>The veil has just blurred. Silences what the user chose, if sound handling applies.</summary>
    public void Blurred(SoundChoices choices, string how)
    {
        // A camera blur, or one with neither Mute nor Pause chosen, queues nothing, so _handling
        // stays false and the matching Shown is a no-op.
        if (!SoundRules.Applies(how) || (!choices.Mute && !choices.Pause)) return;
        Enqueue(() => DoBlurred(choices));
    }
    /// <summary>The veil has just lifted. Restores the muted device and resumes what this paused.</summary>
    public void Shown(bool playAgain) => Enqueue(() => DoShown(playAgain));
    /// <summary>Puts back a device a previous run left muted, when that run died before it could.</summary>
    public void Recover(string mutedDevice)
    {
        if (string.IsNullOrEmpty(mutedDevice)) return;
        // Recovery goes through the same chain, so it is ordered with any blur or show asked for
        // after it.
        Enqueue(() => { Safely(() => _mute.Unmute(mutedDevice)); return System.Threading.Tasks.Task.CompletedTask; });
    }
    private void Enqueue(System.Func<System.Threading.Tasks.Task> step)
    {
        // Steps chain onto _tail under the lock, so they run one at a time in call order. Unwrap
        // makes _tail finish when the async step finishes, not when it first yields. The catch
        // keeps one failed step from breaking every later one in the chain.
        lock (_gate)
            _tail = _tail.ContinueWith(async _ =>
            {
                try { await step().ConfigureAwait(false); }
                catch (System.Exception) { /* best-effort: sound must never take the blur with it */ }
            }, System.Threading.Tasks.TaskScheduler.Default).Unwrap();
    }
    private async System.Threading.Tasks.Task DoBlurred(SoundChoices choices)
    {
        // DoBlurred, DoShown and the Recover step only run on the chain, one after another, so
        // _handling, _mutedDevice and _paused need no lock of their own.
        if (_handling) return;                 // one veil's worth of state; a second blur adds nothing
        _handling = true;
        if (choices.Mute)
        {
            string? device = null;
            try { device = _mute.MuteIfOn(); } catch (System.Exception) { }
            // The device is recorded and reported only when MuteIfOn returns a name. A failed or
            // null answer leaves nothing to unmute later.
            if (device != null) { _mutedDevice = device; Safely(() => MutedDeviceChanged?.Invoke(device)); }
        }
        if (choices.Pause)
        {
            IReadOnlyList<IMediaPlayer> all = System.Array.Empty<IMediaPlayer>();
            try { all = await _players.ListAsync().ConfigureAwait(false); } catch (System.Exception) { }
            var paused = new List<IMediaPlayer>();
            foreach (var p in all)
            {
                try { if (p.State == PlayerState.Playing && await p.PauseAsync().ConfigureAwait(false)) paused.Add(p); }
                catch (System.Exception) { }
            }
            // The list is replaced, not added to, and holds only players this call actually
            // paused.
            _paused = paused;
        }
    }
    private async System.Threading.Tasks.Task DoShown(bool playAgain)
    {
        // A Shown with no Blurred before it does nothing. A camera blur or a repeated Shown
        // therefore never unmutes a device or resumes a player this did not touch.
        if (!_handling) return;
        _handling = false;
        string? muted = _mutedDevice;
        if (muted != null) { _mutedDevice = null; Safely(() => _mute.Unmute(muted)); Safely(() => MutedDeviceChanged?.Invoke(null)); }
        // The list is swapped out before the playAgain check, so paused players are forgotten even
        // when they are not resumed. A later Shown cannot resume them.
        List<IMediaPlayer> toResume = _paused;
        _paused = new List<IMediaPlayer>();
        if (!playAgain) return;
        foreach (var p in toResume)
        {
            // Only players still paused are resumed. One the user has started or closed meanwhile
            // is left as it is.
            try { if (p.State == PlayerState.Paused) await p.PlayAsync().ConfigureAwait(false); }
            catch (System.Exception) { }
        }
    }
    /// <summary>
    /// Exceptions from an unmute or from event handlers are swallowed so the rest of the step still
    /// runs.
    /// </summary>
    private static void Safely(System.Action step) { try { step(); } catch (System.Exception) { } }
}
/// <summary>The two shortcuts, as Windows names them: modifier flags and a virtual-key code.</summary>
public static class VeilKeys
{
    /// <summary>
    /// ModNoRepeat is not read by Describe or Usable.
    /// </summary>
    public const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, ModWin = 0x0008, ModNoRepeat = 0x4000;
    /// <summary>The stock pair a fresh install starts with: Ctrl+Alt+B and Ctrl+Escape.</summary>
    public const uint ToggleModifiers = ModControl | ModAlt;
    public const uint ToggleKey = 0x42;     // B / b
    public const uint EscapeKey = 0x1B;     // Esc
    /// <summary>Reads a combination back as text.</summary>
    public static string Describe(uint modifiers, uint virtualKey)
    {
        var parts = new List<string>();
        if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
        if ((modifiers & ModAlt) != 0) parts.Add("Alt");
        if ((modifiers & ModShift) != 0) parts.Add("Shift");
        if ((modifiers & ModWin) != 0) parts.Add("Windows");
        parts.Add(virtualKey switch
        {
            >= 0x30 and <= 0x39 => ((char)virtualKey).ToString(),       // 0-9
            >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),       // A-Z are their own codes
            >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x70 + 1),       // F1-F24
            0xC0 => "`",
            EscapeKey => "Esc",
            0x20 => "Space",
            _ => $"key {virtualKey}",
        });
        return string.Join("+", parts);
    }
    /// <summary>Needs at least one of Ctrl, Alt or Windows, and a key that takes one by itself (a
    /// function key, a letter or digit, the backtick, Space). Shift alone is not enough.</summary>
    public static bool Usable(uint modifiers, uint virtualKey)
        => (modifiers & (ModAlt | ModControl | ModWin)) != 0 && (
            virtualKey is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x70 and <= 0x87 or 0xC0 or 0x20);
}
/// <summary>The four veils, with their titles and tints.</summary>
public static class Looks
{
    public const string Dark = "dark", Light = "light", Clear = "clear", Solid = "solid";
    public static readonly IReadOnlyList<string> All = new[] { Dark, Light, Clear, Solid };
    /// <summary>
    /// Matching is exact and case-sensitive, so "Light", null or any unknown value becomes Dark.
    /// </summary>
    public static string Normalize(string? look) => look == Light || look == Clear || look == Solid ? look : Dark;
    public static string Title(string? look) => Normalize(look) switch
    {
        Light => "Light glass",
        Clear => "Blur only",
        Solid => "Solid cover",
        _ => "Dark glass",
    };
    /// <summary>ARGB wash over the blur. Blur-only is a whisper of black.</summary>
    public static uint Tint(string? look) => Normalize(look) switch
    {
        Light => 0xA6F4F5F8,
        Clear => 0x0F000000,
        Solid => VeilLook.Solid,
        _ => VeilLook.Tint,
    };
}
/// <summary>Which screens a blur covers.</summary>
public static class Scopes
{
    public const string All = "all", Own = "own", Chosen = "chosen";
    /// <summary>
    /// Unknown values cover every screen.
    /// </summary>
    public static string Normalize(string? scope) => scope == Own || scope == Chosen ? scope : All;
    public static string Title(string? scope) => Normalize(scope) switch
    {
        Own => "Only the screen I'm using",
        Chosen => "Screens I choose",
        _ => "All screens together",
    };
    /// <summary>
    /// The screen names a scope resolves to right now. Names, not handles, so it tests on any box.
    /// "own" with no matching pointer screen falls back to the first screen, and "chosen" with
    /// nothing still connected falls back to every screen; only no screens at all gives an empty answer.
    /// </summary>
    public static IReadOnlyList<string> Pick(string? scope, IReadOnlyList<string> screens, string? pointerScreen, IEnumerable<string>? chosen)
    {
        if (screens.Count == 0) return System.Array.Empty<string>();
        switch (Normalize(scope))
        {
            case Own:
                foreach (var s in screens)
                    if (System.StringComparer.OrdinalIgnoreCase.Equals(s, pointerScreen)) return new[] { s };
                return new[] { screens[0] };
            case Chosen:
                // Duplicate or differently cased chosen names collapse to one entry, and the
                // screen order follows screens, not chosen.
                var want = new HashSet<string>(chosen ?? System.Array.Empty<string>(), System.StringComparer.OrdinalIgnoreCase);
                var picked = new List<string>();
                foreach (var s in screens) if (want.Contains(s)) picked.Add(s);
                // When none of the chosen names is still connected, every screen is covered rather
                // than none.
                return picked.Count > 0 ? picked : screens;
            default:
                return screens;
        }
    }
}
/// <summary>How hard the veil bites, 10-200.</summary>
public static class Strength
{
    public const int Min = 10, Max = 200, Default = 70;
    public static int Clamp(int strength) => System.Math.Clamp(strength, Min, Max);
    /// <summary>The first layer reaches full at the default and above; past the default the second
    /// layer rises until it is full at the maximum.</summary>
    public static byte FirstLayer(int strength) => (byte)System.Math.Round(255 * System.Math.Min(1.0, Clamp(strength) / (double)Default));
    /// <summary>
    /// Strength 135 gives 255 * 65 / 130 = 127.5, then 128. At 200 it is 255, and at 70 or below it
    /// is 0.
    /// </summary>
    public static byte SecondLayer(int strength) { int s = Clamp(strength); return s <= Default ? (byte)0 : (byte)System.Math.Round(255 * (s - Default) / (double)(Max - Default)); }
}
/// <summary>How big the chip is.</summary>
public static class ButtonSizes
{
    /// <summary>
    /// Clamping keeps the Diameters index in 0..2 for any int.
    /// </summary>
    public static int Normalize(int size) => System.Math.Clamp(size, 0, 2);
    public static int Diameter(int size) => Diameters[Normalize(size)];
    public static string Title(int size) => Normalize(size) switch { 0 => "Small", 2 => "Large", _ => "Medium" };
    /// <summary>How solid the chip draws while idle, as a percentage kept between 20 and 100.</summary>
    public static int ClampIdle(int percent) => System.Math.Clamp(percent, 20, 100);
    private static readonly int[] Diameters = { 36, 44, 54 };
}
/// <summary>
/// How eagerly another face is read as someone looking: how many frames must agree before the
/// screens go dark, and the smallest face that counts.
/// </summary>
public static class Sensitivity
{
    public const string Maximum = "maximum", Balanced = "balanced", Strict = "strict";
    /// <summary>
    /// Unknown or differently cased values fall to Maximum, the most eager setting.
    /// </summary>
    public static string Normalize(string? s) => s == Balanced || s == Strict ? s : Maximum;
    public static string Title(string? s) => Normalize(s) switch
    {
        Balanced => "Balanced",
        Strict => "Strict",
        _ => "Maximum",
    };
    public static string Detail(string? s) => Normalize(s) switch
    {
        Balanced => "A face that stays in view a little longer, a bit nearer. Blurs in about a quarter of a second.",
        Strict => "Only a clear face that stays in view. Blurs in about half a second.",
        _ => "Any other face, even small or far off. Blurs in about a sixth of a second.",
    };
    /// <summary>How many frames must see the face before the veil goes up.</summary>
    public static int FramesNeeded(string? s) => Normalize(s) switch
    {
        Balanced => 2,
        Strict => 3,
        _ => 1,
    };
    /// <summary>The smallest face that counts, as a fraction.</summary>
    public static double SmallestFace(string? s) => Normalize(s) switch
    {
        Balanced => 0.09,
        Strict => 0.14,
        _ => 0.05,
    };
}
public readonly record struct PixelPoint(int X, int Y);
public readonly record struct PixelRect(int Left, int Top, int Width, int Height)
{
    public int Right => Left + Width;
    public int Bottom => Top + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public PixelPoint Center => new(Left + Width / 2, Top + Height / 2);
    public static PixelRect FromEdges(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);
    /// <summary>The same rectangle pulled in on every side.</summary>
    public PixelRect Inset(int by) => new(Left + by, Top + by, System.Math.Max(0, Width - 2 * by), System.Math.Max(0, Height - 2 * by));
    /// <summary>
    /// Right and Bottom are exclusive.
    /// </summary>
    public bool Contains(PixelPoint p) => p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;
}
/// <summary>Where the chip rests: which edge it is stuck to, and how far up or down it stands inside
/// the work area. These survive the chip growing or shrinking, since the side is a bit rather than a
/// pixel position.</summary>
public sealed class ButtonSpot
{
    /// <summary>The spot before anything has ever been dragged: the right edge, a little below halfway down.</summary>
    public static ButtonSpot Default => new() { Side = 1, Down = 0.62 };
    /// <summary>0 is the left edge, 1 the right.</summary>
    public double Side { get; set; } = 1;
    /// <summary>0 is the top edge, 1 the bottom; the chip's own height is taken off before this applies.</summary>
    public double Down { get; set; } = 0.62;
    public ButtonSpot Normalized()
    {
        return new ButtonSpot
        {
            Side = double.IsFinite(Side) && Side < 0.5 ? 0 : 1,
            Down = double.IsFinite(Down) ? Math.Clamp(Down, 0, 1) : 0.62,
        };
    }
}
/// <summary>The geometry of the chip, with no UI in it so it tests without a screen: where a size and
/// a spot put the chip's top-left, which edge that is, how a remembered spot survives a resize or a
/// changed work area, when a press is a drag rather than a click, and the glide back.</summary>
public static class ButtonPlacement
{
    /// <summary>Where the chip's top-left sits for a given size and spot inside a work area.</summary>
    public static PixelPoint Place(PixelRect area, int size, ButtonSpot spot)
    {
        var s = spot.Normalized();
        int left = s.Side < 0.5 ? area.Left : area.Right - size;
        // The chip's height is taken off first so Down = 1 rests on the bottom edge. With height
        // 1000, size 44 and Down 0.62: 956 * 0.62 = 592.72, so top = area.Top + 593.
        int top = area.Top + (int)Math.Round(s.Down * Math.Max(0, area.Height - size), MidpointRounding.AwayFromZero);
        return new PixelPoint(left, top);
    }
    /// <summary>
    /// A chip dropped anywhere settles on the edge nearer its centre, kept inside the work area
    /// vertically, and reads back as the spot it ended at.
    /// </summary>
    public static (PixelPoint LeftTop, ButtonSpot Spot) Settle(PixelRect area, int size, PixelPoint topLeft)
    {
        // The centre is clamped into the area, so a chip dropped partly off screen still picks a
        // side.
        double centre = Math.Min(Math.Max(topLeft.X + size / 2.0, area.Left), area.Right);
        bool onLeft = centre < area.Left + area.Width / 2.0;
        int bottom = area.Bottom - size;
        // When the chip is taller than the area, it is pinned to the top rather than clamped
        // between bounds that cross.
        int top = bottom <= area.Top ? area.Top : Math.Min(Math.Max(topLeft.Y, area.Top), bottom);
        int left = onLeft ? area.Left : area.Right - size;
        // With no room to move vertically, Down reads back as 0.5 instead of dividing by zero or a
        // negative.
        double down = area.Height > size ? (top - area.Top) / (double)(area.Height - size) : 0.5;
        return (new PixelPoint(left, top), new ButtonSpot { Side = onLeft ? 0 : 1, Down = down });
    }
    /// <summary>Pulls a placed chip back inside its bounds.</summary>
    public static PixelPoint KeepInside(PixelRect bounds, int size, PixelPoint topLeft)
    {
        // Max keeps the limit from falling below Left when the chip is wider than the bounds; the
        // chip then sits at Left. The same holds for maxTop.
        int maxLeft = Math.Max(bounds.Left, bounds.Right - size);
        int maxTop = Math.Max(bounds.Top, bounds.Bottom - size);
        return new PixelPoint(Math.Min(Math.Max(topLeft.X, bounds.Left), maxLeft), Math.Min(Math.Max(topLeft.Y, bounds.Top), maxTop));
    }
    /// <summary>Where the glide back has got to: <paramref name="t"/> runs 0 to 1 over its duration.</summary>
    public static PixelPoint Glide(PixelPoint from, PixelPoint to, double t)
    {
        double e = VeilLook.EaseOut(t);
        return new PixelPoint((int)Math.Round(from.X + (to.X - from.X) * e, MidpointRounding.AwayFromZero), (int)Math.Round(from.Y + (to.Y - from.Y) * e, MidpointRounding.AwayFromZero));
    }
    /// <summary>A press that moved further than this is a drag, not a click. Compared squared, so no sqrt.</summary>
    public static bool IsDrag(PixelPoint down, PixelPoint now, int threshold)
    {
        long dx = now.X - down.X, dy = now.Y - down.Y;
        // The work is done in long so large distances cannot overflow when squared. A threshold of
        // 4 means a move of 16 squared pixels or less is still a click.
        return dx * dx + dy * dy > (long)threshold * threshold;
    }
}
/// <summary>What before/after edge detail says about a piece of screen, with no Windows in it.</summary>
public static class BlurProbe
{
    /// <summary>A patch with less detail than this cannot show whether a blur took.</summary>
    public const double MinDetail = 10;
    /// <summary>More than this share of the starting detail left behind means the blur did not take.</summary>
    public const double MaxBlurredShare = 0.4;
    public const int PatchWidth = 280;
    public const int PatchHeight = 180;
    public const int WaitMilliseconds = 450;
    /// <summary>Luma of a pixel in 8-bit fixed point, rounded down.</summary>
    public static int Luma(uint argb) => (int)((((argb >> 16) & 0xFF) * 54 + ((argb >> 8) & 0xFF) * 183 + (argb & 0xFF) * 19) >> 8);
    /// <summary>
    /// Detail of one patch: the mean luma difference between each pixel and its right and lower
    /// neighbours. A constant patch scores 0.
    /// </summary>
    public static double Detail(System.ReadOnlySpan<uint> pixels, int width, int height)
    {
        // checked makes width * height throw on overflow instead of wrapping to a small number
        // that would pass the length test.
        if (width < 2 || height < 2 || pixels.Length < checked(width * height)) return 0;
        long sum = 0, pairs = 0;
        for (int y = 0; y < height - 1; y++)
        {
            int row = y * width;
            for (int x = 0; x < width - 1; x++)
            {
                int here = Luma(pixels[row + x]);
                sum += System.Math.Abs(here - Luma(pixels[row + x + 1])) + System.Math.Abs(here - Luma(pixels[row + width + x]));
                pairs += 2;
            }
        }
        return pairs == 0 ? 0 : (double)sum / pairs;
    }
    /// <summary>True when every pixel is pure black.</summary>
    public static bool IsBlank(System.ReadOnlySpan<uint> pixels)
    {
        // Only the colour bits are tested, so alpha does not affect the result.
        foreach (var p in pixels) if ((p & 0xFFFFFF) != 0) return false;
        return true;
    }
    public static ProbeVerdict Judge(double before, double after, bool afterBlank = false)
    {
        if (!double.IsFinite(before) || before < MinDetail) return ProbeVerdict.Unsure;
        // An unusable "before" is tested first, so a too-plain patch stays Unsure even if the
        // later capture came back black.
        if (afterBlank) return ProbeVerdict.NotBlurred;    // an all-black capture is not a blur
        if (!double.IsFinite(after)) return ProbeVerdict.Unsure;
        // With before 50, the cut is 20: an after of 20 still counts as Blurred and 20.1 does not.
        if (after > before * MaxBlurredShare) return ProbeVerdict.NotBlurred;
        return ProbeVerdict.Blurred;
    }
    /// <summary>
    /// The patch with the most detail, at least <see cref="MinDetail"/>; -1 when none qualifies.
    /// Non-finite entries never answer.
    /// </summary>
    public static int BestPatch(IReadOnlyList<double> details)
    {
        int best = -1;
        // Starting at MinDetail means no patch below it is ever chosen. Because the test is >=, a
        // later patch with equal detail wins the tie.
        double bestDetail = MinDetail;
        for (int i = 0; i < details.Count; i++)
            if (double.IsFinite(details[i]) && details[i] >= bestDetail) { bestDetail = details[i]; best = i; }
        return best;
    }
}
public static class VeilProduct
{
    public const string Version = "1.9.0";
    /// <summary>The file name of the downloadable exe for this version.</summary>
    public static string DownloadFileName => $"ScreenVeil-Windows-{Version}.exe";
    public static Valnovik.Common.ProductInfo Product { get; } = new Valnovik.Common.ProductInfo(
        "Screen Veil",
        "ScreenVeil",
        "screen-veil",
        Version,
        "");
}
