namespace Valnovik.Common;

/// <summary>The set-up every app of ours makes before its first window.</summary>
public static class ValnovikApp
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Per-monitor awareness, so windows and screens are measured in the same pixels; the
        // Windows 10 call first, then the Windows 8.1 one, and neither where it is missing.
        try
        {
            if (ValnovikNative.SetProcessDpiAwarenessContext(ValnovikNative.PerMonitorAwareV2))
                return;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        try
        {
            ValnovikNative.SetProcessDpiAwareness(2);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
