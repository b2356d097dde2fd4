// Part of the server stand-in (see Program.cs): the endpoints and their state.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PrintServer;

public static class StubServer
{
    private sealed record Row(JsonObject Item)
    {
        public bool Printed { get; set; }
        public string Id => (string)Item["asset_id"];
    }

    private sealed class Job
    {
        public string Id;
        public List<Row> Rows;
        public bool Claimed;
        public bool Done => Rows.All(r => r.Printed);
        public object Pending => new { jobId = Id, rows = Rows.Where(r => !r.Printed).Select(r => r.Item) };
    }

    private sealed record Report(List<string> printedIds, int failed, bool tagged);
    private sealed record PairRequest(string code, string deviceName);

    /// <summary>Builds the app with fresh state from seed.json; the tests start it on a free loopback port.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!;
        var gate = new object();
        var codes = seed["codes"]!.AsArray().Select(c => (string)c).ToHashSet();
        var keys = new Dictionary<string, string>();   // key -> device name
        var jobs = seed["jobs"]!.AsArray().Select(j => new Job
        {
            Id = (string)j!["jobId"],
            Rows = j["rows"]!.AsArray().Select(r => new Row(r!.DeepClone().AsObject())).ToList(),
        }).ToList();

        IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
        // Every call but pairing needs a key this server issued.
        IResult Guarded(HttpRequest req, Func<IResult> handle)
        {
            lock (gate) return keys.ContainsKey(req.Headers["X-Api-Key"].ToString()) ? handle() : Error(401, "invalid_api_key");
        }
        IResult OnJob(HttpRequest req, string jobId, Func<Job, IResult> handle)
            => Guarded(req, () => jobs.Find(j => j.Id == jobId) is { } job ? handle(job) : Error(404, "job_not_found"));

        var api = app.MapGroup("/api/device");
        api.MapPost("/pair", (PairRequest body) =>
        {
            lock (gate)
            {
                if (body?.code == null || !codes.Remove(body.code)) return Error(400, "invalid_code");
                var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant() + "."
                    + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                var name = string.IsNullOrWhiteSpace(body.deviceName) ? "device-" + keys.Count : body.deviceName;
                keys[key] = name;
                return Results.Json(new { apiKey = key, deviceName = name });
            }
        });
        api.MapGet("/bootstrap", (HttpRequest req) => Guarded(req, () => Results.Json(seed["org"])));
        api.MapGet("/print-jobs", (HttpRequest req, int? limit) => Guarded(req,
            () => Results.Json(jobs.Where(j => !j.Claimed && !j.Done).Take(limit ?? 100).Select(j => j.Pending).ToList())));
        api.MapPost("/print-jobs/claim", (HttpRequest req) => Guarded(req, () =>
        {
            var job = jobs.FirstOrDefault(j => !j.Claimed && !j.Done);
            if (job == null) return Results.NoContent();
            job.Claimed = true;
            return Results.Json(job.Pending);
        }));
        api.MapPost("/print-jobs/{jobId}/progress", (HttpRequest req, string jobId, Report body) => OnJob(req, jobId, job =>
        {
            Mark(job, body.printedIds);
            return Results.Json(new { ok = true });
        }));
        api.MapPost("/print-jobs/{jobId}/complete", (HttpRequest req, string jobId, Report body) => OnJob(req, jobId, job =>
        {
            Mark(job, body.printedIds);
            // Done when no row is left; otherwise pending again with the rest.
            job.Claimed = false;
            if (job.Done) jobs.Remove(job);
            return Results.Json(new { ok = true, done = job.Done });
        }));
        app.MapGet("/printer/latest.json", () => Results.Json(seed["latest"]));
        return app;
    }

    private static void Mark(Job job, List<string> ids)
    {
        foreach (var row in job.Rows)
            if (ids?.Contains(row.Id) == true) row.Printed = true;
    }
}
