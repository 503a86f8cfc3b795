/*
 * Runs a background loop that waits ten seconds, then performs one pass on each tick of the
 * configured scheduler interval. Each pass opens its own service scope for a database context and
 * secret protector. It refreshes renewal windows for ARI-mode auto-renew certificates, saves, and
 * collects the ids of certificates now due. Those ids are renewed one by one after the scope is
 * disposed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elvofen.Agent.Data;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Services;

/// <summary>
/// Long-running scheduler. Refreshes ARI-derived renewal windows and triggers
/// automated renewals on the configured interval.
/// </summary>
public sealed class RenewalScheduler : BackgroundService
{
    /// <summary>
    /// The scheduler lives as long as the host, so scoped services such as the database context are
    /// resolved per pass through this factory.
    /// </summary>
    private readonly IServiceScopeFactory scopes;
    private readonly RenewalService renewals;
    private readonly IOptions<AgentOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<RenewalScheduler> logger;

    public RenewalScheduler(
        IServiceScopeFactory scopes,
        RenewalService renewals,
        IOptions<AgentOptions> options,
        TimeProvider time,
        ILogger<RenewalScheduler> logger)
    {
        this.scopes = scopes;
        this.renewals = renewals;
        this.options = options;
        this.time = time;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Stagger start-up so the API has a chance to migrate the database first.
        await Task.Delay(TimeSpan.FromSeconds(10), time, stoppingToken);

        using var timer = new PeriodicTimer(options.Value.SchedulerInterval, time);
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            // A failed pass is only logged so the loop keeps ticking, while cancellation passes
            // through and ends the loop on shutdown.
            try { await RunOnceAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Renewal scheduler pass failed");
            }
        }
    }

    internal async Task RunOnceAsync(CancellationToken ct)
    {
        var now = time.GetUtcNow();
        List<Guid> due;
        await using (var scope = scopes.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            var secrets = scope.ServiceProvider.GetRequiredService<SecretProtector>();

            // With a six-hour check interval at 12:00, certificates never checked or last checked
            // before 06:00 are refreshed.
            var ariCutoff = now - options.Value.AriCheckInterval;
            var dueForAri = await db.Certificates
                .Where(c => c.AutoRenew && c.RenewalMode == RenewalMode.Ari
                            && c.AriCertificateId != null
                            && (c.LastAriCheck == null || c.LastAriCheck < ariCutoff))
                .ToListAsync(ct);
            foreach (var certificate in dueForAri)
            {
                // A failing check is logged and skipped so the others still run, and all refreshed
                // certificates are saved together afterwards.
                try { await renewals.RefreshRenewalWindowAsync(db, secrets, certificate, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "ARI check failed for {Certificate}", certificate.Name);
                }
            }
            await db.SaveChangesAsync(ct);

            // A certificate is due when its due time has passed and it either has a known expiry
            // or its last renewal failed.
            due = await db.Certificates
                .Where(c => c.AutoRenew && c.NextRenewalDue != null && c.NextRenewalDue <= now
                            && (c.NotAfter != null || c.LastRenewalSucceeded == false))
                .Select(c => c.Id)
                .ToListAsync(ct);
        }

        foreach (var id in due)
        {
            ct.ThrowIfCancellationRequested();
            // Only InvalidOperationException counts as a skip, while any other exception ends this
            // pass and reaches the handler in ExecuteAsync.
            try { await renewals.RenewAsync(id, ct); }
            catch (InvalidOperationException ex)
            {
                logger.LogInformation("Skipped {Id}: {Reason}", id, ex.Message);
            }
        }
    }
}
