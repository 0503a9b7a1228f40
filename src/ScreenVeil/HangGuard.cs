using System.Diagnostics;

namespace ScreenVeil;

/// <summary>
/// Watches that the UI thread still answers. A program hung while the screens are veiled would keep
/// them covered, so once the UI thread has not answered for a few seconds while veiled, the guard
/// calls <c>hung</c>, off the UI thread.
/// </summary>
internal sealed class HangGuard
{
    public const int BeatMilliseconds = 500, SilentMilliseconds = 3000;

    private readonly Control _window;
    private readonly Func<bool> _veiled;
    private readonly Action _hung;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _answered;

    /// <param name="window">A window of the UI thread, which the heartbeat is posted to.</param>
    public HangGuard(Control window, Func<bool> veiled, Action hung)
    {
        _window = window;
        _veiled = veiled;
        _hung = hung;
        new Thread(Watch) { IsBackground = true, Name = "Screen Veil hang guard" }.Start();
    }

    private void Watch()
    {
        while (true)
        {
            try { _window.BeginInvoke(new Action(() => Interlocked.Exchange(ref _answered, _clock.ElapsedMilliseconds))); }
            catch (InvalidOperationException) { return; } // the window is gone with the program
            Thread.Sleep(BeatMilliseconds);
            if (_veiled() && _clock.ElapsedMilliseconds - Interlocked.Read(ref _answered) > SilentMilliseconds)
            {
                _hung();
                return;
            }
        }
    }
}
