using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ScreenVeil;

// ============================================================== SCREENS ==

/// <summary>
/// What a screen is, as the user thinks of it. Everything here is in PIXELS —
/// the unit that windows, the cursor, and hit-testing all share, so a window that
/// crosses a screen's edge still knows which screen it is actually on.
///
/// Source: https://learn.microsoft.com/windows/win32/gdi/multiple-display-monitors
/// </summary>
internal static class Screens
{
    /// <summary>Forgets the cached device paths, so the next read asks Windows again.</summary>
    public static void Invalidate()
    {
        Paths.Clear();
    }

    /// <summary>
    /// Every screen right now. Plugging in a monitor or changing resolution changes the
    /// answer, so this re-reads Windows every time instead of caching,
    /// which would serve stale geometry.
    /// </summary>
    public static IReadOnlyList<ScreenInfo> All()
    {
        // Raw entries are gathered first and filtered later, so each entry's index still matches
        // its label from MonitorKeys.Unique.
        var found = new List<(string Key, PixelRect Bounds, PixelRect Work, int Dpi, bool Primary)>();

        // Windows calls this once per screen while we ask.
        // KeepAlive keeps the callback from being collected while Windows still holds it.
        var collect = new Native.MonitorEnumProc((hMonitor, _, _, _) =>
        {
            // cbSize must hold the EX struct's size, or Windows leaves szDevice unfilled and the
            // key falls back to nothing.
            var info = new Native.MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<Native.MONITORINFOEX>(), szDevice = "" };

            if (!Native.GetMonitorInfo(hMonitor, ref info))
            {
                return true; // skip this one, keep going — a failure here is not the whole answer's problem
            }

            // Stays 96 when the shcore call is missing or fails, so a scale factor derived from it
            // is 1.0 rather than a division by zero.
            var dpi = 96;
            try
            {
                // 96 is "no scaling". On failure we keep that default rather than 0.
                if (Native.GetDpiForMonitor(hMonitor, 0 /* MDT_EFFECTIVE_DPI */, out var x, out _) == 0 && x > 0)
                {
                    dpi = (int)x;
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
            }

            // The key pairs the cached device path with the temporary device name; an empty path
            // leaves only the name to tell screens apart.
            found.Add((
                Key: MonitorKeys.For(DevicePath(info.szDevice), info.szDevice),
                Bounds: PixelRect.FromEdges(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom),
                Work: PixelRect.FromEdges(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom),
                Dpi: dpi,
                Primary: (info.dwFlags & 1u /* MONITORINFOF_PRIMARY */) != 0));

            return true;
        });

        // Runs the callback synchronously; every entry is in found once this returns.
        Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, collect, IntPtr.Zero);
        GC.KeepAlive(collect);

        // Label BEFORE dropping the empties, so a zero-size screen's sibling keeps its number.
        var labels = MonitorKeys.Unique(found.ConvertAll(f => f.Key));

        var result = new List<ScreenInfo>(found.Count);
        for (var i = 0; i < found.Count; i++)
        {
            var f = found[i];
            // Indexing labels by i relies on labels having been built from the unfiltered list.
            if (f.Bounds.IsEmpty)
            {
                continue; // a screen with no area is left out
            }
            // An empty work area falls back to the full bounds, so overlays sized from Work never
            // collapse to nothing.
            result.Add(new ScreenInfo(labels[i], f.Bounds, f.Work.IsEmpty ? f.Bounds : f.Work, f.Dpi, f.Primary));
        }
        return result;
    }

    /// <summary>Which screen a point is on. Falls back to the primary, then to anything.</summary>
    public static ScreenInfo? At(PixelPoint p)
    {
        // One fresh enumeration serves both passes, so the point test and the primary fallback see
        // the same set.
        var all = All();
        foreach (var s in all)
        {
            if (s.Bounds.Contains(p))
            {
                return s;
            }
        }
        foreach (var s in all)
        {
            if (s.Primary)
            {
                return s;
            }
        }
        // Null only when Windows reports no screen with area, for example during a display change.
        return all.Count > 0 ? all[0] : null;
    }

    // Cached until Invalidate. Keyed by the device name Windows calls the monitor.
    private static readonly Dictionary<string, string> Paths = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// An empty name is not cached, so every unnamed screen shares the empty path rather than one
    /// stored value.
    /// </summary>
    private static string DevicePath(string displayName)
    {
        if (string.IsNullOrEmpty(displayName))
        {
            return "";
        }
        if (Paths.TryGetValue(displayName, out var cached))
        {
            return cached;
        }
        var path = AskWindowsForDevicePath(displayName);
        // Failures are cached too, so a screen whose path lookup failed keeps its name-only key
        // until Invalidate.
        Paths[displayName] = path;
        return path;
    }

    /// <summary>
    /// The stable half of a screen's identity: the monitor's device interface path.
    /// Empty when unknown. An empty string makes MonitorKeys fall back to the
    /// temporary name.
    /// </summary>
    private static string AskWindowsForDevicePath(string displayName)
    {
        var d = new Native.DISPLAY_DEVICE
        {
            cb = (uint)Marshal.SizeOf<Native.DISPLAY_DEVICE>(),
            DeviceName = "",
            DeviceString = "",
            DeviceID = "",
            DeviceKey = ""
        };
        try
        {
            // The flag makes DeviceID hold the interface path instead of the adapter ID; a false
            // return yields empty.
            return Native.EnumDisplayDevices(displayName, 0, ref d, 1 /* EDD_GET_DEVICE_INTERFACE_NAME */) ? d.DeviceID ?? "" : "";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return ""; // the temporary name serves instead
        }
    }
}
