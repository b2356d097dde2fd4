/*
 * Each public call becomes one request through Send, which joins the path to apiBaseUrl,
 * serializes any body and parses the reply. The Config is held by reference, so its key and base
 * address are read again on every call.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace PrintAgentGui;

/// <summary>
/// Client of the asset-register server's device API. Every call but pairing sends the key in
/// X-Api-Key; a non-success answer throws with the status code and the body in the message.
/// </summary>
public class ApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults match property names regardless of case, so the PascalCase BootstrapInfo
    /// properties bind to camelCase JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Config _cfg;

    public ApiClient(Config cfg) => _cfg = cfg;

    /// <summary>False when the printer mode writes no RFID tag.</summary>
    public bool TaggedFlag => _cfg.printer?.mode != "none";

    public async Task<(string apiKey, string deviceName)> Pair(string code, string deviceName)
    {
        var res = await Send<JsonElement>(HttpMethod.Post, "device/pair", new { code, deviceName }, false);
        // A reply that lacks either property throws KeyNotFoundException from GetProperty.
        return (res.GetProperty("apiKey").GetString(), res.GetProperty("deviceName").GetString());
    }

    public Task<BootstrapInfo> BootstrapFull() => Send<BootstrapInfo>(HttpMethod.Get, "device/bootstrap");

    public async Task<List<ClaimedJob>> FetchPendingJobs(int limit)
        => await Send<List<ClaimedJob>>(HttpMethod.Get, $"device/print-jobs?limit={limit}") ?? new();

    public async Task<List<QueueItem>> FetchQueue(int n)
        => (await FetchPendingJobs(n)).SelectMany(j => j.rows).Take(n).ToList();

    /// <summary>Claims the oldest pending job; null when there is none.</summary>
    public Task<ClaimedJob> FetchNextJob() => Send<ClaimedJob>(HttpMethod.Post, "device/print-jobs/claim");

    public Task ReportProgress(string jobId, List<string> printedIds, bool tagged)
        => Send<JsonElement>(HttpMethod.Post, $"device/print-jobs/{Uri.EscapeDataString(jobId)}/progress", new { printedIds, tagged });

    /// <summary>
    /// Items with no asset id are left out, and the tagged flag comes from the printer mode, not
    /// from the caller.
    /// </summary>
    public Task CompleteJob(string jobId, List<QueueItem> printed, int failed)
        => CompleteJobIds(jobId, printed.Select(p => p.asset_id).Where(id => !string.IsNullOrEmpty(id)).ToList(), failed, TaggedFlag);

    public Task CompleteJobIds(string jobId, List<string> printedIds, int failed, bool tagged)
        => Send<JsonElement>(HttpMethod.Post, $"device/print-jobs/{Uri.EscapeDataString(jobId)}/complete", new { printedIds, failed, tagged });

    private async Task<T> Send<T>(HttpMethod method, string path, object body = null, bool withKey = true)
    {
        // The trailing slash of the base is trimmed before one is added, so a base ending in /api/
        // and one ending in /api both give /api/device/pair.
        using var req = new HttpRequestMessage(method, _cfg.apiBaseUrl.TrimEnd('/') + "/" + path);
        if (withKey) req.Headers.Add("X-Api-Key", _cfg.apiKey ?? "");
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode) throw new HttpRequestException($"{(int)res.StatusCode} {text}");
        // A blank body, as with a 204 answer, returns default: null for classes and an undefined
        // JsonElement for reports.
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, Json);
    }
}

public class QueueItem
{
    public string asset_id { get; set; }
    public string epc_hex { get; set; }
    public string name { get; set; }
    public string category_name { get; set; }
    public string inventory_no { get; set; }
    public string org_register { get; set; }
}

/// <summary>A print job with the rows it still has to print.</summary>
public class ClaimedJob
{
    public string jobId { get; set; }
    public List<QueueItem> rows { get; set; } = new();
}

public class BootstrapInfo
{
    public string OrgName { get; set; }
    public string BranchName { get; set; }
    public string OrgRegistrationNo { get; set; }
    public string QrPrefix { get; set; }
}
