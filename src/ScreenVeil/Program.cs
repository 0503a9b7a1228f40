using Valnovik.Common;

namespace ScreenVeil;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // WinForms unhandled-exception mode is set explicitly to CatchException, so that UI-thread
        // exceptions reach the ThreadException handler below, which fails the veil in a controlled way.
        // Done BEFORE SingleInstance.Claim and SelfInstall.Run so any WinForms control created during
        // those steps runs under the same mode.
        // Wrapped in try/catch for InvalidOperationException: SetUnhandledExceptionMode
        // throws if a WinForms thread is already running.
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); }
        catch (InvalidOperationException) { }

        ValnovikApp.Initialize();
        // The uninstall switch only removes the link protocol here; startup carries on to the
        // self-install and single-instance steps below.
        if (args.Any(a => string.Equals(a, "--uninstall", StringComparison.OrdinalIgnoreCase)))
            LinkProtocol.Remove();

        string? link = VeilLinks.Command(VeilLinks.FindIn(args));

        // Forward the command to an instance already running — before SelfInstall, because a promote to
        // AppData while that instance is already there would spawn a second copy.
        if (link != null && LinkMessage.Send(link))
            return 0;

        if (!SelfInstall.Run(VeilProduct.Product, args))
            return 0;

        using var guard = SingleInstance.Claim(VeilProduct.Product);
        // A null guard means another copy holds the instance claim, so this copy exits quietly.
        if (guard == null)
            return 0;

        Application.ThreadException += (_, e) => VeilApp.Current?.Fail(e.Exception);
        // A fatal non-UI exception only gets Unveil, without the Fail path, so the cover is
        // dropped before the process dies.
        AppDomain.CurrentDomain.UnhandledException += (_, _) => VeilApp.Current?.Unveil();

        // A launch carrying a link command counts as a startup launch, just like a sign-in launch.
        bool startup = SignInStartup.IsStartupLaunch(args) || link != null;
        bool blurProbe = VeilArguments.Has(args, "--blur-check");
        bool hangTest = VeilArguments.Has(args, "--test-hang");

        var context = new VeilApp(startup, blurProbe, hangTest);
        guard.BringForwardOnRequest(context.MessageWindow, context.ShowSettings, context.Quit);

        // Once Application.Run starts, the link command runs in this copy, because no running
        // instance took it.
        if (link != null)
            context.RunLinkSoon(link);

        Application.Run(context);
        return 0;
    }
}
