using Microsoft.Win32;

namespace Valnovik.Common;

/// <summary>Starting with Windows at sign-in: the entry under the user's Run key, and the switch it passes.</summary>
public static class SignInStartup
{
    public const string Switch = "--startup";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Whether this start came from the sign-in entry.</summary>
    public static bool IsStartupLaunch(IEnumerable<string> args)
        => args.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));

    public static void Enable(ProductInfo product, string exe)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(product.AppUserModelId, $"\"{exe}\" {Switch}");
    }

    public static void Disable(ProductInfo product)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(product.AppUserModelId, throwOnMissingValue: false);
    }
}
