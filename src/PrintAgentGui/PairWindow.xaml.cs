using System.Windows;

namespace PrintAgentGui;

/// <summary>Pairs this computer: the code from the dashboard gives the key and device name saved in the config.</summary>
public partial class PairWindow
{
    public PairWindow()
    {
        InitializeComponent();
        CodeBox.Focus();
    }

    /// <summary>True once a key is saved; the app then opens the main window.</summary>
    public bool Paired { get; private set; }

    private async void OnPair(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            ErrorText.Text = "Холбох кодоо оруулна уу.";
            return;
        }
        PairButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            var path = Config.UserPath();
            var cfg = Config.Load(path);
            var (apiKey, deviceName) = await new ApiClient(cfg).Pair(code, Environment.MachineName);
            cfg.apiKey = apiKey;
            cfg.deviceName = deviceName;
            cfg.Save(path);
            FileLog.Write("info", "paired as " + deviceName);
            Paired = true;
            Close();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Холбогдсонгүй: " + ex.Message;
            PairButton.IsEnabled = true;
        }
    }
}
