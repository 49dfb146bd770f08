/*
 * Samples total CPU load and physical memory every two seconds and raises OnResourceUpdated after
 * each sample. The constructor primes the counter and takes one memory reading. Start and Stop
 * control the timer.
 */
using System.Diagnostics;
using System.Windows.Threading;

namespace MelreRix.Services;

/// <summary>
/// 系统资源监控服务 (Windows平台) - 内存使用率和CPU负载监控
/// </summary>
public class ResourceMonitorService
{
    private PerformanceCounter? _cpuCounter;
    private readonly DispatcherTimer _timer;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(nint lpBuffer);

    public double CpuUsage { get; private set; }
    public double MemoryUsageMB { get; private set; }
    public double TotalMemoryMB { get; private set; }
    public double MemoryPercent { get; private set; }

    public event EventHandler? OnResourceUpdated;

    public ResourceMonitorService()
    {
        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // The first NextValue of a rate counter returns 0, so this call only primes it for the
            // first timer tick.
            _cpuCounter.NextValue();
            RefreshMemoryInfo();
        }
        catch (Exception)
        {
        }

        // A DispatcherTimer ticks on the dispatcher thread that created it, so OnResourceUpdated
        // is raised on that thread.
        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _timer.Tick += (s, e) => UpdateStats();
    }

    private void RefreshMemoryInfo()
    {
        unsafe
        {
            // Buffer laid out as the Windows MEMORYSTATUSEX struct, with dwLength set to 64 before
            // the call.
            var mem = stackalloc byte[64];
            for (int i = 0; i < 64; i++) mem[i] = 0;
            *(int*)mem = 64;

            if (GlobalMemoryStatusEx(new nint(mem)))
            {
                var memPct = *(uint*)(mem + 4);
                var totalPhys = *(long*)(mem + 8);
                var availPhys = *(long*)(mem + 16);
                // Bytes are divided by 1048576. For example, 17179869184 bytes give 16384 MB, and
                // with 6144 MB available, MemoryUsageMB is 10240.
                var totalPhysMB = (ulong)totalPhys / (1024.0 * 1024.0);
                var availPhysMB = (ulong)availPhys / (1024.0 * 1024.0);

                TotalMemoryMB = Math.Round(totalPhysMB, 0);
                var used = totalPhysMB - availPhysMB;
                MemoryUsageMB = Math.Round(used, 0);
                MemoryPercent = memPct;
            }
        }
    }

    private void UpdateStats()
    {
        try
        {
            if (_cpuCounter != null)
            {
                // Rounded to one decimal place, so 12.34 becomes 12.3.
                CpuUsage = Math.Round(_cpuCounter.NextValue(), 1);
            }
            RefreshMemoryInfo();
            // Not raised when sampling throws, because the exception is swallowed before this
            // line.
            OnResourceUpdated?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
        }
    }

    public void Start() => _timer.Start();
    public void Stop() => _timer.Stop();
}
