/*
 * Derives the version and the log folder, and wraps shell launches and the per-user autostart
 * registry value.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace PrintAgentGui;

/// <summary>The program's version, paths and the shell actions the window asks for.</summary>
public static class AppInfo
{
    public static string Version { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);
    public static string VersionText => "v" + Version;
    public static string ExePath => Environment.ProcessPath ?? "";
    public static string LogDir => Path.Combine(Path.GetDirectoryName(Config.UserPath())!, "logs");

    public static void OpenFolder(string path)
    {
        // Creating the folder first lets a log folder that does not exist yet still open.
        Directory.CreateDirectory(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    public static void OpenInBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>Adds or removes the agent in the current user's Run key.</summary>
    public static void SetStartWithWindows(bool on)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so that a path with spaces runs as one command. Removing a value that
        // is absent does not throw.
        if (on) run.SetValue("PrintAgent", $"\"{ExePath}\"");
        else run.DeleteValue("PrintAgent", false);
    }
}
