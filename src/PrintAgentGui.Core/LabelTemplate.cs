namespace PrintAgentGui;

/// <summary>Label layout: paper geometry in mm, the font family and the elements drawn on it.</summary>
public class LabelTemplate
{
    public string name { get; set; } = "Үндсэн";
    public double widthMm { get; set; } = 70;
    public double heightMm { get; set; } = 40;
    public double gapMm { get; set; } = 2;
    public double marginLeftMm { get; set; }
    public double marginRightMm { get; set; }
    public double topAdjustMm { get; set; }
    public double paperBackMm { get; set; }
    public string font { get; set; } = "Arial";
    public List<LabelElement> elements { get; set; } = new();

    /// <summary>The template a new config starts with: org, name, category and inventory text beside a QR code.</summary>
    public static LabelTemplate Default() => new()
    {
        elements = new()
        {
            new() { type = "org", x = 2, y = 2, w = 44, h = 5, font = 7 },
            new() { type = "name", x = 2, y = 8, w = 44, h = 12, font = 9 },
            new() { type = "category", x = 2, y = 21, w = 44, h = 6, font = 7 },
            new() { type = "inventory", x = 2, y = 29, w = 44, h = 7, font = 8 },
            new() { type = "qr", x = 48, y = 9, w = 20, h = 20 },
        }
    };
}
