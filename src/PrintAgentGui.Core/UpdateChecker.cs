using System.Net.Http.Json;

namespace PrintAgentGui;

/// <summary>Reads the update manifest {version, released, notes} and compares versions.</summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<UpdateInfo> CheckAsync(string url)
        => await Http.GetFromJsonAsync<UpdateInfo>(url) ?? throw new InvalidDataException("empty update manifest");

    /// <summary>Throws on a malformed version, so a bad manifest is an error and not "up to date".</summary>
    public static bool IsNewer(string latest, string current) => Version.Parse(latest) > Version.Parse(current);
}

public class UpdateInfo
{
    public string Version { get; set; }
    public string Released { get; set; }
    public string Notes { get; set; }
}
