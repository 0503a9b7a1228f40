using Microsoft.Win32;

namespace ScreenVeil;

/// <summary>The <c>screenveil:</c> links, registered for this user so that anything that opens a link reaches this exe.</summary>
internal static class LinkProtocol
{
    private const string Key = @"Software\Classes\" + VeilLinks.Scheme;

    public static void Register()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key);
        key.SetValue("", "URL:Screen Veil");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Application.ExecutablePath}\" \"%1\"");
    }

    public static void Remove() => Registry.CurrentUser.DeleteSubKeyTree(Key, throwOnMissingSubKey: false);
}
