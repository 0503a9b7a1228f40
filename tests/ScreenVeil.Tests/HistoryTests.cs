/*
 * Tests the blur history. A blur followed by a show must write one span to history.json, tagged
 * with how the blur began, and the app's report must count it. ActivityLog.Report, fed spans
 * straight from a file, must total only spans that reach into a seven-day window, list them by way
 * and by start day, and run to more than one page.
 */
using System.Text;
using System.Text.Json;

namespace ScreenVeil.Tests;

public class HistoryTests
{
    [Fact]
    public void ABlurAndShowLeaveOneSpanWithItsHowAndTheReportCountsIt()
    {
        var app = TestApp.Start();
        try
        {
            app.Blur("key");
            Thread.Sleep(50);
            app.Show();
            Assert.Equal("key", Assert.Single(new ActivityLog(Path.Combine(VeilApp.Folder, "history.json")).Spans).How);
            // Code page 28591 is ISO-8859-1, which maps each byte to one char, so the report's
            // bytes can be searched as text.
            var report = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(app.Report()));
            Assert.Contains("(Blurred 1 time, ", report);
            Assert.Contains("(Keyboard shortcut: 1 time, ", report);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void TheReportTotalsTheWindowFilesSpansByTheirStartDayAndBreaksPages()
    {
        // The asserts below have 9 December 2026 as a Wednesday, so a 7-day window ending on it
        // starts on Thursday 3 December.
        var now = new DateTime(2026, 12, 9, 12, 0, 0);
        BlurSpan Span(DateTime from, double seconds, string how) => new() { From = from, Until = from.AddSeconds(seconds), How = how };
        var spans = new List<BlurSpan>
        {
            Span(now.AddDays(-20), 60, "menu"),                      // ended before the window: left out
            Span(now.Date.AddDays(-6).AddMinutes(-1), 120, "link"),  // began before it, ended inside: totals only
            Span(now.Date.AddDays(-2).AddHours(9), 3600, "camera"),
        };
        spans.AddRange(Enumerable.Range(0, 80).Select(i => Span(now.Date.AddHours(1).AddMinutes(i), 30, "button")));
        var file = Path.GetTempFileName();
        File.WriteAllText(file, JsonSerializer.Serialize(spans));

        var report = Encoding.GetEncoding(28591).GetString(new ActivityLog(file).Report(now, 7, "PC"));
        Assert.Contains("(3 December 2026 to 9 December 2026  \\267  PC)", report);
        // The 82 are the link span, the camera span and the 80 button spans: 120 + 3600 + 80 × 30
        // = 6120 s, which is 1 h 42 min.
        Assert.Contains("(Blurred 82 times, 1 h 42 min in all.)", report);
        Assert.Contains("(Floating button: 80 times, 40 min 0 s)", report);
        Assert.Contains("(Monday 7 December: 1 time, 1 h 0 min)", report);
        Assert.Contains("(Wednesday 9 December: 80 times, 40 min 0 s)", report);
        Assert.DoesNotContain("Wednesday 3 December", report);
        // /Count in the PDF page tree gives the number of pages, so the report must have run to
        // two.
        Assert.Contains("/Count 2", report);
    }
}
