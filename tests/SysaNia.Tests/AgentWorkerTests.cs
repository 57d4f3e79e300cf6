/*
 * Exercises AgentWorker end to end. First, before any site is started, a worker must add one
 * buffered batch beside a truncated leftover file. Then, against a site from StartSite, a fresh
 * worker must deliver the buffered batch and its own telemetry and run four queued commands,
 * reporting each result in order. Once the device is deleted, the worker's execution must end by
 * itself with the stored config cleared. A second test fills the buffer with 500 files and checks
 * that buffering one more drops the oldest.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static SysaNia.Tests.Stands;

namespace SysaNia.Tests;

public sealed class AgentWorkerTests : IDisposable
{
    public void Dispose() => Clean().Wait();

    [Fact]
    public async Task BuffersWhileTheSiteIsDownThenSendsTelemetryRunsCommandsAndStopsOnceTheDeviceIsDeleted()
    {
        await Program.WriteConfig(new AgentConfig("offline-agent", "key", "certificate", "win-offline"));
        Directory.CreateDirectory(BufferDirectory);
        File.WriteAllText(Path.Combine(BufferDirectory, "truncated.json"), "{\"agent_id\":"); // the oldest, left by a crash mid-write
        var offline = new AgentWorker();
        await offline.StartAsync(CancellationToken.None);
        // Two files means the worker added exactly one batch of its own beside the truncated one.
        await Until(() => Task.FromResult(Directory.Exists(BufferDirectory) && Directory.GetFiles(BufferDirectory).Length == 2), 60);
        await offline.StopAsync(CancellationToken.None);

        var site = StartSite();
        try
        {
            // Three answers to Register's prompts: no pairing code, network choice 1 and no
            // location.
            var config = await Register("\n1\n\n");
            await Program.WriteConfig(config);
            // A test service whose process is sleep 300; its pid is read so that a real restart
            // can be told apart from a service left running.
            Sc("create", "PelderixTestService", "binPath=", "sleep 300", "start=", "auto");
            Sc("start", "PelderixTestService");
            var pid = File.ReadAllText(Path.Combine(ScmState, "PelderixTestService", "pid"));
            // Four commands are queued: a health check, a restart with a service name, a start
            // without one and REBOOT, which the worker must refuse.
            foreach (var (action, parameters) in new (string action, object parameters)[] { ("RUN_HEALTH_CHECK", new { }), ("RESTART_SERVICE", new { service_name = "PelderixTestService" }), ("START_SERVICE", new { }), ("REBOOT", new { }) })
                (await Http.PostAsJsonAsync($"{Url}/site/agents/{config.AgentId}/commands", new { action, @params = parameters })).EnsureSuccessStatusCode();

            var worker = new AgentWorker();
            await worker.StartAsync(CancellationToken.None);
            // Done once all four results are in and every buffered file, the truncated one
            // included, is gone.
            await Until(async () => (await Agent(config.AgentId)).GetProperty("results").GetArrayLength() == 4 && Directory.GetFiles(BufferDirectory).Length == 0, 50);
            var agent = await Agent(config.AgentId);
            var batches = agent.GetProperty("batches").EnumerateArray().ToArray();
            // Exactly two batches arrive, the one buffered under offline-agent and one from this
            // worker, so the truncated file was dropped rather than sent; Order puts the hex agent
            // id ahead of offline-agent.
            Assert.Equal(new[] { config.AgentId, "offline-agent" }, batches.Select(b => b.GetProperty("agent_id").GetString()).Order());
            Assert.All(batches, b => Assert.Equal(8, b.GetProperty("series").EnumerateObject().Count()));
            Assert.All(batches, b => Assert.Equal(0, b.GetProperty("series").GetProperty("throughput")[0].GetProperty("v").GetDouble())); // a worker's first sample has nothing to compare with
            var results = agent.GetProperty("results").EnumerateArray().Select(r => (r.GetProperty("success").GetBoolean(), r.GetProperty("result").ToString(), r.GetProperty("error").ToString())).ToArray();
            Assert.Contains("\"device_status\":\"healthy\"", results[0].Item2);
            // The restart reports the service as Running with an empty error.
            Assert.Equal((true, """{"service_name":"PelderixTestService","status":"Running"}""", ""), results[1]);
            Assert.Equal((false, "{}", "service_name is required."), results[2]);
            Assert.Equal((false, "{}", "Action is not in this agent's allowlist."), results[3]);
            Assert.Contains("RUNNING", Sc("query", "PelderixTestService"));
            // A different pid proves the process was stopped and started again.
            Assert.NotEqual(pid, File.ReadAllText(Path.Combine(ScmState, "PelderixTestService", "pid")));

            (await Http.DeleteAsync($"{Url}/site/agents/{config.AgentId}/device")).EnsureSuccessStatusCode();
            // The worker is not stopped here; its execution must complete on its own after the
            // site reports the device deleted.
            await Until(() => Task.FromResult(worker.ExecuteTask!.IsCompleted), 45);
            Assert.Null(await Program.ReadConfig());
            await worker.StopAsync(CancellationToken.None);
        }
        finally { site.Stop(); }
    }

    [Fact]
    public async Task TheBufferKeepsTheNewest500Batches()
    {
        Directory.CreateDirectory(BufferDirectory);
        for (var i = 0; i < 500; i++)
        {
            File.WriteAllText(Path.Combine(BufferDirectory, $"old-{i:D3}.json"), "{}");
            if (i is 0 or 499) Thread.Sleep(50); // the file system's clock is coarse: the first file is the oldest, the batch the newest
        }
        // One more batch goes through BufferTelemetry with 500 files already present.
        await Call<Task>(typeof(AgentWorker), new AgentWorker(), "BufferTelemetry", JsonDocument.Parse("{}").RootElement);
        var kept = Directory.GetFiles(BufferDirectory).Select(Path.GetFileName).ToArray();
        // Still 500 files: the new batch is kept, and old-000, written first, is the one removed.
        Assert.Equal(500, kept.Length);
        Assert.DoesNotContain("old-000.json", kept);
        Assert.Single(kept, name => !name!.StartsWith("old-"));
    }
}
