using System.Reflection;
using ScreenVeil;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenVeil.Tests;

/// <summary>A VeilApp as Program makes it, keeping its files in a folder of its own.</summary>
internal static class TestApp
{
    public static VeilApp Start()
    {
        VeilApp.Folder = Path.Combine(Path.GetTempPath(), "ScreenVeil.Tests", Guid.NewGuid().ToString("N"));
        return new VeilApp(startup: true, blurProbe: false, hangTest: false);
    }

    /// <summary>Hands the message window a message, as Windows would.</summary>
    public static void Send(VeilApp app, int msg, IntPtr wParam, IntPtr lParam)
    {
        var message = Message.Create(app.MessageWindow.Handle, msg, wParam, lParam);
        typeof(MessageWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app.MessageWindow, [message]);
    }

    /// <summary>Calls one of a control's protected event methods, as its window would on input.</summary>
    public static void Raise(Control control, string method, EventArgs e)
        => typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [e]);

    /// <summary>Runs the window messages until the condition holds or five seconds have passed.</summary>
    public static bool PumpUntil(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return condition();
    }

    public static T Find<T>(Control parent, Func<T, bool> match) where T : Control => All(parent).OfType<T>().First(match);

    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
}
