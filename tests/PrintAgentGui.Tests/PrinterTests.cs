/*
 * Renders labels to bitmaps and runs PrinterService against an ordinary file used as the port,
 * then reads its bytes to check the commands sent. Item builds queue rows, FilePrinter makes the
 * empty port file, and DarkShare measures ink inside one element's box. The open port is shared
 * between PrinterService instances, as the manual print test shows with three separate objects.
 */
using System.Drawing;
using System.Text;
using PrintAgentGui;
using Xunit;

namespace PrintAgentGui.Tests;

/// <summary>Rendering and printing; the printer is a plain file named as its port. One class, since the open port is shared.</summary>
public class PrinterTests
{
    private static QueueItem Item(string id, string epc) => new()
    {
        asset_id = id, epc_hex = epc, name = "Ширээний компьютер", category_name = "Компьютер", inventory_no = "KT-" + id,
    };

    private static Config FilePrinter(out string port)
    {
        port = Path.Combine(Directory.CreateTempSubdirectory().FullName, "printer.port");
        File.WriteAllBytes(port, []);
        // The port file starts empty, so any byte found in it later came from a print.
        return new Config { printer = new PrinterConfig { mode = "usb", port = port }, qrPrefix = "Q/" };
    }

    /// <summary>
    /// Returns the fraction of pixels in the element's box whose red channel is below 128.
    /// Millimetres become pixels by multiplying by 8: x = 1.5 mm starts at column 12.
    /// </summary>
    private static double DarkShare(Bitmap bmp, LabelElement el)
    {
        int dark = 0, all = 0;
        for (var x = (int)(el.x * 8); x < (el.x + el.w) * 8; x++)
            for (var y = (int)(el.y * 8); y < (el.y + el.h) * 8; y++, all++)
                if (bmp.GetPixel(x, y).R < 128) dark++;
        return (double)dark / all;
    }

    [Fact]
    public void Preview_draws_shown_elements_in_their_boxes_at_8_dots_per_mm()
    {
        var cfg = new Config();
        var t = cfg.ActiveTemplate();
        var hidden = t.elements.Single(e => e.type == "category");
        hidden.show = false;

        using var bmp = LabelRenderer.Render(Item("a-1", ""), cfg, "6543210");

        // The default label is 70 × 40 mm, which at 8 dots per mm gives 560 × 320.
        Assert.Equal((560, 320), (bmp.Width, bmp.Height));
        Assert.All(t.elements.Where(e => e.show), e => Assert.True(DarkShare(bmp, e) > 0, e.type));
        Assert.Equal(0, DarkShare(bmp, hidden));
        // A QR code fills its square with dark and light modules alike; text stays thin.
        Assert.InRange(DarkShare(bmp, t.elements.Single(e => e.IsQr)), 0.15, 0.85);
    }

    [Fact]
    public void Manual_print_sends_each_label_with_its_epc_and_copies()
    {
        var cfg = FilePrinter(out var port);
        cfg.copies = 2;
        // As the window does: one instance opens the port, a new one prints, another closes it on exit.
        Assert.True(new PrinterService(cfg, "6543210").Open());
        var printer = new PrinterService(cfg, "6543210");
        var done = new List<(string, bool)>();
        printer.LabelDone += (it, ok) => done.Add((it.asset_id, ok));

        var (printed, failed) = printer.Print([Item("a-1", "A600000000000000000000A1"), Item("a-2", "A600000000000000000000A2")]);
        new PrinterService(cfg, "").Close();
        // After a third instance closed the port, a fresh instance cannot send, so its one item
        // counts as failed.
        Assert.Equal(1, new PrinterService(cfg, "").Print([Item("a-3", "")]).failed);

        Assert.Equal((2, 0), (printed.Count, failed));
        Assert.Equal(new[] { ("a-1", true), ("a-2", true) }, done);
        // Latin1 maps each byte to one char, so the binary bitmap decodes without loss and the
        // ASCII commands stay searchable.
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(port));
        // There is one SIZE header per label, so two labels give two jobs even though copies = 2.
        var jobs = text.Split("SIZE 70 mm,40 mm\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, jobs.Length);
        for (var i = 0; i < 2; i++)
        {
            var job = jobs[i];
            // BITMAP width is in bytes: 560 dots / 8 = 70, over 320 rows, and PRINT 1,2 carries
            // copies = 2. Every command must be found, and their positions must rise in this
            // order.
            var order = new[] { "GAP 2 mm,0 mm", "CLS", "BITMAP 0,0,70,320,0,", $"RFID WRITE \"EPC\",0,\"A600000000000000000000A{i + 1}\"", "PRINT 1,2" }
                .Select(s => job.IndexOf(s, StringComparison.Ordinal)).ToList();
            Assert.DoesNotContain(-1, order);
            Assert.Equal(order.OrderBy(o => o), order);
        }
    }

    [Fact]
    public void Missing_port_fails_open_with_a_log_line_and_print_fails_every_item()
    {
        var cfg = FilePrinter(out var port);
        cfg.printer.port = port + ".missing";
        var printer = new PrinterService(cfg, "");
        var log = new List<string>();
        printer.Log += log.Add;

        Assert.False(printer.Open());
        Assert.Contains(log, l => l.Contains("ERR"));

        // Both items fail, including the one without an EPC, since the port never opened.
        var (printed, failed) = printer.Print([Item("a-1", "E1"), Item("a-2", "")]);
        Assert.Equal((0, 2), (printed.Count, failed));
    }

    [Fact]
    public void Mode_none_renders_and_reports_printed_without_sending()
    {
        var cfg = FilePrinter(out var port);
        cfg.printer.mode = "none";
        var printer = new PrinterService(cfg, "");
        var ok = 0;
        printer.LabelDone += (_, good) => ok += good ? 1 : 0;

        Assert.True(printer.Open());
        var (printed, failed) = printer.Print([Item("a-1", "E1"), Item("a-2", "E2")]);

        Assert.Equal((2, 0, 2), (printed.Count, failed, ok));
        // The port file is still empty: mode none reports success through LabelDone but writes
        // nothing.
        Assert.Equal(0, new FileInfo(port).Length);
    }

    [Fact]
    public void A_port_that_answers_nothing_is_unknown()
    {
        var printer = new PrinterService(FilePrinter(out _), "");
        Assert.True(printer.Open());

        // The port is an empty file, so no status reply comes back.
        var (state, _) = printer.CheckReady();
        printer.Close();

        Assert.Equal(PrinterService.Readiness.Unknown, state);
    }
}
