namespace ScreenVeil;

/// <summary>
/// The app's hidden window: never shown, it is there to be found by name and to take Windows'
/// messages — links handed over by a new start, display changes and hot keys.
/// </summary>
internal sealed class MessageWindow : Form
{
    private readonly VeilApp _app;

    public MessageWindow(VeilApp app)
    {
        _app = app;
        Text = LinkMessage.WindowName;
        ShowInTaskbar = false;
        CreateHandle();
    }

    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(false);

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case Native.WM_COPYDATA:
                _app.RunLink(LinkMessage.Read(m));
                m.Result = new IntPtr(1);
                return;
            case Native.WM_HOTKEY:
                _app.HotKey(m.WParam.ToInt32());
                return;
            case Native.WM_DISPLAYCHANGE:
                _app.DisplayChanged();
                break;
        }
        base.WndProc(ref m);
    }
}
