// Stands in for Windows' performance counters on Linux: the processor's busy percentage from /proc/stat.
namespace System.Diagnostics;

internal sealed class PerformanceCounter
{
    private (long busy, long total) _last;

    /// <summary>
    /// Names are ignored here; any counter reads total processor use, unlike Windows.
    /// </summary>
    public PerformanceCounter(string categoryName, string counterName, string instanceName) { }

    public float NextValue()
    {
        var ticks = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
        var now = (busy: ticks.Sum() - ticks[3] - ticks[4], total: ticks.Sum());
        var previous = _last;
        _last = now;
        return previous.total == 0 || now.total == previous.total ? 0 : 100f * (now.busy - previous.busy) / (now.total - previous.total);
    }
}
