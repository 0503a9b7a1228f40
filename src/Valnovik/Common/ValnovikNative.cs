/*
 * Declares the Windows calls and constants the shared app code uses: setting per-monitor DPI
 * awareness, and checking, restoring and bringing a window to the foreground.
 */
using System.Runtime.InteropServices;

namespace Valnovik.Common;

/// <summary>The Windows calls the shared app code makes.</summary>
public static class ValnovikNative
{
    /// <summary>
    /// The ShowWindow command that restores a window IsIconic reports as minimized.
    /// </summary>
    public const int SW_RESTORE = 9;

    /// <summary>DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
    public static readonly IntPtr PerMonitorAwareV2 = new(-4);

    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr window);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr window, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// Where this export is missing, calling it throws EntryPointNotFoundException; Initialize
    /// catches that and falls back to SetProcessDpiAwareness.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool SetProcessDpiAwarenessContext(IntPtr context);

    /// <summary>Windows 8.1's form of the same, 2 being per-monitor.</summary>
    [DllImport("shcore.dll")]
    public static extern int SetProcessDpiAwareness(int awareness);
}
