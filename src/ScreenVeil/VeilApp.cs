using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenVeil;

/// <summary>
/// The running program: the tray icon and its menu, the veil over the screens, the settings and
/// their window, and the message window that links reach it through.
/// </summary>
internal sealed class VeilApp : ApplicationContext
{
    /// <summary>The ids the two shortcuts are registered under.</summary>
    public const int ToggleHotKey = 1, ShowHotKey = 2;

    /// <summary>Where the settings and the history are kept.</summary>
    internal static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenVeil");

    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _blurItem;
    private VeilWindow[] _veils = [];
    private SettingsForm? _settingsWindow;

    public static VeilApp? Current { get; private set; }

    public VeilApp(bool startup, bool blurProbe, bool hangTest)
    {
        Current = this;
        Settings = VeilSettings.Load(SettingsFile);
        Log = new ActivityLog(Path.Combine(Folder, "history.json"));
        MessageWindow = new MessageWindow(this);
        LinkProtocol.Register();
        Native.RegisterHotKey(MessageWindow.Handle, ToggleHotKey, Settings.ToggleModifiers | VeilKeys.ModNoRepeat, Settings.ToggleKey);
        Native.RegisterHotKey(MessageWindow.Handle, ShowHotKey, Settings.ShowModifiers | VeilKeys.ModNoRepeat, Settings.ShowKey);

        _blurItem = new ToolStripMenuItem("Blur screens", null, (_, _) => Toggle("menu"));
        var menu = new ContextMenuStrip();
        menu.Items.AddRange([_blurItem, new ToolStripMenuItem("Activity report…", null, (_, _) => Report()),
            new ToolStripMenuItem("Settings…", null, (_, _) => ShowSettings()),
            new ToolStripSeparator(), new ToolStripMenuItem("Quit", null, (_, _) => Quit())]);
        menu.Opening += (_, _) => _blurItem.Text = Blurred ? "Show screens" : "Blur screens";
        var ui = new WindowsFormsSynchronizationContext();
        Sound = new BlurSound(new SpeakerMute(), new MediaSessions());
        Sound.MutedDeviceChanged += device => ui.Post(_ =>
        {
            Settings.MutedDevice = device;
            Settings.Save(SettingsFile);
        }, null);
        // A device that a run which died left muted is given back.
        if (Settings.MutedDevice is { } left)
        {
            Sound.Recover(left);
            Settings.MutedDevice = null;
            Settings.Save(SettingsFile);
        }
        Camera = new CameraWatch(ui);
        Camera.Decided += Decided;
        WatchCamera();
        Button = new ButtonWindow(this);
        Button.Show();
        _tray = new NotifyIcon { Icon = Glyph(SystemState.TaskbarIsLight()), Text = "Screen Veil", ContextMenuStrip = menu, Visible = true };

        MessageWindow.BeginInvoke(new Action(() => Started(startup, blurProbe, hangTest)));
    }

    public VeilSettings Settings { get; }
    public MessageWindow MessageWindow { get; }
    public bool Blurred { get; private set; }
    public ButtonWindow Button { get; }
    public CameraWatch Camera { get; }
    public BlurSound Sound { get; }
    public ActivityLog Log { get; }
    /// <summary>The veil's windows, one or two layers a screen, while the screens are blurred.</summary>
    public IReadOnlyList<VeilWindow> Veils => _veils;

    private static string SettingsFile => Path.Combine(Folder, "settings.json");

    /// <summary>Once the message loop runs: the hang guard, then what the start asked for.</summary>
    private void Started(bool startup, bool blurProbe, bool hangTest)
    {
        _ = new HangGuard(MessageWindow, () => Blurred, () =>
        {
            Unveil();
            Process.GetCurrentProcess().Kill();
        });
        if (!startup) ShowSettings();
        if (blurProbe) TellBlurCheck();
        if (hangTest)
        {
            // The hang test: veiled, and a UI thread that never answers again.
            Blurred = true;
            Lay(Recipes());
            Application.DoEvents();
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>The recipes to try, the one the blur check verified first.</summary>
    private IReadOnlyList<BlurRecipe> Recipes()
        => BlurPlan.Candidates(SystemState.Read(), BlurRecipe.TryParse(Settings.Verified, out var verified) ? verified : null);

    public void Blur(string how)
    {
        if (Blurred) return;
        Blurred = true;
        Lay(Recipes());
        Button.Invalidate();
        Camera.ScreensBlurred(true);
        Sound.Blurred(new SoundChoices(Settings.Mute, Settings.Pause, Settings.PlayAgain), how);
        Log.Started(DateTime.Now, how);
    }

    public void Show()
    {
        if (!Blurred) return;
        Blurred = false;
        Lift();
        Button.Invalidate();
        Camera.ScreensBlurred(false);
        Sound.Shown(Settings.PlayAgain);
        Log.Ended(DateTime.Now);
    }

    public void Toggle(string how)
    {
        if (Blurred) Show();
        else Blur(how);
    }

    /// <summary>Once the message loop runs, does what a link asks.</summary>
    public void RunLinkSoon(string command) => MessageWindow.BeginInvoke(new Action(() => RunLink(command)));

    public void RunLink(string command)
    {
        switch (VeilLinks.Command(command))
        {
            case "blur": Blur("link"); break;
            case "show": Show(); break;
            case "toggle": Toggle("link"); break;
            case "report": Report(); break;
        }
    }

    private async void TellBlurCheck()
        => MessageBox.Show(await CheckBlur(Probe), "Screen Veil blur check", MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// The blur check: each recipe offered here in turn, until one is seen to blur, which is kept as the
    /// verified one. A screen too plain to tell stops the check with nothing kept. What it found, in words.
    /// </summary>
    public async Task<string> CheckBlur(Func<BlurRecipe, Task<ProbeVerdict>> probe)
    {
        var conditions = SystemState.Read();
        foreach (var recipe in BlurPlan.Candidates(conditions))
        {
            switch (await probe(recipe))
            {
                case ProbeVerdict.Blurred:
                    Settings.Verified = recipe.ToString();
                    Settings.Save(SettingsFile);
                    return $"The veil was seen to work here with the {BlurPlan.Name(recipe)}."
                        + (BlurPlan.SolidReason(conditions) is { } why ? $" Blur can't be used because {why}." : "");
                case ProbeVerdict.Unsure:
                    return "The screen showed too little to tell whether the veil works. Put something detailed on the screen and check again.";
            }
        }
        return "No way of veiling was seen to work here.";
    }

    /// <summary>Veils the screens with one recipe and compares the most detailed patch of the primary screen before and after.</summary>
    public async Task<ProbeVerdict> Probe(BlurRecipe recipe)
    {
        var screen = Screens.All().FirstOrDefault(s => s.Primary);
        if (screen is null) return ProbeVerdict.Unsure;
        var patches = new List<PixelRect>();
        for (var y = screen.Bounds.Top; y + BlurProbe.PatchHeight <= screen.Bounds.Bottom; y += BlurProbe.PatchHeight)
            for (var x = screen.Bounds.Left; x + BlurProbe.PatchWidth <= screen.Bounds.Right; x += BlurProbe.PatchWidth)
                patches.Add(new PixelRect(x, y, BlurProbe.PatchWidth, BlurProbe.PatchHeight));
        var details = patches.Select(p => BlurProbe.Detail(Capture(p), p.Width, p.Height)).ToList();
        var best = BlurProbe.BestPatch(details);
        if (best < 0) return ProbeVerdict.Unsure;

        Lay([recipe]);
        await Task.Delay(BlurProbe.WaitMilliseconds);
        var after = Capture(patches[best]);
        Lift();
        return BlurProbe.Judge(details[best], BlurProbe.Detail(after, BlurProbe.PatchWidth, BlurProbe.PatchHeight), BlurProbe.IsBlank(after));
    }

    private static uint[] Capture(PixelRect patch)
    {
        using var bitmap = new Bitmap(patch.Width, patch.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
            g.CopyFromScreen(patch.Left, patch.Top, 0, 0, bitmap.Size);
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new int[patch.Width * patch.Height];
        Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        bitmap.UnlockBits(data);
        return Array.ConvertAll(pixels, p => unchecked((uint)p));
    }

    /// <summary>Writes the last week's activity to a PDF in the temp folder and opens it; the file's path.</summary>
    public string Report()
    {
        var file = Path.Combine(Path.GetTempPath(), $"Screen Veil report {DateTime.Now:yyyy-MM-dd HH-mm-ss}.pdf");
        File.WriteAllBytes(file, Log.Report(DateTime.Now, 7, Environment.MachineName));
        try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
        catch (Win32Exception) { } // nothing here opens a PDF; the file is still written
        return file;
    }

    /// <summary>Starts the camera on the camera chosen while watching is on in settings, else stops it.</summary>
    public void WatchCamera()
    {
        Camera.Configure(Settings.Sensitivity, Settings.ShowAgain, Settings.CoverGesture);
        _ = Settings.Camera ? Camera.StartAsync(Settings.CameraId) : Camera.StopAsync();
    }

    private void Decided(WatchDecision decision)
    {
        switch (decision)
        {
            case WatchDecision.Blur: Blur("camera"); break;
            case WatchDecision.Show: Show(); break;
            case WatchDecision.Toggle: Toggle("gesture"); break;
        }
    }

    /// <summary>A shortcut pressed: the first toggles the veil, the second shows the screens.</summary>
    public void HotKey(int id)
    {
        if (id == ToggleHotKey) Toggle("key");
        else if (id == ShowHotKey) Show();
    }

    /// <summary>Takes a new combination for a shortcut; null when taken, else why not, and the old one stays.</summary>
    public string? ChangeHotKey(int id, uint modifiers, uint key)
    {
        if (!VeilKeys.Usable(modifiers, key))
            return "Use Ctrl, Alt or Windows with a letter, a digit, a function key, ` or Space.";
        var (oldModifiers, oldKey) = id == ToggleHotKey ? (Settings.ToggleModifiers, Settings.ToggleKey) : (Settings.ShowModifiers, Settings.ShowKey);
        Native.UnregisterHotKey(MessageWindow.Handle, id);
        if (!Native.RegisterHotKey(MessageWindow.Handle, id, modifiers | VeilKeys.ModNoRepeat, key))
        {
            Native.RegisterHotKey(MessageWindow.Handle, id, oldModifiers | VeilKeys.ModNoRepeat, oldKey);
            return $"{VeilKeys.Describe(modifiers, key)} is in use by another program.";
        }
        if (id == ToggleHotKey) (Settings.ToggleModifiers, Settings.ToggleKey) = (modifiers, key);
        else (Settings.ShowModifiers, Settings.ShowKey) = (modifiers, key);
        SettingsChanged();
        return null;
    }

    /// <summary>A change made in the settings window: kept at once, and an up veil takes it at once.</summary>
    public void SettingsChanged()
    {
        Settings.Save(SettingsFile);
        if (Blurred) Lay(Recipes());
        Button.Place();
        Camera.Configure(Settings.Sensitivity, Settings.ShowAgain, Settings.CoverGesture);
    }

    public void DisplayChanged()
    {
        Screens.Invalidate();
        if (Blurred) Lay(Recipes());
        Button.Place();
    }

    public void ShowSettings()
    {
        if (_settingsWindow is null || _settingsWindow.IsDisposed) _settingsWindow = new SettingsForm(this);
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    public void Quit()
    {
        Show();
        Sound.WhenIdle().Wait(TimeSpan.FromSeconds(5));
        Settings.MutedDevice = Sound.MutedDevice;
        Settings.Save(SettingsFile);
        Native.UnregisterHotKey(MessageWindow.Handle, ToggleHotKey);
        Native.UnregisterHotKey(MessageWindow.Handle, ShowHotKey);
        _tray.Visible = false;
        _tray.Dispose();
        Button.Close();
        Camera.Dispose();
        ExitThread();
    }

    public void Fail(Exception exception)
    {
        Unveil();
        MessageBox.Show("Screen Veil ran into a problem and has to close.\n\n" + exception.Message, "Screen Veil",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        Quit();
    }

    /// <summary>Drops every veil at once, from any thread: off the UI thread the windows are only hidden.</summary>
    public void Unveil()
    {
        if (!MessageWindow.InvokeRequired)
        {
            Show();
            return;
        }
        foreach (var veil in _veils)
        {
            try { Native.ShowWindowAsync(veil.Window, Native.SW_HIDE); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        }
    }

    /// <summary>Covers the screens the scope picks, replacing any veil already up.</summary>
    private void Lay(IReadOnlyList<BlurRecipe> recipes)
    {
        var screens = Screens.All();
        var pointer = Screens.At(new PixelPoint(Cursor.Position.X, Cursor.Position.Y));
        var keys = Scopes.Pick(Settings.Scope, screens.Select(s => s.Key).ToList(), pointer?.Key, Settings.Chosen);
        var tint = Looks.Tint(Settings.Look);
        var veils = new List<VeilWindow>();
        foreach (var screen in screens.Where(s => keys.Contains(s.Key)))
        {
            veils.Add(new VeilWindow(screen.Bounds, recipes, tint, Strength.FirstLayer(Settings.Strength)));
            if (Strength.SecondLayer(Settings.Strength) > 0)
                veils.Add(new VeilWindow(screen.Bounds, recipes, tint, Strength.SecondLayer(Settings.Strength)));
        }
        Lift();
        _veils = veils.ToArray();
        foreach (var veil in _veils) veil.Show();
        // Shown again so that it stands above the veil it can lift.
        Button.Hide();
        Button.Show();
    }

    private void Lift()
    {
        var veils = _veils;
        _veils = [];
        foreach (var veil in veils) veil.Dispose();
    }

    /// <summary>The tray glyph, a half-veiled circle: dark on a light taskbar, light on a dark one.</summary>
    private static Icon Glyph(bool lightTaskbar)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var ink = lightTaskbar ? Color.FromArgb(0x1C, 0x20, 0x29) : Color.White;
            using var pen = new Pen(ink, 3);
            using var brush = new SolidBrush(ink);
            g.DrawEllipse(pen, 3, 3, 25, 25);
            g.FillPie(brush, 3, 3, 25, 25, 90, 180);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
