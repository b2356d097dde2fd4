/*
 * Reads and writes the settings file and fills in defaults for missing templates or printer
 * settings on load. On Windows the API key is kept encrypted on disk while this object holds it in
 * plain text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrintAgentGui;

/// <summary>The agent's settings, stored as JSON in the user's application-data folder.</summary>
public class Config
{
    public string apiBaseUrl { get; set; } = "https://lanbevel.mn/api/";
    public string apiKey { get; set; } = "";
    public string deviceName { get; set; } = "";
    public bool autoPrint { get; set; }
    public int pollSeconds { get; set; } = 5;
    public bool checkStatus { get; set; } = true;
    /// <summary>
    /// PrinterService sends at least one copy even when this is zero or less.
    /// </summary>
    public int copies { get; set; } = 1;
    public string qrPrefix { get; set; } = "";
    public string orgRegister { get; set; } = "";
    public string updateUrl { get; set; } = "https://lanbevel.mn/printer/latest.json";
    public bool startWithWindows { get; set; }
    public PrinterConfig printer { get; set; } = new();
    public List<LabelTemplate> templates { get; set; } = new() { LabelTemplate.Default() };
    public string selectedTemplate { get; set; } = "";

    private const string Protected = "dpapi:";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string UserPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrintAgent", "config.json");

    public static Config Load(string path)
    {
        // A missing file yields the defaults without creating the file; only Save writes it.
        if (!File.Exists(path)) return new Config();
        var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(path), Json) ?? new Config();
        // Guarantees at least one template, which ActiveTemplate relies on for its fallback.
        if (cfg.templates == null || cfg.templates.Count == 0) cfg.templates = new() { LabelTemplate.Default() };
        cfg.printer ??= new PrinterConfig();
        // On Windows the key is kept encrypted for the current user (DPAPI).
        if (OperatingSystem.IsWindows() && cfg.apiKey?.StartsWith(Protected) == true)
            cfg.apiKey = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(cfg.apiKey[Protected.Length..]), null, DataProtectionScope.CurrentUser));
        return cfg;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Only the serialized node gets the encrypted key, so this object still holds the plain
        // key after saving. Outside Windows the key is written unchanged.
        var node = JsonSerializer.SerializeToNode(this, Json)!;
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(apiKey))
            node["apiKey"] = Protected + Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(apiKey), null, DataProtectionScope.CurrentUser));
        File.WriteAllText(path, node.ToJsonString(Json));
    }

    /// <summary>
    /// An unknown or empty selectedTemplate falls back to the first template; an empty list would
    /// throw here.
    /// </summary>
    public LabelTemplate ActiveTemplate() => templates.Find(t => t.name == selectedTemplate) ?? templates[0];
}

public class PrinterConfig
{
    /// <summary>"usb" prints to the device at port; "none" renders only.</summary>
    public string mode { get; set; } = "usb";
    /// <summary>
    /// PrinterService opens this directly as a file path.
    /// </summary>
    public string port { get; set; } = "";
}
