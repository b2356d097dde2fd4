/*
 * Round-trips Config through a JSON file, checks the defaults Load gives when the file is absent,
 * and checks that FileLog appends to a per-day file. Each test gets its own path from TempFile, so
 * runs never read each other's settings.
 */
using PrintAgentGui;
using Xunit;

namespace PrintAgentGui.Tests;

public class ConfigTests
{
    /// <summary>
    /// Each call makes a fresh temp subdirectory and returns a path inside it that has not been
    /// written yet, so Load here meets a missing file.
    /// </summary>
    private static string TempFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "config.json");

    [Fact]
    public void Save_then_Load_keeps_settings_printer_and_templates()
    {
        var path = TempFile();
        var cfg = new Config
        {
            apiBaseUrl = "http://127.0.0.1:5080/api/", apiKey = "k1.secret", deviceName = "pc-1", autoPrint = true,
            pollSeconds = 9, checkStatus = false, copies = 3, qrPrefix = "Q/", orgRegister = "123",
            printer = new PrinterConfig { mode = "none", port = "/tmp/p" },
        };
        var extra = new LabelTemplate { name = "Жижиг", widthMm = 50, heightMm = 30, paperBackMm = 1.5, font = "DejaVu Sans" };
        extra.elements.Add(new LabelElement { type = "qr", show = false, x = 1.5, y = 2, w = 10, h = 10, font = 6 });
        cfg.templates.Add(extra);
        cfg.selectedTemplate = "Жижиг";
        cfg.Save(path);

        var back = Config.Load(path);

        Assert.Equal(("http://127.0.0.1:5080/api/", "k1.secret", "pc-1", true, 9, false, 3, "Q/", "123"),
            (back.apiBaseUrl, back.apiKey, back.deviceName, back.autoPrint, back.pollSeconds, back.checkStatus, back.copies, back.qrPrefix, back.orgRegister));
        Assert.Equal(("none", "/tmp/p"), (back.printer.mode, back.printer.port));
        // Two templates: the built-in one a new Config already holds, plus the one added above.
        Assert.Equal(2, back.templates.Count);
        // ActiveTemplate picks the template whose name matches selectedTemplate, so reading Жижиг
        // back shows that the selection survived the reload.
        var t = back.ActiveTemplate();
        Assert.Equal(("Жижиг", 50.0, 30.0, 1.5, "DejaVu Sans"), (t.name, t.widthMm, t.heightMm, t.paperBackMm, t.font));
        var el = Assert.Single(t.elements);
        Assert.Equal(("qr", false, 1.5, 2.0, 10.0, 10.0, 6.0), (el.type, el.show, el.x, el.y, el.w, el.h, el.font));
    }

    [Fact]
    public void Missing_file_gives_defaults_and_unknown_selection_falls_back_to_first_template()
    {
        var cfg = Config.Load(TempFile());

        Assert.Equal(("usb", 5, true, 1), (cfg.printer.mode, cfg.pollSeconds, cfg.checkStatus, cfg.copies));
        var only = Assert.Single(cfg.templates);
        Assert.NotEmpty(only.elements);
        cfg.templates.Add(new LabelTemplate { name = "Өөр" });
        cfg.selectedTemplate = "байхгүй";
        // Same, not Equal: the fallback hands back the first template object itself, not a copy.
        Assert.Same(only, cfg.ActiveTemplate());
    }
}

public class FileLogTests
{
    [Fact]
    public void Write_appends_to_the_daily_file_in_the_log_folder()
    {
        FileLog.Write("warn", "update check: test line");

        // The name is the local date as yyyy-MM-dd plus .log, and each line ends with the level in
        // brackets and then the message.
        var file = Path.Combine(AppInfo.LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        Assert.Contains(File.ReadAllLines(file), l => l.EndsWith("[warn] update check: test line"));
    }
}
