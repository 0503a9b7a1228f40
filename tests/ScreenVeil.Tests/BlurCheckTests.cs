/*
 * Tests the blur check and the hang guard. A screen-sized window of black and white noise must
 * give a "solid cover" result, with Solid/Surface saved as the verified recipe in settings.json
 * and no veils left. A verdict of Unsure or NotBlurred must save nothing. A UI thread that stops
 * answering must get the veil lifted.
 */
namespace ScreenVeil.Tests;

public class BlurCheckTests
{
    [Fact]
    public void TheCheckVerifiesTheSolidCoverOverADetailedScreen()
    {
        var app = TestApp.Start();
        var screen = Screens.All().First(s => s.Primary).Bounds;
        var noise = new Bitmap(screen.Width, screen.Height);
        var random = new Random(7);
        // Only every other pixel on every other row is set, and the rest keep the new bitmap's
        // initial value, which still gives the screen fine detail. Seed 7 makes the pattern the
        // same on every run.
        for (var y = 0; y < noise.Height; y += 2)
            for (var x = 0; x < noise.Width; x += 2)
                noise.SetPixel(x, y, random.Next(2) == 0 ? Color.White : Color.Black);
        using var detailed = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, BackgroundImage = noise };
        detailed.Bounds = new Rectangle(screen.Left, screen.Top, screen.Width, screen.Height);
        var context = SynchronizationContext.Current;
        // With this context installed, awaits inside the check that capture the context resume as
        // posted window messages, which PumpUntil's DoEvents runs on this thread. The previous
        // context is restored in finally.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            detailed.Show();
            // Lets the form finish showing and painting before the check starts.
            Application.DoEvents();
            var check = app.CheckBlur(app.Probe);
            Assert.True(TestApp.PumpUntil(() => check.IsCompleted));
            Assert.Contains("solid cover", check.Result);
            Assert.Equal("Solid/Surface", VeilSettings.Load(Path.Combine(VeilApp.Folder, "settings.json")).Verified);
            Assert.Empty(app.Veils);
        }
        finally
        {
            app.Quit();
            SynchronizationContext.SetSynchronizationContext(context);
        }
    }

    [Theory]
    [InlineData(ProbeVerdict.Unsure, "too little")]
    [InlineData(ProbeVerdict.NotBlurred, "No way")]
    public async Task AScreenTooPlainOrNoBlurSeenKeepsNothing(ProbeVerdict verdict, string said)
    {
        var app = TestApp.Start();
        try
        {
            // The probe is replaced by one that returns the given verdict at once, so the check's
            // outcome rests on that verdict alone.
            Assert.Contains(said, await app.CheckBlur(_ => Task.FromResult(verdict)));
            Assert.Null(app.Settings.Verified);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void TheGuardLiftsTheVeilWhenTheUiThreadStopsAnswering()
    {
        var app = TestApp.Start();
        try
        {
            using var hung = new ManualResetEventSlim();
            app.Blur("button");
            // This thread is the app's UI thread, and while it waits here it answers nothing.
            _ = new HangGuard(app.MessageWindow, () => app.Blurred, () =>
            {
                app.Unveil();
                hung.Set();
            });
            // The guard acts only after HangGuard.SilentMilliseconds without an answer, so three
            // more seconds are allowed. The callback must run off this thread, because this thread
            // is blocked in Wait.
            Assert.True(hung.Wait(HangGuard.SilentMilliseconds + 3000));
        }
        finally { app.Quit(); }
    }
}
