namespace PrintAgentGui;

/// <summary>Appends log lines to a daily file in AppInfo.LogDir.</summary>
public static class FileLog
{
    private static readonly object Gate = new();

    public static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppInfo.LogDir);
                File.AppendAllText(Path.Combine(AppInfo.LogDir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                    $"{DateTime.Now:HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception) { }   // a log line is never worth stopping the agent for
    }
}
