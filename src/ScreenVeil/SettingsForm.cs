namespace ScreenVeil;

/// <summary>The settings window: each change is kept at once and an up veil takes it at once.</summary>
internal sealed class SettingsForm : Form
{
    private static readonly string[] ScopeOrder = [Scopes.All, Scopes.Own, Scopes.Chosen];
    private static readonly string[] SensitivityOrder = [Sensitivity.Maximum, Sensitivity.Balanced, Sensitivity.Strict];

    private readonly VeilApp _app;
    private readonly TableLayoutPanel _table = new() { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(12) };
    private readonly ComboBox _cameras = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly List<string> _cameraIds = [""];
    private readonly Label _cameraStatus = new() { AutoSize = true, MaximumSize = new Size(260, 0) };
    private readonly CheckedListBox _screens = new() { CheckOnClick = true, Height = 60, Width = 260 };

    public SettingsForm(VeilApp app)
    {
        _app = app;
        var settings = app.Settings;
        Text = "Screen Veil settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_table);

        var look = Choices(Looks.All.Select(Looks.Title), Looks.All.ToList().IndexOf(settings.Look));
        look.SelectedIndexChanged += (_, _) => Change(() => settings.Look = Looks.All[look.SelectedIndex]);
        Row("Look", look);

        var scope = Choices(ScopeOrder.Select(Scopes.Title), Array.IndexOf(ScopeOrder, settings.Scope));
        scope.SelectedIndexChanged += (_, _) => Change(() =>
        {
            settings.Scope = ScopeOrder[scope.SelectedIndex];
            _screens.Enabled = settings.Scope == Scopes.Chosen;
        });
        Row("Covers", scope);

        foreach (var screen in Screens.All())
            _screens.Items.Add(screen.Key, settings.Chosen.Contains(screen.Key, StringComparer.OrdinalIgnoreCase));
        _screens.Enabled = settings.Scope == Scopes.Chosen;
        // ItemCheck comes before the tick changes, so the ticked screens are read once it has.
        _screens.ItemCheck += (_, e) => BeginInvoke(new Action(() => Change(() => settings.Chosen = _screens.CheckedItems.Cast<string>().ToList())));
        Row("Screens", _screens);

        var strength = new TrackBar { Minimum = Strength.Min, Maximum = Strength.Max, Value = settings.Strength, TickFrequency = 10, Width = 260 };
        strength.ValueChanged += (_, _) => Change(() => settings.Strength = strength.Value);
        Row("Strength", strength);

        var size = Choices(Enumerable.Range(0, 3).Select(ButtonSizes.Title), settings.ButtonSize);
        size.SelectedIndexChanged += (_, _) => Change(() => settings.ButtonSize = size.SelectedIndex);
        Row("Button size", size);

        var idle = new NumericUpDown { Minimum = 20, Maximum = 100, Value = settings.IdlePercent, Width = 60 };
        idle.ValueChanged += (_, _) => Change(() => settings.IdlePercent = ButtonSizes.ClampIdle((int)idle.Value));
        Row("Button when idle (%)", idle);

        HotKeyRow("Blur or show", VeilApp.ToggleHotKey, () => VeilKeys.Describe(settings.ToggleModifiers, settings.ToggleKey));
        HotKeyRow("Show", VeilApp.ShowHotKey, () => VeilKeys.Describe(settings.ShowModifiers, settings.ShowKey));

        CheckRow("Camera", "Watch with the camera", settings.Camera, on => settings.Camera = on, camera: true);
        _cameras.Items.Add("Any camera");
        _cameras.SelectedIndex = 0;
        _cameras.SelectedIndexChanged += (_, _) => Change(() => settings.CameraId = _cameraIds[_cameras.SelectedIndex], camera: true);
        Row("", _cameras);

        var sensitivity = Choices(SensitivityOrder.Select(Sensitivity.Title), Array.IndexOf(SensitivityOrder, settings.Sensitivity));
        var detail = new Label { Text = Sensitivity.Detail(settings.Sensitivity), AutoSize = true, MaximumSize = new Size(260, 0) };
        sensitivity.SelectedIndexChanged += (_, _) => Change(() =>
        {
            settings.Sensitivity = SensitivityOrder[sensitivity.SelectedIndex];
            detail.Text = Sensitivity.Detail(settings.Sensitivity);
        });
        Row("Sensitivity", sensitivity);
        Row("", detail);

        CheckRow("", "Show the screens again when they leave", settings.ShowAgain, on => settings.ShowAgain = on);
        CheckRow("", "Covering the camera blurs or shows the screens", settings.CoverGesture, on => settings.CoverGesture = on);
        Row("", _cameraStatus);
        CameraChanged();
        _app.Camera.Changed += CameraChanged;
        FormClosed += (_, _) => _app.Camera.Changed -= CameraChanged;
        ListCameras();

        CheckRow("Sound", "Mute the speakers", settings.Mute, on => settings.Mute = on);
        CheckRow("", "Pause what is playing", settings.Pause, on => settings.Pause = on);
        CheckRow("", "Play it again afterwards", settings.PlayAgain, on => settings.PlayAgain = on);

        var blurNow = new Button { Text = "Blur now", AutoSize = true };
        blurNow.Click += (_, _) => _app.Blur("settings");
        var report = new Button { Text = "Activity report…", AutoSize = true };
        report.Click += (_, _) => _app.Report();
        var clear = new Button { Text = "Clear history", AutoSize = true };
        clear.Click += (_, _) => _app.Log.Clear();
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([blurNow, report, clear]);
        Row("", buttons);
    }

    private void Row(string label, Control control)
    {
        _table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        _table.Controls.Add(control);
    }

    /// <summary>A box that shows a shortcut and takes a new combination pressed in it, with the reason beneath when it is refused.</summary>
    private void HotKeyRow(string label, int id, Func<string> describe)
    {
        var box = new TextBox { Text = describe(), Width = 260, ShortcutsEnabled = false };
        var why = new Label { AutoSize = true, MaximumSize = new Size(260, 0), ForeColor = Color.Firebrick };
        box.KeyDown += (_, e) =>
        {
            e.SuppressKeyPress = true;
            if (e.KeyCode is Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin) return;
            var modifiers = (e.Control ? VeilKeys.ModControl : 0) | (e.Alt ? VeilKeys.ModAlt : 0) | (e.Shift ? VeilKeys.ModShift : 0);
            why.Text = _app.ChangeHotKey(id, modifiers, (uint)e.KeyCode) ?? "";
            box.Text = describe();
        };
        Row(label, box);
        Row("", why);
    }

    private void CheckRow(string label, string text, bool on, Action<bool> set, bool camera = false)
    {
        var box = new CheckBox { Text = text, Checked = on, AutoSize = true };
        box.CheckedChanged += (_, _) => Change(() => set(box.Checked), camera);
        Row(label, box);
    }

    private static ComboBox Choices(IEnumerable<string> titles, int selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        box.Items.AddRange(titles.ToArray<object>());
        box.SelectedIndex = Math.Max(0, selected);
        return box;
    }

    private void Change(Action change, bool camera = false)
    {
        change();
        _app.SettingsChanged();
        if (camera) _app.WatchCamera();
    }

    private void CameraChanged() => _cameraStatus.Text = _app.Camera.StatusText;

    /// <summary>Fills the camera list once the cameras are known, with the chosen one selected.</summary>
    private async void ListCameras()
    {
        foreach (var (id, name) in await CameraWatch.CamerasAsync())
        {
            _cameraIds.Add(id);
            _cameras.Items.Add(name);
        }
        var chosen = _cameraIds.IndexOf(_app.Settings.CameraId);
        if (chosen > 0) _cameras.SelectedIndex = chosen;
    }
}
