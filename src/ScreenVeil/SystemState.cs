using Microsoft.Win32;

namespace ScreenVeil;

/// <summary>
/// The parts of the system the app window needs to agree with — kept apart from the window
/// so that each can be looked at without standing up a window first, and so the registry
/// and API reads do not have to be repeated everywhere the window happens to be built.
/// </summary>
internal static class SystemState
{
    private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>Everything <see cref="BlurPlan.Candidates"/> reads off the system, in one read.</summary>
    public static BlurConditions Read() => new(
        WindowsBuild: Environment.OSVersion.Version.Build,
        TransparencyEffects: TransparencyEffectsOn(),
        HighContrast: SystemInformation.HighContrast,
        RemoteSession: SystemInformation.TerminalServerSession,
        BatterySaver: BatterySaverOn());

    /// <summary>
    /// The user's "Transparency effects" setting. Absent counts as on: the setting is
    /// written once it has been changed, so most machines have no value here at all and
    /// are transparent by default.
    /// </summary>
    public static bool TransparencyEffectsOn()
    {
        // Any value other than 0 counts as on, so only an explicit 0 turns transparency off.
        var value = ReadDword(Personalize, "EnableTransparency");
        return value is null || value.Value != 0;
    }

    /// <summary>
    /// Whether the system UI (taskbar, Start) is DRAWN with a light look.
    /// Windows keeps apps and the system on separate settings; this reads the system one.
    /// Absent counts as dark.
    /// </summary>
    public static bool TaskbarIsLight()
    {
        var value = ReadDword(Personalize, "SystemUsesLightTheme");
        // Only an exact 1 means light; any other stored number counts as dark, unlike the
        // transparency check.
        return value is not null && value.Value == 1;
    }

    /// <summary>
    /// Whether the battery-saver setting (Windows 10 and 11 "Battery saver" / 11 "Energy
    /// saver") is on. OFF when the power status cannot be read: a misread
    /// here must never silently take an effect away.
    /// 
    /// Source: https://learn.microsoft.com/windows/win32/api/winbase/ns-winbase-system_power_status
    /// </summary>
    public static bool BatterySaverOn()
    {
        try
        {
            // SystemStatusFlag is 1 only while the saver is on; a failed call returns false and
            // leaves blur allowed.
            return Native.GetSystemPowerStatus(out var status) && status.SystemStatusFlag == 1;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private static int? ReadDword(string key, string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            // Values of another registry type, such as a string or QWORD, fall through to null and
            // take the absent default.
            return k?.GetValue(name) is int v ? v : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
                                      or System.IO.IOException)
        {
            // Denied or unreadable keys are treated as absent, so each caller applies its own
            // default.
            return null;
        }
    }
}
