/*
 * Records blurring as timed spans in a JSON file and renders them into a small hand-built PDF
 * report. It also parses deep-link commands, orders the blur backdrop recipes to try, and supplies
 * the veil's colour, size and easing helpers. ActivityLog.Started and Ended bracket one span;
 * Ended appends, prunes and saves it. Report filters and groups the spans and writes them line by
 * line through MiniPdf, whose ToBytes assembles the objects, cross-reference table and trailer.
 * BlurPlan.Candidates combines SolidReason with AllRecipes, and Fill premultiplies colours through
 * VeilLook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ScreenVeil;

// What was blurred and when, kept on this PC only.
public sealed class BlurSpan
{
    public DateTime From { get; set; }
    public DateTime Until { get; set; }
    /// <summary>
    /// Clamped at zero, so a span whose Until is before From adds nothing to totals rather than a
    /// negative amount.
    /// </summary>
    public double Seconds => Math.Max(0, (Until - From).TotalSeconds);
    /// <summary>
    /// HowTitle maps any value it does not list, including "button", to the floating-button title.
    /// </summary>
    public string How { get; set; } = "button"; // button, menu, key, link, camera, gesture, settings
}

public sealed class ActivityLog
{
    readonly string _file;
    readonly List<BlurSpan> _spans;
    /// <summary>
    /// Start of the span still open, or null when none is open; only Ended clears it.
    /// </summary>
    DateTime? _openFrom;
    string _openHow = "button";
    /// <summary>
    /// On each Ended, spans that finished more than this many days before that moment are dropped
    /// before saving.
    /// </summary>
    public const int KeepDays = 120;

    public ActivityLog(string file)
    {
        _file = file;
        // A missing, empty or unreadable file gives an empty log rather than an error.
        _spans = Load(file);
    }

    public IReadOnlyList<BlurSpan> Spans => _spans;

    public static string HowTitle(string how) => how switch
    {
        "camera" => "Someone in view (camera)",
        "gesture" => "Camera covered",
        "key" => "Keyboard shortcut",
        "link" => "Automation link",
        "menu" => "Menu",
        "settings" => "Settings",
        _ => "Floating button",
    };

    /// <summary>
    /// The ??= keeps the first start if Started comes again before Ended, but the way is
    /// overwritten. Example: button at 10:00, key at 10:05, end at 10:10 gives one span of 10 min
    /// labelled as the keyboard shortcut.
    /// </summary>
    public void Started(DateTime now, string how)
    {
        _openFrom ??= now;
        _openHow = how;
    }

    public void Ended(DateTime now)
    {
        // Ended without an open span does nothing.
        if (_openFrom is not { } from) return;
        _openFrom = null;
        // The open state is cleared first, so a zero-length or backwards span is discarded but
        // still closes the span.
        if (now <= from) return;
        _spans.Add(new BlurSpan { From = from, Until = now, How = _openHow });
        // Pruning uses the end time just recorded: a span that ended 121 days earlier is removed,
        // one that ended 119 days earlier stays.
        _spans.RemoveAll(s => s.Until < now.AddDays(-KeepDays));
        Save();
    }

    /// <summary>
    /// Only stored spans are cleared; an open span survives and is still recorded at the next
    /// Ended.
    /// </summary>
    public void Clear()
    {
        _spans.Clear();
        Save();
    }

    static List<BlurSpan> Load(string file)
    {
        try
        {
            // A file holding JSON null also yields an empty list. Exceptions other than the listed
            // four propagate to the constructor.
            return !File.Exists(file)
                ? []
                : JsonSerializer.Deserialize<List<BlurSpan>>(File.ReadAllText(file, Encoding.UTF8)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return [];
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Writing to a side file and then moving it over the log means an interrupted write
            // leaves the previous log in place.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_spans, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            // Failures are swallowed, so the spans stay in memory and are written again at the
            // next Save.
            File.Move(tmp, _file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // The last few days as a PDF: the totals, each way of blurring, then day by day for the days
    // that have any blurring in them.
    public byte[] Report(DateTime now, int days, string? machine = null)
    {
        // Midnight of the first day shown: with days = 7 the window is today plus the six days
        // before it.
        var since = now.Date.AddDays(1 - days);
        // A span counts if it ended on or after that midnight. One that began the evening before
        // is in the totals but in no day's list, because days are matched on From.Date.
        var shown = _spans.Where(s => s.Until >= since).OrderBy(s => s.From).ToList();
        // A fixed culture keeps month names and day order independent of the PC's regional
        // settings.
        var culture = CultureInfo.GetCultureInfo("en-GB");
        var pdf = new MiniPdf();
        pdf.Title("Screen Veil activity report");
        pdf.Line(since.ToString("d MMMM yyyy", culture) + " to " + now.ToString("d MMMM yyyy", culture)
            + (machine is null ? "" : "  ·  " + machine), 10, gray: true);
        pdf.Gap(10);
        var total = shown.Sum(s => s.Seconds);
        pdf.Line($"Blurred {shown.Count} time{(shown.Count == 1 ? "" : "s")}, {Duration(total)} in all.", 12, bold: true);
        // Each way of blurring gets one line, the most frequent first.
        foreach (var g in shown.GroupBy(s => s.How).OrderByDescending(g => g.Count()))
            pdf.Line($"{HowTitle(g.Key)}: {g.Count()} time{(g.Count() == 1 ? "" : "s")}, {Duration(g.Sum(s => s.Seconds))}", 10);

        pdf.Gap(12);
        pdf.Line("Day by day", 12, bold: true);
        // Walks every calendar day up to today; days with no span starting on them are skipped.
        for (var d = since; d <= now.Date; d = d.AddDays(1))
        {
            var day = shown.Where(s => s.From.Date == d).ToList();
            if (day.Count == 0) continue;
            pdf.Gap(4);
            pdf.Line($"{d.ToString("dddd d MMMM", culture)}: {day.Count} time{(day.Count == 1 ? "" : "s")}, {Duration(day.Sum(s => s.Seconds))}", 10, bold: true);
            // One row per span: start, end, length and way, at x offsets 0, 70, 140 and 220 points
            // past the indent.
            foreach (var s in day)
                pdf.Columns(
                    [s.From.ToString("HH:mm:ss", culture), s.Until.ToString("HH:mm:ss", culture), Duration(s.Seconds), HowTitle(s.How)],
                    [0, 70, 140, 220], 9);
        }

        // Placed after the empty day loop, so an empty report still has its heading and totals.
        if (shown.Count == 0)
        {
            pdf.Gap(4);
            pdf.Line("Nothing was blurred in these days.", 10, gray: true);
        }

        pdf.Gap(14);
        pdf.Line("Only the times are kept, never anything that was on a screen. Made by Screen Veil on this PC.", 8, gray: true);
        return pdf.ToBytes();
    }

    /// <summary>
    /// Rounds to whole seconds, then picks units: 3725.4 becomes 1 h 2 min (seconds dropped), 95
    /// becomes 1 min 35 s, and 59.6 rounds to 60 and becomes 1 min 0 s.
    /// </summary>
    public static string Duration(double seconds)
    {
        var s = TimeSpan.FromSeconds(Math.Round(seconds));
        return s.TotalHours >= 1 ? $"{(int)s.TotalHours} h {s.Minutes} min" : s.TotalMinutes >= 1 ? $"{s.Minutes} min {s.Seconds} s" : $"{s.Seconds} s";
    }
}

// Just enough PDF for pages of text, so the report needs no fonts, no images and no library.
public sealed class MiniPdf
{
    /// <summary>
    /// A4 in PDF points with a 56-point margin on every side.
    /// </summary>
    const double PageW = 595.28, PageH = 841.89, Margin = 56;
    readonly List<StringBuilder> _pages = [];
    /// <summary>
    /// Baseline of the last text written, measured up from the page bottom; it only decreases until
    /// a new page resets it.
    /// </summary>
    double _y;

    public MiniPdf() => NewPage();

    /// <summary>
    /// All text goes to the newest page; earlier pages are never reopened.
    /// </summary>
    StringBuilder Page => _pages[^1];

    void NewPage()
    {
        _pages.Add(new StringBuilder());
        _y = PageH - Margin;
    }

    /// <summary>
    /// Starts a fresh page when h points would cross the bottom margin.
    /// </summary>
    void Room(double h)
    {
        if (_y - h < Margin) NewPage();
    }

    /// <summary>
    /// A gap that runs past the margin starts a new page, but the leftover distance is not carried
    /// over.
    /// </summary>
    public void Gap(double points)
    {
        _y -= points;
        if (_y < Margin) NewPage();
    }

    public void Title(string text)
    {
        Room(28);
        _y -= 22;
        Text(Margin, _y, text, 20, bold: true, gray: false);
        _y -= 8;
    }

    /// <summary>
    /// Reserves 1.5 times the size but advances 1.45 times it: a 10-point line lowers the baseline
    /// by 14.5 points.
    /// </summary>
    public void Line(string text, double size, bool bold = false, bool gray = false)
    {
        Room(size * 1.5);
        _y -= size * 1.45;
        Text(Margin, _y, text, size, bold, gray);
    }

    /// <summary>
    /// Texts and offsets are paired by index, so offsets needs at least as many entries as texts.
    /// Columns sit 12 points further in than lines.
    /// </summary>
    public void Columns(IReadOnlyList<string> texts, IReadOnlyList<int> offsets, double size)
    {
        Room(size * 1.5);
        _y -= size * 1.45;
        for (var i = 0; i < texts.Count; i++)
            Text(Margin + 12 + offsets[i], _y, texts[i], size, false, false);
    }

    /// <summary>
    /// Each run sets its own fill colour and BT/ET block. F1 and F2 are the regular and bold fonts
    /// bound in ToBytes; invariant formatting keeps the decimal point a dot.
    /// </summary>
    void Text(double x, double y, string text, double size, bool bold, bool gray)
    {
        Page.Append(gray ? "0.42 0.45 0.5 rg " : "0.08 0.09 0.12 rg ");
        Page.Append(FormattableString.Invariant($"BT /{(bold ? "F2" : "F1")} {size:0.##} Tf {x:0.##} {y:0.##} Td ("));
        Page.Append(Escape(text));
        Page.Append(") Tj ET\n");
    }

    // Parentheses and backslashes are escaped, the few WinAnsi characters used are written as
    // octal codes, and anything else outside plain ASCII becomes a question mark.
    public static string Escape(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case '(': b.Append(@"\("); continue;
                case ')': b.Append(@"\)"); continue;
                case '\\': b.Append(@"\\"); continue;
                case '·': b.Append("\\267"); continue;
                case '–': b.Append("\\226"); continue;
                case '—': b.Append("\\227"); continue;
                case '’': b.Append('\''); continue;
            }
            // Control characters and everything outside printable ASCII become '?', so page
            // streams hold only ASCII bytes.
            b.Append(c is >= ' ' and < '\x7F' ? c : '?');
        }
        return b.ToString();
    }

    /// <summary>
    /// Objects are numbered from 1: catalog, page tree, regular font, bold font, then a page and
    /// its content stream for each page i at 5+2i and 6+2i. Two pages give 5 and 6, then 7 and 8,
    /// matching the Kids list.
    /// </summary>
    public byte[] ToBytes()
    {
        var objects = new List<string>();
        var pages = _pages.Count;
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        var kids = string.Join(" ", Enumerable.Range(0, pages).Select(i => $"{5 + 2 * i} 0 R"));
        objects.Add($"<< /Type /Pages /Kids [{kids}] /Count {pages} >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        for (var i = 0; i < pages; i++)
        {
            objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageW:0.##} {PageH:0.##}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {6 + 2 * i} 0 R >>"));
            var stream = _pages[i].ToString();
            // Length counts Latin-1 bytes, the same encoding W writes, so it matches the bytes
            // between the stream and endstream markers.
            objects.Add($"<< /Length {Encoding.Latin1.GetByteCount(stream)} >>\nstream\n{stream}endstream");
        }

        var ms = new MemoryStream();
        void W(string t) { var x = Encoding.Latin1.GetBytes(t); ms.Write(x, 0, x.Length); }
        // The second header line is a comment of bytes above 127, the usual PDF way to mark the
        // file as binary.
        W("%PDF-1.4\n%âãÏÓ\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Each offset is taken just before its "N 0 obj" is written, as the cross-reference
            // table requires.
            offsets.Add(ms.Position);
            W($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }

        var xref = ms.Position;
        // Entry 0 is the head of the free list. Every entry is exactly 20 bytes: a ten-digit
        // offset, a five-digit generation, a flag and a space with a newline.
        W($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) W($"{o:D10} 00000 n \n");
        // Size counts entry 0 as well; startxref holds the byte offset of the xref keyword.
        W($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return ms.ToArray();
    }
}

// Deep links for anything that can open a URL.
public static class VeilLinks
{
    public const string Scheme = "screenveil";

    // What a link is asking for, or null: the word after the scheme, with leading and trailing
    // slashes, query and fragment ignored.
    public static string? Command(string? arg)
    {
        // Several words map to each of four commands; anything else returns null.
        var commands = new Dictionary<string, string>
        {
            ["blur"] = "blur", ["hide"] = "blur", ["on"] = "blur",
            ["show"] = "show", ["off"] = "show", ["unblur"] = "show",
            ["toggle"] = "toggle",
            ["report"] = "report",
        };
        var word = (arg ?? "").Trim().Trim('"');
        if (word.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase))
            word = word[(Scheme.Length + 1)..];
        var cut = word.IndexOfAny(['?', '#']);
        if (cut >= 0) word = word[..cut];
        word = word.TrimStart('/').TrimEnd('/');
        return commands.GetValueOrDefault(word.ToLowerInvariant());
    }

    // The first argument that is a link, quoted or not, or null.
    public static string? FindIn(IEnumerable<string> args)
    {
        // Only a leading quote is skipped before the case-insensitive scheme match; other
        // arguments are ignored.
        return args.FirstOrDefault(a => a.TrimStart('"').StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));
    }
}

public readonly record struct BlurRecipe(
    BlurMethod Method,
    PaintModel Paint
)
{

    // The cover that lets nothing through, and the last fallback.
    public static BlurRecipe SolidCover => new(BlurMethod.Solid, PaintModel.Surface);

    public bool IsSolid => Method == BlurMethod.Solid;

    // Method/Paint, the form TryParse reads back.
    public override string ToString() => $"{Method}/{Paint}";

    /// <summary>
    /// Parsing is case-sensitive. IsDefined rejects numeric strings that Enum.TryParse accepts but
    /// that name no member. "Acrylic/Picture" parses, "acrylic/Picture" fails, "Solid/Picture"
    /// gives the solid cover; on failure recipe is the solid cover.
    /// </summary>
    public static bool TryParse(string? text, out BlurRecipe recipe)
    {
        recipe = SolidCover;
        var parts = (text ?? "").Split('/');
        if (parts.Length != 2
            || !Enum.TryParse(parts[0], false, out BlurMethod method) || !Enum.IsDefined(method)
            || !Enum.TryParse(parts[1], false, out PaintModel paint) || !Enum.IsDefined(paint))
            return false;
        // A solid cover always uses the surface paint.
        recipe = method == BlurMethod.Solid ? SolidCover : new BlurRecipe(method, paint);
        return true;
    }
}

/// <summary>
/// Inputs to SolidReason; WindowsBuild is compared with the build constants in BlurPlan.
/// </summary>
public readonly record struct BlurConditions(
    int WindowsBuild,
    bool TransparencyEffects,
    bool HighContrast,
    bool RemoteSession,
    bool BatterySaver
);

// Which backdrop to try, most capable first.
public static class BlurPlan
{

    // Windows 10 1507, Windows 10 1803 and Windows 11 22H2.
    public const int FirstWindows10Build = 10240;
    public const int AcrylicBuild = 17134;
    public const int SystemBackdropBuild = 22621;

    /// <summary>
    /// Newer builds get more recipes ahead of the older ones: 22621 and later gives six, 17134
    /// gives five, 10240 gives three, and anything lower gives just the solid cover, which is last
    /// in every list.
    /// </summary>
    public static IReadOnlyList<BlurRecipe> AllRecipes(int windowsBuild)
    {
        var recipes = new List<BlurRecipe>();
        if (windowsBuild >= SystemBackdropBuild) recipes.Add(new(BlurMethod.SystemAcrylic, PaintModel.Surface));
        if (windowsBuild >= AcrylicBuild)
        {
            recipes.Add(new(BlurMethod.Acrylic, PaintModel.Surface));
            recipes.Add(new(BlurMethod.Acrylic, PaintModel.Picture));
        }
        if (windowsBuild >= FirstWindows10Build)
        {
            recipes.Add(new(BlurMethod.Blur, PaintModel.Picture));
            recipes.Add(new(BlurMethod.Blur, PaintModel.Surface));
        }
        recipes.Add(BlurRecipe.SolidCover);
        return recipes;
    }

    // The recipes worth trying, a verified one first; only the solid cover when blur cannot work
    // or the solid cover was verified. Nothing here applies a recipe.
    public static IReadOnlyList<BlurRecipe> Candidates(
        BlurConditions c,
        BlurRecipe? verified = null)
    {
        // A verified solid cover ends the search as firmly as a condition that rules out blur.
        if (SolidReason(c) is not null || verified is { IsSolid: true })
            return [BlurRecipe.SolidCover];
        var candidates = AllRecipes(c.WindowsBuild).ToList();
        // Record-struct equality finds the verified recipe; it moves to the front only if this
        // build offers it, and is otherwise ignored.
        if (verified is not null && !verified.Value.IsSolid && candidates.Remove(verified.Value))
            candidates.Insert(0, verified.Value);
        return candidates;
    }

    // Why only the solid cover can be used, or null when blur can be tried.
    public static string? SolidReason(BlurConditions c)
    {
        // Checks run in this order and the first match is the reason returned.
        if (!c.TransparencyEffects) return "Transparency effects are off";
        if (c.HighContrast) return "a contrast theme is on";
        if (c.RemoteSession) return "this is a Remote Desktop session";
        if (c.BatterySaver) return "battery saver is on";
        if (c.WindowsBuild < FirstWindows10Build) return "this version of Windows has no blur behind windows";
        return null;
    }

    /// <summary>
    /// An enum value outside the four named methods throws.
    /// </summary>
    public static string Name(BlurMethod m) => m switch
    {
        BlurMethod.Acrylic => "acrylic blur (Windows 10 version 1803 and later, Windows 11)",
        BlurMethod.Blur => "classic blur (every Windows 10 and 11)",
        BlurMethod.SystemAcrylic => "Windows 11 system acrylic (22H2 and later)",
        BlurMethod.Solid => "solid cover (nothing shows through)",
        _ => throw new ArgumentOutOfRangeException(nameof(m)),
    };

    /// <summary>
    /// The solid cover's name leaves out the paint, since its paint is fixed.
    /// </summary>
    public static string Name(BlurRecipe r)
        => r.IsSolid ? Name(r.Method)
                     : Name(r.Method) + (r is { Paint: PaintModel.Surface }
                         ? ", tint painted by the window"
                         : ", tint as a picture");

    // What the veil's own brush has to be for a method. Only the solid cover asks for anything else.
    public static uint Fill(BlurMethod m, uint tint = VeilLook.Tint) => m switch
    {
        BlurMethod.Solid => VeilLook.SolidPremultiplied,
        _ => VeilLook.Premultiply(tint),
    };
}

public static class VeilLook
{
    public const uint Tint = 0x66000000;                  // 40% black.
    /// <summary>
    /// Fully opaque, so Premultiply returns it unchanged.
    /// </summary>
    public const uint Solid = 0xFF0E1015;
    public const uint AcrylicAccentAbgr = 0x01000000;

    public const uint ButtonBlurred = 0xFF4A55C8;
    public const uint ButtonClear = 0xE61C2029;
    public const uint ButtonRing = 0x4DFFFFFF;

    public const int ButtonSize = 44;
    public const int ShadowRoom = 4;
    public const int EdgeMargin = 6;
    public const int DragThreshold = 3;
    public const double IdleOpacity = 0.60;
    public const int DimAfterMilliseconds = 2500;
    public const int DimMilliseconds = 300;
    public const int GlideMilliseconds = 160;

    // The colours premultiplied by their alpha, as the window's brush takes them.
    public static uint TintPremultiplied => Premultiply(Tint);
    public static uint SolidPremultiplied => Premultiply(Solid);

    // Opacity from 0 to 1 as a byte from 0 to 255.
    public static byte OpacityByte(double opacity) => (byte)Math.Round(
        Math.Clamp(opacity, 0, 1) * 255);

    /// <summary>
    /// Each channel is scaled by alpha/255, with +127 rounding to nearest. Example: 0x80FF0000 has
    /// alpha 128, and red becomes (255*128+127)/255 = 128, giving 0x80800000. Opaque colours pass
    /// through and alpha 0 gives zero.
    /// </summary>
    public static uint Premultiply(uint argb)
    {
        var a = argb >> 24;
        if (a == 0xFF) return argb;
        var r = ((argb >> 16 & 0xFF) * a + 127) / 255;
        var g = ((argb >> 8 & 0xFF) * a + 127) / 255;
        var b = ((argb & 0xFF) * a + 127) / 255;
        return a << 24 | r << 16 | g << 8 | b;
    }

    // #AARRGGBB to the A,B,G,R byte order SetWindowCompositionAttribute expects.
    public static uint ToAbgr(uint argb)
    {
        // Alpha and green stay put while red and blue swap: 0x66112233 becomes 0x66332211.
        return argb & 0xFF00FF00 | (argb & 0x00FF0000) >> 16 | (argb & 0x000000FF) << 16;
    }

    public static int Scale(int logical, int dpi)
    {
        // A DPI of zero or less counts as 96. Example: 44 at 144 DPI is 66, and 6 at 120 DPI is
        // 7.5, rounded away from zero to 8.
        return (int)Math.Round(logical * (dpi <= 0 ? 96 : dpi) / 96.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Cubic ease-out: fast at first, then slowing. t = 0.5 gives 1 - 0.125 = 0.875, and values
    /// outside 0 to 1 are clamped first.
    /// </summary>
    public static double EaseOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        var u = 1 - t;
        return 1 - u * u * u;
    }
}
