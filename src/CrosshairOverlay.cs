/*
 * Shows a borderless, topmost 161-pixel window centred on one screen and draws a crosshair in it
 * from CrosshairSettings. The static Draw routine is also used by the preset tiles and the
 * preview. Mouse input passes through the window for two reasons: the extended styles added in
 * CreateParams, and the replies WndProc gives to hit-test and activation messages. A colour key
 * makes the background transparent, while form Opacity applies the percentage. TestLiveWindow
 * checks these settings on a real window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObleTix {
internal sealed class CrosshairOverlay : Form {
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr window, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    const int WM_NCHITTEST = 0x0084, WM_MOUSEACTIVATE = 0x21, HTTRANSPARENT = -1, MA_NOACTIVATE = 3;
    const int WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_LAYERED = 0x00080000;
    public const int OverlayStyles = WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED;
    readonly CrosshairSettings settings;
    public CrosshairOverlay(CrosshairSettings settings, Rectangle screen) {
        this.settings = settings;
        this.AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true;
        StartPosition = FormStartPosition.Manual;
        // The colour key must differ from the crosshair colour, or the crosshair pixels would be
        // keyed out as well; a magenta crosshair therefore gets a cyan background.
        BackColor = settings.Color.ToArgb() == Color.Magenta.ToArgb() ? Color.Cyan : Color.Magenta;
        TransparencyKey = BackColor; Opacity = settings.Opacity / 100.0;
        Bounds = CenteredBounds(screen);
        DoubleBuffered = true;
    }
    /// <summary>
    /// The window is 161 pixels square so that pixel 80 is its exact middle. On a 1920 x 1080
    /// screen at the origin it spans x 880 to 1040, and its pixel 80 lands on 960.
    /// </summary>
    public static Rectangle CenteredBounds(Rectangle screen) {
        return new Rectangle(screen.Left + screen.Width / 2 - 80, screen.Top + screen.Height / 2 - 80, 161, 161);
    }
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams {
        get { CreateParams p = base.CreateParams; p.ExStyle |= OverlayStyles; return p; }
    }
    protected override void WndProc(ref Message m) {
        // HTTRANSPARENT hands mouse input to the window underneath, and MA_NOACTIVATE stops a
        // click from taking focus.
        if (m.Msg == WM_NCHITTEST) { m.Result = new IntPtr(HTTRANSPARENT); return; }
        if (m.Msg == WM_MOUSEACTIVATE) { m.Result = new IntPtr(MA_NOACTIVATE); return; }
        base.WndProc(ref m);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Draw(e.Graphics, new Point(80, 80), settings);
    }
    /// <summary>
    /// Shape 1 draws a ring, 2 a filled dot, 3 a cross with a centre gap, and any other value a
    /// gapless cross. Size is the full diameter or span.
    /// </summary>
    internal static void Draw(Graphics graphics, Point center, CrosshairSettings settings) {
        float x = center.X, y = center.Y, radius = settings.Size / 2.0f;
        using (var pen = new Pen(settings.Color, settings.Thickness)) {
            using (var brush = new SolidBrush(settings.Color)) {
                if (settings.Shape == 1) graphics.DrawEllipse(pen, x - radius, y - radius, settings.Size, settings.Size);
                else if (settings.Shape == 2) graphics.FillEllipse(brush, x - radius, y - radius, settings.Size, settings.Size);
                else {
                    float gap = settings.Shape == 3 ? settings.Gap / 2.0f : 0f;
                    // Pushing the outer ends out by the half gap keeps each arm Size/2 long: Size
                    // 8 with Gap 2 gives arms from 1 to 5 pixels off centre.
                    radius += gap;
                    graphics.DrawLine(pen, x - radius, y, x - gap, y);
                    graphics.DrawLine(pen, x + gap, y, x + radius, y);
                    graphics.DrawLine(pen, x, y - radius, x, y - gap);
                    graphics.DrawLine(pen, x, y + gap, x, y + radius);
                }
            }
        }
    }
    internal int ExtendedStyle { get { return CreateParams.ExStyle; } }
    /// <summary>
    /// Pumps messages after Show so the window exists, then reads the extended style (slot -20) and
    /// the two message replies. The colour key flag must be set; below 100 percent the alpha flag
    /// too, with the layered alpha within 1 of Opacity*255/100, so 86 gives 219.3 and accepts 219.
    /// At 100 percent the form sets the colour key alone.
    /// </summary>
    internal void TestLiveWindow() {
        Show(); Application.DoEvents();
        if ((GetWindowLong(Handle, -20) & OverlayStyles) != OverlayStyles
            || SendMessage(Handle, WM_NCHITTEST, IntPtr.Zero, IntPtr.Zero).ToInt64() != HTTRANSPARENT
            || SendMessage(Handle, WM_MOUSEACTIVATE, IntPtr.Zero, IntPtr.Zero).ToInt64() != MA_NOACTIVATE)
            throw new Exception("live overlay input transparency");
        uint key, flags; byte alpha;
        if (!GetLayeredWindowAttributes(Handle, out key, out alpha, out flags)
            || (flags & 0x1) == 0 || settings.Opacity < 100 && ((flags & 0x2) == 0 || Math.Abs(alpha - settings.Opacity * 255 / 100.0) > 1))
            throw new Exception("live layered transparency");
        Close();
    }
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetLayeredWindowAttributes(IntPtr window, out uint key, out byte alpha, out uint flags);
}
}
