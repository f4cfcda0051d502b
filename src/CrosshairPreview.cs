/*
 * Renders the current settings as a sample. Draw paints into a 161-pixel bitmap centred at 80,80,
 * as in the overlay window, and a colour matrix with alpha factor Opacity/100 blends it onto the
 * control, matching the overlay's form opacity. Without settings only the background is painted.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ObleTix {
internal sealed class CrosshairPreview : Control
{
    public CrosshairSettings Settings;
    public CrosshairPreview() { DoubleBuffered=true; Height=140; Dock=DockStyle.Top; BackColor=Color.FromArgb(43,46,48); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        if (Settings==null) return;
        using (var bitmap=new Bitmap(161,161)) {
            using (var buffer=Graphics.FromImage(bitmap)) CrosshairOverlay.Draw(buffer,new Point(80,80),Settings);
            var matrix=new System.Drawing.Imaging.ColorMatrix { Matrix33=Settings.Opacity/100.0f };
            using (var attributes=new ImageAttributes()) {
                attributes.SetColorMatrix(matrix);
                e.Graphics.DrawImage(bitmap,new Rectangle(Width/2-80,Height/2-80,161,161),0,0,161,161,GraphicsUnit.Pixel,attributes);
            }
        }
    }
}
}
