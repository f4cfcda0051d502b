/*
 * The dialog the crosshair editor opens to choose a colour. The hex box (#RRGGBB) and the Red,
 * Green and Blue numbers follow each other; the swatch shows the colour, and Apply is enabled only
 * while the hex box holds a valid value. Apply closes the dialog with DialogResult.OK and
 * SelectedColor set.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ObleTix;

internal sealed class CrosshairColorPicker : Form
{
    /// <summary>
    /// MaxLength 7 fits "#" plus six hex digits, and the box upper-cases what is typed.
    /// </summary>
    public readonly TextBox Hex = new() { Left = 132, Top = 20, Width = 150, MaxLength = 7, BorderStyle = BorderStyle.FixedSingle, CharacterCasing = CharacterCasing.Upper };
    public readonly BlueNumber Red = new(), Green = new(), Blue = new();
    public readonly Button ApplyButton = new() { Text = "Применить", Left = 132, Top = 212, Width = 150, Height = 38, FlatStyle = FlatStyle.Flat };
    private readonly ColorChip swatch = new() { Left = 20, Top = 20, Size = new(92, 92) };
    /// <summary>
    /// syncing breaks the feedback loop between the two inputs. When FromHex sets the numbers,
    /// FromNumbers returns early. When FromNumbers sets the hex text, FromHex still updates Apply
    /// but stops before parsing.
    /// </summary>
    private bool syncing;
    public Color SelectedColor { get; private set; }

    public CrosshairColorPicker(Color color)
    {
        Text = "Цвет прицела"; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent; ClientSize = new(304, 268);
        BackColor = GradientTheme.Canvas; ForeColor = GradientTheme.Text; Font = AppTypography.Create(10);
        Hex.BackColor = Color.FromArgb(28, 39, 47); Hex.ForeColor = GradientTheme.Text;
        ApplyButton.BackColor = Color.FromArgb(27, 95, 92); ApplyButton.FlatAppearance.BorderColor = GradientTheme.Accent;
        Controls.Add(swatch); Controls.Add(Hex); Controls.Add(ApplyButton);
        int top = 62;
        // The three number boxes stack 48 pixels apart, at tops 62, 110 and 158.
        foreach ((BlueNumber number, string name) in new[] { (Red, "R"), (Green, "G"), (Blue, "B") })
        {
            Controls.Add(new Label { Text = name, Left = 132, Top = top + 8, Width = 20, ForeColor = GradientTheme.Muted });
            number.Minimum = 0; number.Maximum = 255; number.SetBounds(156, top, 126, 34);
            number.BackColor = Color.FromArgb(28, 39, 47); number.ForeColor = GradientTheme.Text;
            number.ValueChanged += (_, _) => FromNumbers();
            Controls.Add(number); top += 48;
        }
        Hex.TextChanged += (_, _) => FromHex();
        ApplyButton.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        // The colour is set only after the handlers are attached. The text changes from empty to a
        // hex value, so FromHex fills the numbers, the swatch and SelectedColor.
        Hex.Text = HexOf(color);
        AcceptButton = ApplyButton;
    }

    private void FromHex()
    {
        // Apply is enabled only for "#" followed by exactly six hex digits. The check runs even
        // during syncing, so a partly typed value disables Apply.
        ApplyButton.Enabled = Regex.IsMatch(Hex.Text, "^#[0-9A-Fa-f]{6}$");
        if (!ApplyButton.Enabled || syncing) return;
        // The six digits carry no alpha, so the colour is forced opaque. For example, "#FF8000"
        // gives R 255, G 128, B 0.
        Color color = Color.FromArgb(255, Color.FromArgb(int.Parse(Hex.Text.Substring(1), NumberStyles.HexNumber)));
        syncing = true;
        Red.Value = color.R; Green.Value = color.G; Blue.Value = color.B;
        syncing = false;
        Preview(color);
    }

    private void FromNumbers()
    {
        if (syncing) return;
        // FromArgb with three channels gives an opaque colour.
        Color color = Color.FromArgb(Red.Value, Green.Value, Blue.Value);
        syncing = true;
        Hex.Text = HexOf(color);
        syncing = false;
        Preview(color);
    }

    private static string HexOf(Color color) => "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");

    private void Preview(Color color) { SelectedColor = color; swatch.SelectedColor = color; }
}
