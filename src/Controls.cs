/*
 * The program's own controls in the dark blue style: the colour sliders, the drop-down choice, the
 * number box with step arrows, the colour chip, and the styled buttons, tabs, profile picker and
 * check box that MainForm places.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObleTix;

/// <summary>
/// A slider painted as a dark track with a blue filled part and a round thumb; mouse drags and the
/// arrow and page keys move it by SmallChange and LargeChange.
/// </summary>
internal sealed class BlueSlider : Control
{
    private int value;
    public int Minimum { get; set; }
    public int Maximum { get; set; } = 100;
    public int SmallChange { get; set; } = 1;
    public int LargeChange { get; set; } = 5;
    public TickStyle TickStyle { get; set; }
    public event EventHandler? ValueChanged;

    public BlueSlider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
    }

    public int Value
    {
        get => value;
        set
        {
            // Out-of-range values are clamped rather than rejected, so with range 0-100 setting
            // 130 stores 100. The early return means setting the same value again neither repaints
            // nor raises ValueChanged.
            int clamped = Math.Max(Minimum, Math.Min(Maximum, value));
            if (clamped == this.value) return;
            this.value = clamped; Invalidate(); ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Maps Value onto the track, which runs from x=10 to Width-10. For example, with range 0-100,
    /// Width 220 and Value 50 the thumb sits at 10 + 50*200/100 = 110. The long cast keeps the
    /// product from overflowing on wide ranges, and equal Minimum and Maximum put the thumb at the
    /// left end instead of dividing by zero.
    /// </summary>
    private int ThumbX => 10 + (Maximum == Minimum ? 0 : (int)((long)(Value - Minimum) * (Width - 20) / (Maximum - Minimum)));

    protected override void OnPaint(PaintEventArgs e)
    {
        // The themed surface goes down first, so the track, fill and thumb are drawn over it.
        GradientTheme.PaintSurface(this, e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int middle = Height / 2;
        // The track is 6 pixels tall and centred on the middle row, and Math.Max keeps its width
        // at zero or more when the control is narrower than 20 pixels.
        using (SolidBrush track = new(Color.FromArgb(38, 52, 66))) e.Graphics.FillRectangle(track, 10, middle - 3, Math.Max(0, Width - 20), 6);
        using SolidBrush blue = new(Color.FromArgb(64, 156, 255));
        // The blue part runs from the left end of the track to the thumb centre, so it grows with
        // Value.
        e.Graphics.FillRectangle(blue, 10, middle - 3, ThumbX - 10, 6);
        e.Graphics.FillEllipse(blue, ThumbX - 9, middle - 9, 18, 18);
        // The focus ring is a 22-pixel circle around the 18-pixel thumb, and the focus handlers
        // below invalidate the control so it appears and disappears.
        if (Focused) using (Pen focus = new(GradientTheme.Accent)) e.Graphics.DrawEllipse(focus, ThumbX - 11, middle - 11, 22, 22);
    }

    /// <summary>
    /// Taking focus on a click lets the arrow keys reach the slider afterwards. A press jumps
    /// straight to the pointer, while a move only follows it when the left button is held.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); MoveTo(e); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (e.Button == MouseButtons.Left) MoveTo(e); }
    private void MoveTo(MouseEventArgs e)
    {
        // Converts the pointer X to a value snapped to a multiple of SmallChange counted from
        // Minimum. For example, with Width 220, range 0-100 and SmallChange 5, X=73 gives
        // 63*100/200 = 31.5, then 6.3 steps, which rounds to 6, giving 30. Points past either end
        // give out-of-range values that the setter clamps. When the control is 20 pixels or
        // narrower there is no track, so the pointer is ignored.
        if (Width > 20) Value = Minimum + (int)Math.Round((double)(e.X - 10) * (Maximum - Minimum) / (Width - 20) / SmallChange) * SmallChange;
    }

    /// <summary>
    /// Arrow keys normally move focus between controls; declaring them input keys routes them to
    /// OnKeyDown instead.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Every step goes through the Value setter, so the result stays within Minimum and
        // Maximum.
        if (e.KeyCode is Keys.Right or Keys.Up) Value += SmallChange;
        else if (e.KeyCode is Keys.Left or Keys.Down) Value -= SmallChange;
        else if (e.KeyCode == Keys.PageUp) Value += LargeChange;
        else if (e.KeyCode == Keys.PageDown) Value -= LargeChange;
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}

/// <summary>
/// A drop-down choice: a rounded box showing the selected item whose click opens a menu of all
/// items; picking one selects it.
/// </summary>
internal sealed class BlueChoice : Control
{
    /// <summary>
    /// -1 means no selection, and the box then shows empty text.
    /// </summary>
    private int selectedIndex = -1;
    private ContextMenuStrip? menu;
    /// <summary>
    /// Items can be changed freely. Nothing repaints or adjusts the selection when it changes, so
    /// painting checks the index against the current count.
    /// </summary>
    public readonly List<object> Items = new();
    public event EventHandler? SelectedIndexChanged;

    public BlueChoice()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = 36; Cursor = Cursors.Hand;
    }

    public int SelectedIndex
    {
        get => selectedIndex;
        set
        {
            // There is no range check here; an index outside Items simply paints as empty text.
            // The event fires only on a real change.
            if (value == selectedIndex) return;
            selectedIndex = value; Invalidate(); SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        SoftStyle.PaintBox(this, e, 12);
        string text = selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex].ToString() : string.Empty;
        // The text area leaves 36 pixels at the right for the chevron and ends long items with an
        // ellipsis.
        TextRenderer.DrawText(e.Graphics, text, Font, new Rectangle(10, 0, Math.Max(1, Width - 36), Height), ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using Pen chevron = new(GradientTheme.Accent, 2);
        int x = Width - 18, y = Height / 2;
        e.Graphics.DrawLines(chevron, new Point[] { new(x - 5, y - 2), new(x, y + 3), new(x + 5, y - 2) });
    }

    protected override void OnClick(EventArgs e) { base.OnClick(e); ShowMenu(); }

    private void ShowMenu()
    {
        // Any menu still open is closed first, so at most one is tracked in the menu field.
        menu?.Close();
        ContextMenuStrip opened = new() { BackColor = BackColor, ForeColor = ForeColor, ShowImageMargin = false };
        for (int i = 0; i < Items.Count; i++)
        {
            // The loop variable of a for loop is shared by every iteration. This copy gives each
            // click handler its own index.
            int index = i;
            ToolStripMenuItem item = new(Items[i].ToString()) { Checked = i == selectedIndex, ForeColor = ForeColor };
            item.Click += (_, _) => SelectedIndex = index;
            opened.Items.Add(item);
        }
        // The field is cleared only if it still refers to this menu, so a newer menu opened
        // meanwhile stays tracked. Disposal is posted with BeginInvoke so it runs after the Closed
        // event returns rather than inside it.
        opened.Closed += (_, _) => { if (ReferenceEquals(menu, opened)) menu = null; BeginInvoke(new Action(opened.Dispose)); };
        menu = opened;
        // The menu is at least as wide as the control and opens right below it.
        opened.MinimumSize = new(Width, 0);
        opened.Show(this, new Point(0, Height));
    }

    /// <summary>
    /// Opens the menu, checks that it lists every item, then closes it and checks that it is gone.
    /// </summary>
    internal void TestMenuLifecycle()
    {
        // DoEvents lets the show and close messages be processed before each check. Each failure
        // throws a plain Exception with a short tag.
        ShowMenu(); Application.DoEvents();
        if (menu is null || menu.Items.Count != Items.Count) throw new Exception("choice menu items");
        ContextMenuStrip opened = menu;
        opened.Close(); Application.DoEvents();
        // After closing, the Closed handler must already have reset the menu field to null.
        if (menu is not null || opened.Visible) throw new Exception("choice menu close");
    }

    protected override void Dispose(bool disposing)
    {
        // A menu that is still open is disposed together with the control.
        if (disposing) menu?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// A whole-number box: a text box (Controls[0]) beside up and down arrows drawn at the right edge.
/// A click on the upper half of the arrows steps up, on the lower half down; typed numbers are
/// taken within Minimum and Maximum.
/// </summary>
internal sealed class BlueNumber : Control
{
    /// <summary>
    /// The arrow strip width is shared by the text box layout, the arrow painting and the click hit
    /// test.
    /// </summary>
    private const int ArrowWidth = 24;
    private int value;
    /// <summary>
    /// The text starts as "0" to match the initial value of 0.
    /// </summary>
    private readonly TextBox box = new() { BorderStyle = BorderStyle.None, TextAlign = HorizontalAlignment.Center, Text = "0" };
    public int Minimum { get; set; }
    public int Maximum { get; set; } = 100;
    public event EventHandler? ValueChanged;

    public BlueNumber()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Controls.Add(box);
        // Each edit that parses as a whole number sets Value at once, while text that does not
        // parse is ignored. On leaving the box, the text is rewritten to the stored value. For
        // example, with Maximum 255, typing 300 stores 255 but still shows 300 until focus leaves.
        box.TextChanged += (_, _) => { if (int.TryParse(box.Text, out int typed)) Value = typed; };
        box.Leave += (_, _) => box.Text = value.ToString();
        Height = 34;
    }

    public int Value
    {
        get => value;
        set
        {
            int clamped = Math.Max(Minimum, Math.Min(Maximum, value));
            // While the box has focus the text is left alone, so a clamp does not overwrite what
            // the user is typing. Otherwise the text is corrected even when the value itself is
            // unchanged.
            if (box.Text != clamped.ToString() && !box.Focused) box.Text = clamped.ToString();
            if (clamped == this.value) return;
            this.value = clamped; ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        box.Font = Font;
        // The box sits 8 pixels from the left, centred vertically, and its width leaves ArrowWidth
        // plus 14 pixels for the arrows.
        box.SetBounds(8, Math.Max(0, (Height - box.Height) / 2), Math.Max(1, Width - ArrowWidth - 14), box.Height);
    }

    /// <summary>
    /// The inner box takes on the control's colours so it blends into the painted frame.
    /// </summary>
    protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); box.BackColor = BackColor; }
    protected override void OnForeColorChanged(EventArgs e) { base.OnForeColorChanged(e); box.ForeColor = ForeColor; }

    protected override void OnPaint(PaintEventArgs e)
    {
        SoftStyle.PaintBox(this, e, 10);
        using SolidBrush arrow = new(GradientTheme.Accent);
        // Both triangles are centred in the arrow strip, pointing up above the middle row and down
        // below it.
        int x = Width - ArrowWidth / 2 - 2, y = Height / 2;
        e.Graphics.FillPolygon(arrow, new Point[] { new(x - 5, y - 3), new(x + 5, y - 3), new(x, y - 8) });
        e.Graphics.FillPolygon(arrow, new Point[] { new(x - 5, y + 3), new(x + 5, y + 3), new(x, y + 8) });
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only left clicks within ArrowWidth+4 pixels of the right edge step the value; clicks
        // elsewhere do nothing here.
        if (e.Button != MouseButtons.Left || e.X < Width - ArrowWidth - 4) return;
        Value += e.Y < Height / 2 ? 1 : -1;
        // The text is set directly because the setter skips the text while the box has focus.
        box.Text = value.ToString();
    }
}

/// <summary>
/// A rounded swatch of the selected colour; MainForm opens the colour picker on its Click.
/// </summary>
internal sealed class ColorChip : Control
{
    private Color selectedColor = Color.White;

    public ColorChip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
    }

    public Color SelectedColor { get => selectedColor; set { selectedColor = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        GradientTheme.PaintSurface(this, e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = SoftStyle.RoundedPath(new(2, 2, Width - 5, Height - 5), Math.Max(1, Math.Min(10, Height - 5)));
        using SolidBrush fill = new(selectedColor);
        using Pen border = new(Color.FromArgb(49, 104, 139), 2);
        e.Graphics.FillPath(fill, path); e.Graphics.DrawPath(border, path);
    }
}

/// <summary>
/// One of the two icon-only buttons above the tabs; while its effect is active it gets an accent
/// frame and a status dot, cyan for the crosshair and green for colour correction.
/// </summary>
internal sealed class StatusIconButton : Button
{
    private bool active;
    public bool IsCrosshair { get; set; }
    public bool Active { get => active; set { active = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // An inactive button looks like a plain button.
        if (!active) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Color accent = IsCrosshair ? GradientTheme.Accent : Color.FromArgb(120, 220, 140);
        using Pen frame = new(accent, 2);
        using SolidBrush dot = new(accent);
        e.Graphics.DrawRectangle(frame, 1, 1, Width - 3, Height - 3);
        // The frame is inset by 1 pixel, and an 8-pixel dot sits near the top-right corner.
        e.Graphics.FillEllipse(dot, Width - 14, 6, 8, 8);
    }
}

internal sealed class ConfigSidebarButton : Button
{
    public ConfigSidebarButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; TextAlign = ContentAlignment.MiddleCenter; }
}

internal sealed class PaletteButton : Button
{
    public PaletteButton() { FlatStyle = FlatStyle.Flat; TextImageRelation = TextImageRelation.ImageBeforeText; }
}

internal sealed class DiscordSupportButton : Button
{
    public DiscordSupportButton() { FlatStyle = FlatStyle.Flat; TextImageRelation = TextImageRelation.ImageAboveText; ImageAlign = ContentAlignment.MiddleCenter; }
}

internal sealed class PageTabs : TabControl
{
    public PageTabs() { Padding = new(12, 4); }
}

internal sealed class ProfilePicker : ComboBox
{
    public ProfilePicker() { DropDownStyle = ComboBoxStyle.DropDownList; FlatStyle = FlatStyle.Flat; }
}

internal sealed class SettingsCheckBox : CheckBox
{
    public SettingsCheckBox() { FlatStyle = FlatStyle.Flat; Cursor = Cursors.Hand; }
}
