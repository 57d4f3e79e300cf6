/*
 * Runs a background service that, on a fixed interval, samples machine and network metrics, posts
 * them as a telemetry batch, executes commands queued by the API and replays telemetry saved to
 * disk during earlier failures. ExecuteAsync obtains the agent configuration first, because its
 * token becomes the default request header and its interval sets the timer. Each tick then calls
 * Collect, SendTelemetryBatch, ProcessCommands and FlushBufferedTelemetry in that order. Failed
 * batches become JSON files in a shared buffer directory, which later ticks drain oldest first. A
 * deleted-device signal from any step ends the loop after re-registration.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace SysaNia;

internal sealed class AgentWorker : BackgroundService
{
    /// <summary>
    /// One client is shared by all requests, so the agent key header added in ExecuteAsync applies
    /// to every later call.
    /// </summary>
    private readonly HttpClient _client = new() { BaseAddress = new Uri(Program.ApiUrl) };
    private static readonly string BufferDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PELDERIX", "Agent", "buffer");
    private readonly PerformanceCounter _cpuCounter = new("Processor", "% Processor Time", "_Total");
    /// <summary>
    /// Byte total and Stopwatch timestamp from the previous Collect; a timestamp of 0 means no
    /// earlier sample, so the first throughput reading is 0.
    /// </summary>
    private long _lastNetworkBytes;
    private long _lastNetworkTimestamp;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var config = await AgentIdentity.LoadOrReregisterAsync(stoppingToken);
        _client.DefaultRequestHeaders.Add("X-Agent-Key", config.Token);

        // The period comes from the first loaded configuration; a later reload does not change it.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(config.IntervalSeconds));
        do
        {
            // Retries every 30 seconds until the configuration loads or the service is stopping.
            try { config = await AgentIdentity.LoadAsync(stoppingToken); break; }
            catch (AgentConfigUnavailableException) { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
        }
        while (!stoppingToken.IsCancellationRequested);

        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            try
            {
                // Any exception other than the two handled ones skips the remaining steps for this
                // tick only; for example, a failed command fetch means no buffer flush until the
                // next tick.
                var metrics = await Collect();
                await SendTelemetryBatch(config, metrics, stoppingToken);
                await ProcessCommands(config, stoppingToken);
                await FlushBufferedTelemetry(stoppingToken);
            }
            catch (DeviceDeletedException)
            {
                // Re-registration followed by return ends this worker's loop.
                await AgentIdentity.ReregisterAsync(stoppingToken);
                return;
            }
            catch when (!stoppingToken.IsCancellationRequested)
            {
                // Keep the Windows service alive through transient network or site API outages.
            }
        }
    }

    private async Task SendTelemetryBatch(AgentConfig config, (double cpu, double ram, double disk, double latency, double loss, double throughput, double errors, double temperature, string localIp) metrics, CancellationToken ct)
    {
        // recordedAt is an ISO 8601 round-trip string, while each series point carries the same
        // moment as Unix milliseconds.
        var recordedAt = DateTimeOffset.UtcNow.ToString("O");
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payload = new
        {
            agent_id = config.AgentId,
            device_id = config.DeviceId,
            recorded_at = recordedAt,
            series = new Dictionary<string, object>
            {
                ["cpu"] = new[] { new { t = timestamp, v = metrics.cpu } },
                ["ram"] = new[] { new { t = timestamp, v = metrics.ram } },
                ["disk"] = new[] { new { t = timestamp, v = metrics.disk } },
                ["latency"] = new[] { new { t = timestamp, v = metrics.latency } },
                ["loss"] = new[] { new { t = timestamp, v = metrics.loss } },
                ["throughput"] = new[] { new { t = timestamp, v = metrics.throughput } },
                ["conn_errors"] = new[] { new { t = timestamp, v = metrics.errors } },
                ["temperature"] = new[] { new { t = timestamp, v = metrics.temperature } }
            }
        };
        // Only after all three attempts fail is the payload written to disk; a deleted device or a
        // cancellation still propagates to the caller.
        try { await SendWithRetry("/api/agents/telemetry/batch", payload, ct); }
        catch (Exception ex) when (ex is not DeviceDeletedException && !ct.IsCancellationRequested) { await BufferTelemetry(payload); }
    }

    private async Task SendWithRetry<T>(string path, T payload, CancellationToken ct)
    {
        Exception? last = null;
        // A 410 Gone response is never retried. Other failures wait 2^attempt seconds (1, 2, then
        // 4) before the next try, including after the third attempt, before the last exception is
        // rethrown.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var response = await _client.PostAsJsonAsync(path, payload, ct);
                if (response.StatusCode == System.Net.HttpStatusCode.Gone) throw new DeviceDeletedException("This device was deleted in PELDERIX. Run the PELDERIX Agent installer again and sign in to register it.");
                response.EnsureSuccessStatusCode();
                return;
            }
            catch (Exception ex) when (ex is not DeviceDeletedException && !ct.IsCancellationRequested) { last = ex; await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), ct); }
        }

        throw last ?? new HttpRequestException("Request failed");
    }

    private async Task BufferTelemetry<T>(T payload)
    {
        Directory.CreateDirectory(BufferDirectory);
        // The millisecond prefix plus a random GUID gives each buffered batch a distinct name even
        // when several are written in the same millisecond.
        var path = Path.Combine(BufferDirectory, $"{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(payload));

        // Caps the buffer at the 500 newest files by creation time; older ones are removed, and a
        // file that cannot be deleted is left for a later pass.
        foreach (var stale in new DirectoryInfo(BufferDirectory).GetFiles("*.json").OrderByDescending(static f => f.CreationTimeUtc).Skip(500))
        {
            try { stale.Delete(); } catch { }
        }
    }

    private async Task FlushBufferedTelemetry(CancellationToken ct)
    {
        if (!Directory.Exists(BufferDirectory)) return;
        // At most 20 of the oldest files are replayed per tick, so a large backlog drains
        // gradually in its original order.
        foreach (var file in new DirectoryInfo(BufferDirectory).GetFiles("*.json").OrderBy(static f => f.CreationTimeUtc).Take(20))
        {
            try
            {
                var payload = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(file.FullName, ct));
                await SendWithRetry("/api/agents/telemetry/batch", payload, ct);
                file.Delete();
            }
            catch (JsonException)
            {
                // A file that cannot be parsed would fail on every pass, so it is discarded
                // instead of blocking the queue.
                file.Delete();
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Stops at the first send failure and keeps this and all later files for the next
                // tick.
                return;
            }
        }
    }

    private async Task ProcessCommands(AgentConfig config, CancellationToken ct)
    {
        var commands = await _client.GetFromJsonAsync<AgentCommand[]>($"/api/agents/{Uri.EscapeDataString(config.AgentId)}/commands", ct) ?? Array.Empty<AgentCommand>();
        foreach (var command in commands)
        {
            // Every command gets a result post: any exception thrown while handling it becomes the
            // error text with success false.
            object? result = new { };
            string? error = null;
            try
            {
                if (command.Action == "RUN_HEALTH_CHECK")
                {
                    var metrics = await Collect();
                    result = new { device_status = "healthy", metrics.cpu, metrics.ram, metrics.disk, metrics.latency, metrics.loss };
                }
                else if (command.Action is "RESTART_SERVICE" or "START_SERVICE" or "STOP_SERVICE")
                {
                    // The service name must be present and non-blank in the command parameters;
                    // otherwise the command is reported as failed.
                    if (!command.Params.TryGetValue("service_name", out var serviceName) || string.IsNullOrWhiteSpace(serviceName))
                        throw new InvalidOperationException("service_name is required.");

                    using var service = new ServiceController(serviceName);
                    // For a restart, a running service is stopped and awaited for up to 30
                    // seconds, and the next block starts it again.
                    if (command.Action == "RESTART_SERVICE" && service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    if (command.Action != "STOP_SERVICE" && service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    result = new { service_name = serviceName, status = service.Status.ToString() };
                }
                else
                {
                    throw new InvalidOperationException("Action is not in this agent's allowlist.");
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            var resultPayload = new { commandId = command.Id, success = error is null, result, error };
            (await _client.PostAsJsonAsync($"/api/agents/{Uri.EscapeDataString(config.AgentId)}/command-result", resultPayload, ct)).EnsureSuccessStatusCode();
        }
    }

    private async Task<(double cpu, double ram, double disk, double latency, double loss, double throughput, double errors, double temperature, string localIp)> Collect()
    {
        // PerformanceCounter reports 0 on its first NextValue call, so the first CPU sample reads
        // 0.
        var cpu = Math.Clamp(_cpuCounter.NextValue(), 0, 100);
        GC.Collect(0); // the machine's memory load is read afresh at each collection
        var gc = GC.GetGCMemoryInfo();
        // Memory load as a percentage of available memory: 6 GB loaded of 8 GB gives 75.
        var ram = gc.TotalAvailableMemoryBytes <= 0 ? 0 : (double)gc.MemoryLoadBytes / gc.TotalAvailableMemoryBytes * 100;
        var drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).ToArray();
        // Averages used-space percentages across ready fixed drives, so drives at 40% and 60% used
        // give 50.
        var disk = drives.Length == 0 ? 0 : drives.Average(d => (1 - (double)d.AvailableFreeSpace / d.TotalSize) * 100);

        using var ping = new Ping();
        var latencies = new List<long>();
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                // The target host can be overridden by an environment variable; each of the three
                // pings waits up to 2000 ms.
                var reply = await ping.SendPingAsync(Environment.GetEnvironmentVariable("PELDERIX_PING_HOST") ?? "1.1.1.1", 2000);
                if (reply.Status == IPStatus.Success) latencies.Add(reply.RoundtripTime);
            }
            catch (PingException) { }
        }
        var latency = latencies.Count == 0 ? 0 : latencies.Average();
        // Failed or errored pings count as lost: 2 replies out of 3 gives 33.3 after rounding.
        var loss = (3 - latencies.Count) / 3d * 100;

        var interfaces = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up).ToArray();
        var bytes = interfaces.Sum(n => n.GetIPv4Statistics().BytesReceived + n.GetIPv4Statistics().BytesSent);
        // An interface whose statistics cannot be read contributes 0 errors rather than failing
        // the whole sample.
        var errors = interfaces.Sum(n => { try { var s = n.GetIPv4Statistics(); return s.IncomingPacketsWithErrors + s.OutgoingPacketsWithErrors; } catch { return 0d; } });
        var localIp = interfaces.SelectMany(n => n.GetIPProperties().UnicastAddresses).FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString() ?? "unknown";
        // Converts the byte delta to megabits per second: 12,500,000 bytes over 10 seconds gives
        // 10. A counter that goes backwards is clamped to 0.
        var throughput = _lastNetworkTimestamp == 0 ? 0 : Math.Max(0, (bytes - _lastNetworkBytes) * 8d / Stopwatch.GetElapsedTime(_lastNetworkTimestamp).TotalSeconds / 1_000_000);
        _lastNetworkBytes = bytes;
        _lastNetworkTimestamp = Stopwatch.GetTimestamp();
        // Rates and percentages are rounded to one decimal and throughput to two, while the error
        // count is returned unrounded.
        return (Math.Round(cpu, 1), Math.Round(ram, 1), Math.Round(disk, 1), Math.Round(latency, 1), Math.Round(loss, 1), Math.Round(throughput, 2), errors, 0, localIp);
    }
}

/// <summary>
/// Params holds string values keyed by name; the service actions read "service_name" from it.
/// </summary>
internal sealed record AgentCommand(string Id, string Action, Dictionary<string, string> Params);
