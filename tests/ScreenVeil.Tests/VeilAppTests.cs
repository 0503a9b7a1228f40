/*
 * Drives a running app through the TestApp harness and checks its Blurred flag, its veils and the
 * saved settings.json. The inputs are the menu, screenveil: links, a WM_COPYDATA message, the
 * settings window, mouse events on the floating button, WM_HOTKEY messages, a camera picture named
 * by an environment variable, and the uninstall switch. Every test except the uninstall one starts
 * an app before its try block and calls Quit in finally, so a failed assertion still closes the
 * app.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Valnovik.Common;

namespace ScreenVeil.Tests;

public class VeilAppTests
{
    [Fact]
    public void MenuBlurCoversEveryScreenAndShowLiftsIt()
    {
        var app = TestApp.Start();
        try
        {
            app.Toggle("menu");
            Assert.True(app.Blurred);
            // Comparing the left edges in order means there must be one veil per screen, in the
            // same order as Screens.All; a missing or extra veil changes the sequence and fails.
            Assert.Equal(Screens.All().Select(s => s.Bounds.Left), app.Veils.Select(v => v.Bounds.Left));
            Assert.All(app.Veils, v => Assert.Equal(BlurRecipe.SolidCover, v.Recipe));
            app.Toggle("menu");
            Assert.False(app.Blurred);
            // The second menu toggle must leave no veil at all in the list.
            Assert.Empty(app.Veils);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void LinksBlurToggleAndIgnoreUnknownWords()
    {
        var app = TestApp.Start();
        try
        {
            app.RunLink("screenveil:blur");
            Assert.True(app.Blurred);
            // An unknown word has no effect, so the blur stays on.
            app.RunLink("screenveil:nothing");
            Assert.True(app.Blurred);
            app.RunLink("screenveil:toggle");
            Assert.False(app.Blurred);
            app.RunLink("screenveil:toggle");
            // This runs after the second toggle has blurred again, so the false result shows that
            // the "//show/" form with slashes and a trailing slash still reaches the show word.
            app.RunLink("screenveil://show/");
            Assert.False(app.Blurred);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void LinkHandedOverByWmCopyDataRuns()
    {
        var app = TestApp.Start();
        // The payload is the bare word, without the screenveil: prefix, as a null-terminated
        // UTF-16 string.
        var text = Marshal.StringToHGlobalUni("blur");
        var data = Marshal.AllocHGlobal(Marshal.SizeOf<Native.COPYDATASTRUCT>());
        try
        {
            // cbData of 10 is the four UTF-16 characters of "blur" at 2 bytes each, plus the
            // 2-byte terminator.
            Marshal.StructureToPtr(new Native.COPYDATASTRUCT { cbData = 10, lpData = text }, data, false);
            TestApp.Send(app, Native.WM_COPYDATA, IntPtr.Zero, data);
            Assert.True(app.Blurred);
        }
        finally
        {
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(text);
            app.Quit();
        }
    }

    [Fact]
    public void SettingsWindowBlursAndKeepsItsChangesAcrossARestart()
    {
        var app = TestApp.Start();
        try
        {
            app.ShowSettings();
            // Last picks the newest SettingsForm if more than one is open.
            var window = Application.OpenForms.OfType<SettingsForm>().Last();
            // Each combo is found by an item it holds; the test expects index 1 of the looks to be
            // saved as Looks.Light and index 2 of the scopes as Scopes.Chosen.
            TestApp.Find<ComboBox>(window, c => c.Items.Contains("Dark glass")).SelectedIndex = 1;
            TestApp.Find<ComboBox>(window, c => c.Items.Contains("Screens I choose")).SelectedIndex = 2;
            TestApp.Find<TrackBar>(window, _ => true).Value = 150;
            TestApp.Find<Button>(window, b => b.Text == "Blur now").PerformClick();
            Assert.True(app.Blurred);
            // Past the default strength a second layer stands over each screen.
            Assert.Equal(2 * Screens.All().Count, app.Veils.Count);
            window.Close();

            // Reading settings.json back from VeilApp.Folder checks that the choices reached disk,
            // not only the in-memory Settings.
            var again = VeilSettings.Load(Path.Combine(VeilApp.Folder, "settings.json"));
            Assert.Equal((Looks.Light, Scopes.Chosen, 150), (again.Look, again.Scope, again.Strength));
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void ButtonClickTogglesAndADragSettlesOnTheNearerEdge()
    {
        var app = TestApp.Start();
        try
        {
            var button = app.Button;
            // MouseEventArgs carry positions relative to the button, so screen points are shifted
            // by the button's Left and Top.
            MouseEventArgs At(int x, int y) => new(MouseButtons.Left, 1, x - button.Left, y - button.Top, 0);
            // Press moves the real cursor before each raised event, so Cursor.Position and the
            // event position agree at press and at release.
            void Press(int x, int y, int toX, int toY)
            {
                Cursor.Position = new Point(x, y);
                TestApp.Raise(button, "OnMouseDown", At(x, y));
                Cursor.Position = new Point(toX, toY);
                TestApp.Raise(button, "OnMouseMove", At(toX, toY));
                TestApp.Raise(button, "OnMouseUp", At(toX, toY));
            }
            var (cx, cy) = (button.Left + button.Width / 2, button.Top + button.Height / 2);
            // A press that moves no further than the threshold is still a click.
            Press(cx, cy, cx + VeilLook.DragThreshold, cy);
            Assert.True(app.Blurred);
            // A press with no movement toggles back to shown.
            Press(cx, cy, cx, cy);
            Assert.False(app.Blurred);

            // A drag well beyond the threshold does not toggle, and the chosen side is stored both
            // in Settings and on disk.
            Press(cx, cy, 100, 150);
            Assert.False(app.Blurred);
            Assert.Equal(0, app.Settings.Spot.Side);
            Assert.Equal(0, VeilSettings.Load(Path.Combine(VeilApp.Folder, "settings.json")).Spot.Side);
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void HotKeysToggleAndShowAndARefusedCombinationLeavesTheOldOne()
    {
        var app = TestApp.Start();
        try
        {
            // WM_HOTKEY carries the hot-key id in wParam, and that id selects the action.
            TestApp.Send(app, Native.WM_HOTKEY, new IntPtr(VeilApp.ToggleHotKey), IntPtr.Zero);
            Assert.True(app.Blurred);
            TestApp.Send(app, Native.WM_HOTKEY, new IntPtr(VeilApp.ShowHotKey), IntPtr.Zero);
            Assert.False(app.Blurred);
            // A second show while already shown leaves the screens unblurred, so show is not a
            // toggle.
            TestApp.Send(app, Native.WM_HOTKEY, new IntPtr(VeilApp.ShowHotKey), IntPtr.Zero);
            Assert.False(app.Blurred);

            // A non-null result marks a refused change: Shift+B is turned down, and the toggle
            // combination still reads Ctrl+Alt+B.
            Assert.NotNull(app.ChangeHotKey(VeilApp.ToggleHotKey, VeilKeys.ModShift, 'B'));
            Assert.Equal("Ctrl+Alt+B", VeilKeys.Describe(app.Settings.ToggleModifiers, app.Settings.ToggleKey));
            // A null result means the change is accepted; 0x70 is the F1 virtual-key code,
            // described as Shift+Windows+F1.
            Assert.Null(app.ChangeHotKey(VeilApp.ShowHotKey, VeilKeys.ModWin | VeilKeys.ModShift, 0x70));
            Assert.Equal("Shift+Windows+F1", VeilKeys.Describe(app.Settings.ShowModifiers, app.Settings.ShowKey));
        }
        finally { app.Quit(); }
    }

    [Fact]
    public void SomeoneElseBeforeTheCameraVeilsTheScreens()
    {
        // The picture is gray with two white boxes of different sizes, and the test expects
        // exactly one other to be counted.
        var picture = Path.Combine(Path.GetTempPath(), "ScreenVeil.Tests", "camera.png");
        using (var frame = new Bitmap(320, 240))
        using (var g = Graphics.FromImage(frame))
        {
            g.Clear(Color.Gray);
            g.FillRectangle(Brushes.White, 110, 60, 100, 120);
            g.FillRectangle(Brushes.White, 10, 20, 40, 40);
            Directory.CreateDirectory(Path.GetDirectoryName(picture)!);
            frame.Save(picture);
        }
        // The variable is set before Start and cleared after Quit, so later tests start without
        // it.
        Environment.SetEnvironmentVariable("SCREENVEIL_CAMERA", picture);
        var app = TestApp.Start();
        try
        {
            app.Settings.Camera = true;
            app.WatchCamera();
            // The blur arrives later, so the test pumps messages until Blurred is true and fails
            // if PumpUntil gives up.
            Assert.True(TestApp.PumpUntil(() => app.Blurred));
            Assert.Equal(1, app.Camera.Others);
        }
        finally
        {
            app.Quit();
            Environment.SetEnvironmentVariable("SCREENVEIL_CAMERA", null);
        }
    }

    [Fact]
    public void UninstallRemovesTheLinkProtocolAndTheSignInEntry()
    {
        LinkProtocol.Register();
        SignInStartup.Enable(VeilProduct.Product, "ScreenVeil.exe");
        // Removing the link protocol first means the uninstall must also succeed when that key is
        // already gone; afterwards neither the class key nor the Run value may remain.
        LinkProtocol.Remove();
        Assert.False(SelfInstall.Run(VeilProduct.Product, ["--uninstall"]));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\screenveil"));
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The null-conditional covers a Run key that does not exist at all.
        Assert.Null(run?.GetValue(VeilProduct.Product.AppUserModelId));
    }
}
