using System.Runtime.InteropServices;

namespace ScreenVeil;

/// <summary>
/// A link command handed from a new start to the copy already running, as WM_COPYDATA to the
/// running copy's message window, which both sides know by its name.
/// </summary>
internal static class LinkMessage
{
    public const string WindowName = "ScreenVeil.Links";

    /// <summary>True when a running copy took the command.</summary>
    public static bool Send(string command)
    {
        var window = Native.FindWindow(null, WindowName);
        if (window == IntPtr.Zero) return false;
        var text = Marshal.StringToHGlobalUni(command);
        try
        {
            var data = new Native.COPYDATASTRUCT { cbData = (command.Length + 1) * 2, lpData = text };
            return Native.SendMessage(window, Native.WM_COPYDATA, IntPtr.Zero, ref data) != IntPtr.Zero;
        }
        finally
        {
            Marshal.FreeHGlobal(text);
        }
    }

    /// <summary>The command a WM_COPYDATA message carries.</summary>
    public static string Read(Message m)
    {
        var data = Marshal.PtrToStructure<Native.COPYDATASTRUCT>(m.LParam);
        return Marshal.PtrToStringUni(data.lpData, Math.Max(0, data.cbData / 2 - 1));
    }
}
