/*
 * Reports to management in a loop, waiting between reports for the interval the report returns,
 * ten minutes if it returns none, or five minutes after a failure; a ManagementSignal trigger cuts
 * the wait short.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvofen.Agent.Management;

public sealed class ManagementReporter(
    ManagementService management,
    ManagementSignal signal,
    ILogger<ManagementReporter> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            TimeSpan wait;
            try
            {
                wait = await management.ReportAsync(stoppingToken) ?? TimeSpan.FromMinutes(10);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Management reporter failed");
                wait = TimeSpan.FromMinutes(5);
            }

            await signal.WaitAsync(wait, stoppingToken);
            // The extra three seconds follow every wait, including one ended early by a trigger.
            await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
        }
    }
}
