using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace ScreenVeil;

/// <summary>
/// The floating button: a small round window above the veil. A click toggles the veil; a press
/// that moves is a drag, and on release the button glides to the nearer edge. Left alone, it dims.
/// </summary>
internal sealed class ButtonWindow : OverlayWindow
{
    private readonly VeilApp _app;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    private ScreenInfo? _screen;
    private PixelPoint? _pressedAt;
    private Point _grip;
    private bool _dragging, _hovering;
    private PixelPoint _glideFrom, _glideTo;
    private long _glideStart = -1, _leftAt;

    public ButtonWindow(VeilApp app)
    {
        _app = app;
        Text = "Screen Veil button";
        BackColor = Color.FromArgb(0x1C, 0x20, 0x29);
        DoubleBuffered = true;
        _timer.Tick += (_, _) => Animate();
        Place();
    }

    /// <summary>The primary screen's work area, pulled in by the edge margin.</summary>
    private PixelRect Area => _screen!.Work.Inset(_screen.Px(VeilLook.EdgeMargin));

    /// <summary>Puts the button at the spot and size in settings, and redraws it.</summary>
    public void Place()
    {
        var screens = Screens.All();
        _screen = screens.FirstOrDefault(s => s.Primary) ?? screens.FirstOrDefault();
        if (_screen is null) return;
        var size = _screen.Px(ButtonSizes.Diameter(_app.Settings.ButtonSize)) + 2 * _screen.Px(VeilLook.ShadowRoom);
        var at = ButtonPlacement.Place(Area, size, _app.Settings.Spot);
        Bounds = new Rectangle(at.X, at.Y, size, size);
        using var round = new GraphicsPath();
        round.AddEllipse(0, 0, size, size);
        Region = new Region(round);
        Dim();
        Invalidate();
    }

    /// <summary>Starts the wait before the button dims to its idle opacity.</summary>
    private void Dim()
    {
        _leftAt = _clock.ElapsedMilliseconds;
        if (!_hovering) _timer.Start();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var room = _screen?.Px(VeilLook.ShadowRoom) ?? VeilLook.ShadowRoom;
        var face = new Rectangle(room, room, Width - 2 * room - 1, Height - 2 * room - 1);
        using (var shadow = new SolidBrush(Color.FromArgb(0x40, 0, 0, 0)))
            g.FillEllipse(shadow, face.X - room / 2, face.Y, face.Width + room, face.Height + room);
        using (var fill = new SolidBrush(Color.FromArgb(unchecked((int)(_app.Blurred ? VeilLook.ButtonBlurred : VeilLook.ButtonClear)))))
            g.FillEllipse(fill, face);
        using var ring = new Pen(Color.FromArgb(unchecked((int)VeilLook.ButtonRing)), Math.Max(1, room / 2));
        g.DrawEllipse(ring, face);
        // An eye, open while the screens are clear and closed while they are veiled.
        var eye = Rectangle.Inflate(face, -face.Width / 4, -face.Height / 3);
        using var ink = new Pen(Color.White, Math.Max(1.5f, face.Width / 18f));
        if (_app.Blurred)
        {
            g.DrawArc(ink, eye, 20, 140);
        }
        else
        {
            g.DrawEllipse(ink, eye);
            using var pupil = new SolidBrush(Color.White);
            g.FillEllipse(pupil, Rectangle.Inflate(new Rectangle(eye.X + eye.Width / 2, eye.Y + eye.Height / 2, 0, 0), eye.Height / 4, eye.Height / 4));
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hovering = true;
        Opacity = 1;
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovering = false;
        Dim();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressedAt = new PixelPoint(Cursor.Position.X, Cursor.Position.Y);
            _grip = e.Location;
            _dragging = false;
            _glideStart = -1;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_pressedAt is { } down && _screen is not null)
        {
            var now = new PixelPoint(Cursor.Position.X, Cursor.Position.Y);
            _dragging |= ButtonPlacement.IsDrag(down, now, _screen.Px(VeilLook.DragThreshold));
            if (_dragging)
            {
                var at = ButtonPlacement.KeepInside(_screen.Bounds, Width, new PixelPoint(now.X - _grip.X, now.Y - _grip.Y));
                Location = new Point(at.X, at.Y);
            }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_pressedAt is null || e.Button != MouseButtons.Left) return;
        _pressedAt = null;
        if (!_dragging)
        {
            _app.Toggle("button");
            return;
        }
        var (to, spot) = ButtonPlacement.Settle(Area, Width, new PixelPoint(Left, Top));
        _app.Settings.Spot = spot;
        _app.SettingsChanged();
        _glideFrom = new PixelPoint(Left, Top);
        _glideTo = to;
        _glideStart = _clock.ElapsedMilliseconds;
        _timer.Start();
        base.OnMouseUp(e);
    }

    /// <summary>One step of the glide to the edge and of the fade to idle.</summary>
    private void Animate()
    {
        var now = _clock.ElapsedMilliseconds;
        if (_glideStart >= 0)
        {
            var t = (now - _glideStart) / (double)VeilLook.GlideMilliseconds;
            var at = ButtonPlacement.Glide(_glideFrom, _glideTo, t);
            Location = new Point(at.X, at.Y);
            if (t >= 1) _glideStart = -1;
        }
        var idle = ButtonSizes.ClampIdle(_app.Settings.IdlePercent) / 100.0;
        var fade = _hovering ? 0 : Math.Clamp((now - _leftAt - VeilLook.DimAfterMilliseconds) / (double)VeilLook.DimMilliseconds, 0, 1);
        Opacity = 1 - (1 - idle) * fade;
        if (_glideStart < 0 && (_hovering || fade >= 1)) _timer.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
