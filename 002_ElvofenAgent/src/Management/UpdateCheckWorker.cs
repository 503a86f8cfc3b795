/*
 * Checks for agent updates 15 seconds after start, then every UpdateChecker.Interval until the
 * host stops.
 */
using Microsoft.Extensions.Hosting;

namespace Elvofen.Agent.Management;

public sealed class UpdateCheckWorker(UpdateChecker checker) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            await checker.CheckAsync(stoppingToken);
            await Task.Delay(UpdateChecker.Interval, stoppingToken);
        }
    }
}
