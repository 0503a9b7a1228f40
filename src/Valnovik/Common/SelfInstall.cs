using System.Diagnostics;

namespace Valnovik.Common;

/// <summary>
/// The app installs itself: a copy started from anywhere else copies itself into the user's own
/// programs folder, turns on the sign-in start, and hands over to the installed copy.
/// </summary>
public static class SelfInstall
{
    public const string UninstallSwitch = "--uninstall";
    static readonly TimeSpan QuitWait = TimeSpan.FromSeconds(10);

    public static string Folder(ProductInfo product) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", product.AppUserModelId);

    /// <summary>True when this copy is the installed one and should run; false when it should exit.</summary>
    public static bool Run(ProductInfo product, string[] args)
    {
        var exe = Path.GetFullPath(Application.ExecutablePath);
        if (args.Any(a => string.Equals(a, UninstallSwitch, StringComparison.OrdinalIgnoreCase)))
        {
            SingleInstance.AskToQuit(product, QuitWait);
            SignInStartup.Disable(product);
            return false;
        }

        var folder = Folder(product);
        if (string.Equals(Path.GetDirectoryName(exe), folder, StringComparison.OrdinalIgnoreCase))
            return true;

        // The running copy holds the installed files; it lets go of them before they are replaced.
        SingleInstance.AskToQuit(product, QuitWait);
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(exe)!))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: true);

        var installed = Path.Combine(folder, Path.GetFileName(exe));
        SignInStartup.Enable(product, installed);
        Process.Start(installed, string.Join(" ", args.Select(a => "\"" + a + "\"")));
        return false;
    }
}
