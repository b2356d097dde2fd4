using System.Text.Json.Serialization;

namespace PrintAgentGui;

/// <summary>One field of a label: its kind, whether it shows, its box in mm and its font size in points.</summary>
public class LabelElement : ObservableObject
{
    private string _type = "name";
    public string type { get => _type; set => Set(ref _type, value); }
    private bool _show = true;
    public bool show { get => _show; set => Set(ref _show, value); }
    private double _x, _y, _w, _h;
    public double x { get => _x; set => Set(ref _x, value); }
    public double y { get => _y; set => Set(ref _y, value); }
    public double w { get => _w; set => Set(ref _w, value); }
    public double h { get => _h; set => Set(ref _h, value); }
    private double _font = 8;
    public double font { get => _font; set => Set(ref _font, value); }

    [JsonIgnore] public bool IsQr => type == "qr";

    /// <summary>Caption shown in the designer and the element list.</summary>
    [JsonIgnore]
    public string Label => type switch
    {
        "name" => "Нэр",
        "category" => "Ангилал",
        "inventory" => "Инвентарийн дугаар",
        "org" => "Байгууллагын регистр",
        "qr" => "QR код",
        _ => type,
    };
}
