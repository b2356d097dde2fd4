using System.Text.Json;

namespace PrintAgentGui;

/// <summary>A print report the server has not accepted yet; partial ones are progress, the rest completions.</summary>
public class PendingCompletion
{
    public string jobId { get; set; }
    public List<string> printedIds { get; set; } = new();
    public int failed { get; set; }
    public bool tagged { get; set; }
    public bool partial { get; set; }
}

/// <summary>
/// Offline store of unsent reports, a JSON file beside the config with one entry per job. Used
/// from the printer thread and the UI at once, so every call holds the lock.
/// </summary>
public static class CompletionStore
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(Path.GetDirectoryName(Config.UserPath())!, "pending-completions.json");

    public static List<PendingCompletion> Load()
    {
        lock (Gate)
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<PendingCompletion>>(File.ReadAllText(FilePath)) ?? new()
                : new();
    }

    /// <summary>Merges into the job's entry: printed ids are united, and a final report makes the entry final.</summary>
    public static void Add(PendingCompletion pc)
    {
        lock (Gate)
        {
            var all = Load();
            var entry = all.Find(e => e.jobId == pc.jobId);
            if (entry == null) all.Add(pc);
            else
            {
                entry.printedIds = entry.printedIds.Union(pc.printedIds).ToList();
                entry.tagged = pc.tagged;
                if (!pc.partial)
                {
                    entry.partial = false;
                    entry.failed = pc.failed;
                }
            }
            Write(all);
        }
    }

    public static bool HasFinal(string jobId)
    {
        lock (Gate) return Load().Exists(e => e.jobId == jobId && !e.partial);
    }

    public static void Remove(string jobId)
    {
        lock (Gate)
        {
            var all = Load();
            if (all.RemoveAll(e => e.jobId == jobId) > 0) Write(all);
        }
    }

    private static void Write(List<PendingCompletion> all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
    }
}
