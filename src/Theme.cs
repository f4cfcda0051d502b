/*
 * The dark blue look shared by every window: the fonts, the palette, the surface painted behind
 * rounded controls, the window gradient, and soft corners drawn over a control's own paint. Corners
 * are painted, never clipped with a Region, so text boxes and buttons keep their full area.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObleTix;

internal static class AppTypography
{
    public static Font Create(float size, bool bold = false) => new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
}

internal static class GradientTheme
{
    public static readonly Color Canvas = Color.FromArgb(14, 20, 26), Surface = Color.FromArgb(22, 32, 40), Text = Color.FromArgb(232, 241, 247),
        Muted = Color.FromArgb(150, 170, 182), Accent = Color.FromArgb(76, 222, 211);

    /// <summary>
    /// Fills the control with its parent's colour, so a rounded shape drawn on top shows the parent
    /// behind its corners.
    /// </summary>
    public static void PaintSurface(Control control, PaintEventArgs e)
    {
        using SolidBrush brush = new(control.Parent?.BackColor ?? Canvas);
        e.Graphics.FillRectangle(brush, control.ClientRectangle);
    }

    public static void Attach(Form form)
    {
        form.Paint += (_, e) =>
        {
            if (form.ClientSize.Width == 0 || form.ClientSize.Height == 0) return;
            using LinearGradientBrush brush = new(form.ClientRectangle, Canvas, Surface, 90f);
            e.Graphics.FillRectangle(brush, form.ClientRectangle);
        };
        form.Resize += (_, _) => form.Invalidate();
    }
}

internal static class SoftStyle
{
    public static GraphicsPath RoundedPath(Rectangle bounds, int diameter)
    {
        GraphicsPath path = new();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90); path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90); path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Paints the control as a rounded box of its BackColor with a blue border, on its parent's
    /// surface.
    /// </summary>
    public static void PaintBox(Control control, PaintEventArgs e, int diameter)
    {
        GradientTheme.PaintSurface(control, e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = RoundedPath(new(0, 0, control.Width - 1, control.Height - 1), Math.Min(diameter, control.Height - 1));
        using SolidBrush fill = new(control.BackColor);
        using Pen border = new(Color.FromArgb(49, 104, 139));
        e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(border, path);
    }

    public static void Round(Control control)
    {
        control.Paint += (_, e) =>
        {
            Rectangle bounds = new(0, 0, control.Width - 1, control.Height - 1);
            if (bounds.Width < 12 || bounds.Height < 12) return;
            using GraphicsPath inside = RoundedPath(bounds, 12), outside = new();
            outside.AddRectangle(new Rectangle(Point.Empty, control.Size)); outside.AddPath(inside, false);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using SolidBrush corners = new(control.Parent?.BackColor ?? GradientTheme.Canvas);
            using Pen border = new(control is Button button ? button.FlatAppearance.BorderColor : Color.FromArgb(58, 82, 88));
            e.Graphics.FillPath(corners, outside);
            e.Graphics.DrawPath(border, inside);
        };
        control.Invalidate();
    }
}
