/*
 * Renders one queue item onto a white bitmap sized from the active template at 8 dots per mm. Each
 * visible element is drawn as text or as a QR code inside its box. PrinterService turns this same
 * bitmap into the printer's bit image.
 */
using System.Drawing;
using System.Drawing.Text;
using QRCoder;

namespace PrintAgentGui;

/// <summary>Draws a label of the active template at the printer's resolution; the preview and the print are the same bitmap.</summary>
public static class LabelRenderer
{
    public const int DotsPerMm = 8;

    public static Bitmap Render(QueueItem item, Config cfg, string orgReg)
    {
        var t = cfg.ActiveTemplate();
        // The default 70 x 40 mm template gives a 560 x 320 bitmap.
        var bmp = new Bitmap(Dots(t.widthMm), Dots(t.heightMm));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // One-bit text rendering leaves no grey edge pixels for the printer's black-and-white
        // threshold to round.
        g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        foreach (var el in t.elements)
        {
            if (!el.show || el.w <= 0) continue;
            var box = new RectangleF(Dots(el.x), Dots(el.y), Dots(el.w), Dots(el.h));
            if (el.IsQr) DrawQr(g, cfg.qrPrefix + item.inventory_no, box);
            else
            {
                // Points to dots: 1 pt is 25.4 / 72 mm.
                using var font = new Font(t.font, (float)(Math.Max(1, el.font) * 25.4 / 72 * DotsPerMm), GraphicsUnit.Pixel);
                g.DrawString(TextOf(el.type, item, cfg, orgReg), font, Brushes.Black, box);
            }
        }
        return bmp;
    }

    private static string TextOf(string type, QueueItem item, Config cfg, string orgReg) => type switch
    {
        "name" => item.name,
        "category" => item.category_name,
        "inventory" => item.inventory_no,
        "org" => !string.IsNullOrEmpty(item.org_register) ? item.org_register
            : !string.IsNullOrEmpty(orgReg) ? orgReg : cfg.orgRegister,
        _ => "",
    } ?? "";

    /// <summary>A square QR code, as large as the box allows, whole dots per module where they fit.</summary>
    private static void DrawQr(Graphics g, string text, RectangleF box)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var n = data.ModuleMatrix.Count;
        var side = Math.Min(box.Width, box.Height);
        // Whole dots keep every module the same size. A 20 mm box is 160 dots; with 29 modules
        // each module gets 5 dots, so the code is 145 dots wide at the box's top-left.
        var module = side >= n ? (float)Math.Floor(side / n) : side / n;
        for (var r = 0; r < n; r++)
            for (var c = 0; c < n; c++)
                if (data.ModuleMatrix[r][c])
                    g.FillRectangle(Brushes.Black, box.X + c * module, box.Y + r * module, module, module);
    }

    /// <summary>
    /// Rounds to the nearest dot, so 2.06 mm becomes 16 dots.
    /// </summary>
    internal static int Dots(double mm) => (int)Math.Round(mm * DotsPerMm);
}
