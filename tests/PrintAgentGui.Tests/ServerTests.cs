/*
 * Runs ApiClient, UpdateChecker and CompletionStore against the web server that TestEnv starts on
 * a loopback port. Most tests pair first through StartPaired, which spends its pairing code and
 * builds a client with the returned key and device name. Each server is disposed by await using.
 * The completion store sits under the temp XDG_CONFIG_HOME that TestEnv sets at module load.
 */
using PrintAgentGui;
using Xunit;

namespace PrintAgentGui.Tests;

/// <summary>The agent's server side through ApiClient against the server stand-in.</summary>
public class ServerTests
{
    [Fact]
    public async Task Connect_reads_organisation_and_a_wrong_key_is_an_auth_error()
    {
        var (server, api) = await TestEnv.StartPaired();
        await using var _ = server;

        var info = await api.BootstrapFull();
        Assert.Equal(("Туршилтын байгууллага", "Төв салбар", "6543210", "https://assets.example/a/"),
            (info.OrgName, info.BranchName, info.OrgRegistrationNo, info.QrPrefix));

        var wrong = new ApiClient(new Config { apiBaseUrl = server.Urls.First() + "/api", apiKey = "nope.nope" });
        // A wrong key surfaces as an exception whose message starts with the HTTP status and
        // carries the error code from the body.
        var e = await Assert.ThrowsAnyAsync<Exception>(wrong.BootstrapFull);
        Assert.StartsWith("401", e.Message);
        Assert.Contains("invalid_api_key", e.Message);
    }

    [Fact]
    public async Task Pairing_code_gives_a_key_once()
    {
        var (server, cfg) = await TestEnv.StartServer();
        await using var _ = server;

        var (key, device) = await new ApiClient(cfg).Pair("175064", "office-pc");
        Assert.Matches(@"^\w+\.\w+$", key);
        Assert.Equal("office-pc", device);

        // A second use of the same code fails; the message is the status, a space and the raw JSON
        // body.
        var e = await Assert.ThrowsAnyAsync<Exception>(() => new ApiClient(cfg).Pair("175064", "other-pc"));
        Assert.Equal("400 {\"error\":\"invalid_code\"}", e.Message);
    }

    [Fact]
    public async Task Queue_lists_pending_jobs_with_their_rows()
    {
        var (server, api) = await TestEnv.StartPaired();
        await using var _ = server;

        var jobs = await api.FetchPendingJobs(100);
        Assert.Equal(new[] { "job-0001-office", "job-0002-store", "job-0003-branch" }, jobs.Select(j => j.jobId));
        Assert.Equal(new[] { 3, 2, 2 }, jobs.Select(j => j.rows.Count));
        Assert.Equal("A60001000000000000000102", jobs[0].rows[1].epc_hex);

        // FetchQueue flattens rows across jobs in order and stops at the limit: the first job's 3
        // rows plus the second job's first row make 4.
        var queue = await api.FetchQueue(4);
        Assert.Equal(new[] { "a-101", "a-102", "a-103", "a-201" }, queue.Select(q => q.asset_id));
    }

    [Fact]
    public async Task Claim_progress_and_completion_drive_the_job_state()
    {
        var (server, api) = await TestEnv.StartPaired();
        await using var _ = server;

        // FetchNextJob claims the first pending job, which then drops out of the pending list.
        var job = await api.FetchNextJob();
        Assert.Equal("job-0001-office", job.jobId);
        Assert.DoesNotContain(await api.FetchPendingJobs(100), j => j.jobId == job.jobId);

        await api.ReportProgress(job.jobId, ["a-101"], true);
        // a-101 went through ReportProgress and a-102 is completed here with one failure, so the
        // job returns to pending with only a-103 left.
        await api.CompleteJob(job.jobId, [job.rows[1]], 1);
        var again = Assert.Single(await api.FetchPendingJobs(100), j => j.jobId == job.jobId);
        Assert.Equal("a-103", Assert.Single(again.rows).asset_id);

        job = await api.FetchNextJob();
        Assert.Equal(("job-0001-office", 1), (job.jobId, job.rows.Count));
        await api.CompleteJob(job.jobId, job.rows, 0);
        Assert.DoesNotContain(await api.FetchPendingJobs(100), j => j.jobId == job.jobId);

        // Claims each remaining job and completes it by asset ids until FetchNextJob returns null.
        for (var left = await api.FetchNextJob(); left != null; left = await api.FetchNextJob())
            await api.CompleteJobIds(left.jobId, left.rows.Select(r => r.asset_id).ToList(), 0, true);
        Assert.Null(await api.FetchNextJob());
        Assert.Empty(await api.FetchPendingJobs(100));
    }

    [Fact]
    public async Task Update_check_reads_the_manifest_and_compares_versions()
    {
        var (server, cfg) = await TestEnv.StartServer();
        await using var _ = server;

        var latest = await UpdateChecker.CheckAsync(cfg.updateUrl);
        Assert.Equal(("1.1.0", "2026-12-01"), (latest.Version, latest.Released));
        Assert.False(string.IsNullOrEmpty(latest.Notes));
        Assert.True(UpdateChecker.IsNewer(latest.Version, "1.0.0"));
        Assert.False(UpdateChecker.IsNewer(latest.Version, "1.1.0"));
        // Versions compare part by part as numbers, so 1.2.0 is older than 1.10.0 although it
        // sorts later as text. A non-numeric version throws.
        Assert.False(UpdateChecker.IsNewer("1.2.0", "1.10.0"));
        Assert.ThrowsAny<Exception>(() => UpdateChecker.IsNewer("latest", "1.0.0"));
    }

    [Fact]
    public void Completion_store_merges_per_job_and_only_a_final_report_hides_the_job()
    {
        CompletionStore.Add(new PendingCompletion { jobId = "store-1", printedIds = ["a", "b"], partial = true, tagged = true });
        // Entries are keyed by jobId, and a partial report alone does not count as final.
        Assert.False(CompletionStore.HasFinal("store-1"));

        CompletionStore.Add(new PendingCompletion { jobId = "store-1", printedIds = ["b", "c"], failed = 2, tagged = true });
        Assert.True(CompletionStore.HasFinal("store-1"));
        CompletionStore.Add(new PendingCompletion { jobId = "store-1", printedIds = ["d"], partial = true });
        // The ids are merged in first-seen order with b kept once. failed comes from the final
        // report, and partial stays false after a later partial add.
        var entry = Assert.Single(CompletionStore.Load(), e => e.jobId == "store-1");
        Assert.Equal(new[] { "a", "b", "c", "d" }, entry.printedIds);
        Assert.Equal((2, false), (entry.failed, entry.partial));

        CompletionStore.Remove("store-1");
        Assert.DoesNotContain(CompletionStore.Load(), e => e.jobId == "store-1");
        // Remove drops the entry and with it the final flag.
        Assert.False(CompletionStore.HasFinal("store-1"));
    }
}
