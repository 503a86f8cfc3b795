/*
 * Issues, renews or redeploys one managed certificate at a time and records the outcome.
 * RenewAsync and DeployAsync pass through a per-certificate gate into RenewCoreAsync.
 * RenewCoreAsync opens its own DI scope, loads the certificate, and either reloads the stored PFX
 * or orders a new one through the ACME service and writes it to disk. It then deploys the
 * certificate, updates the schedule fields, and turns any non-cancellation failure into a retry
 * time. Log entries and certificate changes are saved together at the end, then the report signal
 * fires. RefreshRenewalWindowAsync works on a caller-supplied context and leaves saving to that
 * caller.
 */
using System.Collections.Concurrent;
using Certes;
using Certes.Acme;
using Elvofen.Acme;
using Elvofen.Agent.Challenges;
using Elvofen.Agent.Data;
using Elvofen.Agent.Management;
using Elvofen.Core.Api;
using Elvofen.Core.Models;
using Elvofen.Core.Renewal;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Elvofen.Agent.Services;

/// <summary>
/// Issues or renews one certificate end to end: order, challenges, issuance, storage, deployment, and
/// reporting back. Runs in a scope of its own.
/// </summary>
public sealed class RenewalService
{
    readonly IServiceScopeFactory _scopes;
    readonly IAcmeService _acme;
    readonly ChallengeResponderFactory _responders;
    readonly CertificateDeployer _deployer;
    readonly IOptions<AgentOptions> _options;
    readonly TimeProvider _time;
    readonly ManagementSignal _reportSignal;
    readonly ILogger<RenewalService> _logger;

    public RenewalService(
        IServiceScopeFactory scopes,
        IAcmeService acme,
        ChallengeResponderFactory responders,
        CertificateDeployer deployer,
        IOptions<AgentOptions> options,
        TimeProvider time,
        ManagementSignal reportSignal,
        ILogger<RenewalService> logger)
    {
        _scopes = scopes;
        _acme = acme;
        _responders = responders;
        _deployer = deployer;
        _options = options;
        _time = time;
        _reportSignal = reportSignal;
        _logger = logger;
    }

    /// <summary>
    /// One semaphore per certificate id, created on the first call for that id and then reused by
    /// every later call for it.
    /// </summary>
    readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    /// <summary>Runs one renewal and records what happened.</summary>
    public Task<RenewalResult> RenewAsync(Guid certificateId, CancellationToken ct)
        => RunExclusiveAsync(certificateId, () => RenewCoreAsync(certificateId, deployOnly: false, ct), ct);

    /// <summary>Deploys the stored certificate again without ordering a new one – the test path.</summary>
    public Task<RenewalResult> DeployAsync(Guid certificateId, CancellationToken ct)
        => RunExclusiveAsync(certificateId, () => RenewCoreAsync(certificateId, deployOnly: true, ct), ct);

    /// <summary>
    /// WaitAsync with a zero timeout returns false at once when the gate is held, so a second call
    /// for the same certificate fails instead of queuing behind the first. Calls for different ids
    /// run in parallel.
    /// </summary>
    async Task<RenewalResult> RunExclusiveAsync(Guid certificateId, Func<Task<RenewalResult>> action, CancellationToken ct)
    {
        var gate = _locks.GetOrAdd(certificateId, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, ct))
            throw new InvalidOperationException("A renewal or deployment for this certificate is already running.");
        // Releasing in finally keeps a throwing action from leaving the certificate's gate closed
        // for good.
        try { return await action(); }
        finally { gate.Release(); }
    }

    /// <summary>Where this certificate's files are stored on the machine.</summary>
    string StorageDirectory(ManagedCertificate certificate)
        => Path.Combine(_options.Value.ResolveDataDirectory(), "certificates", certificate.Id.ToString("N"));

    async Task<RenewalResult> RenewCoreAsync(Guid certificateId, bool deployOnly, CancellationToken ct)
    {
        // Each run gets its own scope, so the DbContext and SecretProtector are not shared between
        // renewals of different certificates running at once.
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        var secrets = scope.ServiceProvider.GetRequiredService<SecretProtector>();

        var certificate = await db.Certificates.SingleOrDefaultAsync(c => c.Id == certificateId, ct)
                          ?? throw new KeyNotFoundException("Certificate not found.");

        // Entries are collected here and saved with the certificate at the end, and mirrored to
        // ILogger as they arrive. The same Log function is handed to the ACME service and the
        // deployer as their log callback.
        var entries = new List<RenewalLogEntry>();
        void Log(LogLevelKind level, string message)
        {
            entries.Add(new RenewalLogEntry
            {
                ManagedCertificateId = certificateId,
                Level = level,
                Message = message,
                Timestamp = _time.GetUtcNow(),
            });
            // Error and Warning map to the matching ILogger levels; any other kind is logged as
            // Information.
            _logger.Log(
                level == LogLevelKind.Error ? LogLevel.Error : level == LogLevelKind.Warning ? LogLevel.Warning : LogLevel.Information,
                "[{Certificate}] {Message}", certificate.Name, message);
        }

        // Captured once so the attempt time, the redeploy check and the retry time all use the
        // same instant.
        var now = _time.GetUtcNow();
        // The file sits under the data directory in certificates/<id>, with the id in "N" format:
        // 32 hex digits without hyphens.
        var pfxPath = Path.Combine(StorageDirectory(certificate), "certificate.pfx");

        // If the last deployment failed and the certificate is still valid, don't order a new one
        // just to deploy it again – deploy the stored certificate again. Ordering can be rate limited,
        // and then the deployment would fail waiting for an order instead of just retrying.
        var deployStored = deployOnly ||
            certificate is { LastDeploymentSucceeded: false, NotAfter: { } validUntil } &&
            validUntil > now && RenewalPlanner.CalculateNextRenewal(certificate) > now &&
            File.Exists(pfxPath);

        // deployOnly always makes deployStored true, so this guard is what stops a test deploy
        // when nothing was ever issued. The automatic redeploy path needs no such guard because it
        // already requires the file to exist.
        if (deployOnly && (certificate.Thumbprint is null || !File.Exists(pfxPath)))
            throw new InvalidOperationException("There's no certificate to deploy yet. Request one first.");

        // Set before the try, so a failed run still records the attempt. The two throws above
        // happen earlier and are neither caught nor saved.
        certificate.LastRenewalAttempt = now;

        try
        {
            AcmeAccount? account = null;
            string? accountKeyPem = null;

            IssuedCertificate issued;
            if (deployStored)
            {
                // The thumbprint comparison catches a file on disk that no longer matches the
                // certificate the database says is current.
                issued = StoredCertificate.Load(await File.ReadAllBytesAsync(pfxPath, ct));
                if (!string.Equals(issued.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The stored certificate file doesn't match the current certificate. Request a new certificate.");
                Log(LogLevelKind.Info, deployOnly
                    ? "Running the deployment tasks again for the current certificate."
                    : "The last deployment failed; deploying the current certificate again instead of ordering a new one.");
            }
            else
            {
                if (certificate.Domains.Count == 0)
                    throw new InvalidOperationException("No domains are configured.");

                // AsNoTracking keeps the account out of the save at the end. Only the
                // certificate's AcmeAccountId is changed here.
                account = certificate.AcmeAccountId is { } accountId
                    ? await db.Accounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == accountId, ct)
                    : null;

                // When no account is chosen, use the only one if there's exactly one. With several,
                // guessing would pick an arbitrary account and store a certificate nobody can revoke
                // later, so refuse – the central picks one per certificate when it asks an agent.
                if (account is null && certificate.AcmeAccountId is null)
                {
                    // Taking two rows is enough to tell "exactly one account" apart from "none" or
                    // "several".
                    var accounts = await db.Accounts.AsNoTracking().Take(2).ToListAsync(ct);
                    if (accounts.Count == 1)
                    {
                        account = accounts[0];
                        // The chosen account is stored on the certificate and saved at the end
                        // even if the order later fails.
                        certificate.AcmeAccountId = account.Id;
                        Log(LogLevelKind.Info, $"No ACME account was selected; using {account.DisplayName}, the only account.");
                    }
                }

                // This throws when no account was resolved: none selected and not exactly one
                // available, or the selected id matched no row.
                if (account?.ProtectedAccountKey is null)
                    throw new InvalidOperationException(certificate.AcmeAccountId is null
                        ? "No ACME account is selected for this certificate. Create one on the ACME accounts page."
                        : "The ACME account selected for this certificate no longer exists. Select another one.");

                // The decrypted key stays in memory. It is used for the order and, after a
                // successful deployment, for the ARI lookup.
                accountKeyPem = secrets.Unprotect(account.ProtectedAccountKey);

                var order = new CertificateOrderRequest
                {
                    DirectoryUrl = account.DirectoryUrl,
                    AccountKeyPem = accountKeyPem,
                    Domains = certificate.Domains,
                    KeyType = certificate.KeyType,
                    Profile = certificate.Profile,
                    PreferredChain = certificate.PreferredChain,
                    ReplacesCertificateId = certificate.AriCertificateId,
                };

                var responder = await _responders.CreateAsync(certificate, scope.ServiceProvider.GetRequiredService<CredentialService>(), ct);
                issued = await _acme.RequestCertificateAsync(order, responder, Log, ct);

                // The PFX is written before deployment. If deployment then fails, the next run can
                // take the redeploy path using this file instead of ordering again.
                Directory.CreateDirectory(Path.GetDirectoryName(pfxPath)!);
                await File.WriteAllBytesAsync(pfxPath, issued.Pfx, ct);

                // PreviousThumbprint changes only when the thumbprint actually changes, so
                // reissuing an identical certificate does not overwrite the older value with the
                // current one.
                if (!string.Equals(certificate.Thumbprint, issued.Thumbprint, StringComparison.OrdinalIgnoreCase))
                    certificate.PreviousThumbprint = certificate.Thumbprint;
                certificate.Thumbprint = issued.Thumbprint;
                certificate.NotBefore = issued.NotBefore;
                certificate.NotAfter = issued.NotAfter;
                certificate.AriCertificateId = issued.AriCertificateId;
                Log(LogLevelKind.Info, $"Certificate issued (thumbprint {issued.Thumbprint}, valid until {issued.NotAfter:u}).");
            }

            // Unprotect is passed as a delegate so deployment tasks can decrypt their own stored
            // secrets.
            var deployment = await _deployer.DeployAsync(new DeploymentContext(certificate, issued, certificate.PreviousThumbprint, pfxPath, secrets.Unprotect, Log), ct);
            // Stored before the throw so the next run sees false and can choose the redeploy path.
            certificate.LastDeploymentSucceeded = deployment.Succeeded;
            if (!deployment.Succeeded)
                throw new DeploymentFailedException(deployment.Error ?? "Deployment failed.");

            // Read before the reset below, because the redeploy branch needs to know whether the
            // previous run failed.
            var wasFailing = certificate.LastRenewalSucceeded == false;
            certificate.LastRenewalSucceeded = true;
            certificate.LastError = null;
            certificate.ConsecutiveFailures = 0;

            // Both values are non-null only on the ordering path, so a fresh issuance always gets
            // a new schedule, ARI-based when available.
            if (account is not null && accountKeyPem is not null)
            {
                var window = await TryGetRenewalWindowAsync(account.DirectoryUrl, accountKeyPem, certificate, Log, ct);
                // Left null when no window was obtained, so the time of the last ARI check
                // reflects only successful lookups.
                certificate.LastAriCheck = window is null ? null : _time.GetUtcNow();
                certificate.NextRenewalDue = RenewalPlanner.CalculateNextRenewal(certificate, window);
                Log(LogLevelKind.Info, $"Next renewal scheduled for {certificate.NextRenewalDue:u}");
            }
            else if (wasFailing || certificate.NextRenewalDue is not { } due || due <= now)
            {
                certificate.NextRenewalDue = RenewalPlanner.CalculateNextRenewal(certificate);
                Log(LogLevelKind.Info, $"Next renewal scheduled for {certificate.NextRenewalDue:u}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var description = Describe(ex);
            certificate.LastRenewalSucceeded = false;
            certificate.LastError = description;
            certificate.ConsecutiveFailures++;
            certificate.NextRenewalDue = now + RenewalPlanner.RetryDelay(certificate.ConsecutiveFailures, certificate.NotAfter, now);
            // The message says "Deployment" only for DeploymentFailedException; all other failures
            // are reported as "Renewal".
            Log(LogLevelKind.Error, $"{(ex is DeploymentFailedException ? "Deployment" : "Renewal")} failed: {description.TrimEnd('.')}. Next attempt at {certificate.NextRenewalDue:u}");
        }

        db.Log.AddRange(entries);
        // CancellationToken.None ensures a cancellation arriving after the work is done cannot
        // discard the recorded outcome and its log entries.
        await db.SaveChangesAsync(CancellationToken.None);

        // Fired after the save, so whatever reacts to the signal reads the persisted result.
        _reportSignal.Trigger();
        // Success is reported only when LastRenewalSucceeded is exactly true.
        return new RenewalResult(certificate.LastRenewalSucceeded == true, certificate.LastError, certificate);
    }

    /// <summary>
    /// Records the current renewal window from the CA and moves the schedule into it when it has
    /// changed.
    /// </summary>
    public async Task RefreshRenewalWindowAsync(AgentDbContext db, SecretProtector secrets, ManagedCertificate certificate, CancellationToken ct)
    {
        var account = await db.Accounts.AsNoTracking().SingleOrDefaultAsync(a => a.Id == certificate.AcmeAccountId, ct);
        // Returns without touching the certificate when there is no usable account key or no ARI
        // certificate id to ask about.
        if (account?.ProtectedAccountKey is null || certificate.AriCertificateId is null) return;

        var accountKey = secrets.Unprotect(account.ProtectedAccountKey);
        var window = await TryGetRenewalWindowAsync(account.DirectoryUrl, accountKey, certificate,
            (level, msg) => _logger.Log(level == LogLevelKind.Warning ? LogLevel.Warning : LogLevel.Information, "[{Certificate}] {Message}", certificate.Name, msg), ct);
        // Unlike the renewal path, the check time is recorded even when the lookup yields no
        // window.
        certificate.LastAriCheck = _time.GetUtcNow();
        // The schedule moves only when the due time is missing or outside the window. With a
        // window from the 12th to the 14th, a due date of the 10th is recalculated, while the 13th
        // is left as is.
        if (window is not null && (certificate.NextRenewalDue is not { } due || due < window.Start || due > window.End))
        {
            certificate.NextRenewalDue = RenewalPlanner.CalculateNextRenewal(certificate, window);
            _logger.LogInformation("[{Certificate}] ARI window changed to {Start:u} - {End:u}; renewal moved to {Due:u}",
                certificate.Name, window.Start, window.End, certificate.NextRenewalDue);
        }
    }

    /// <summary>The CA's suggested window, or nothing when ARI is off or the CA doesn't offer it.</summary>
    async Task<RenewalWindow?> TryGetRenewalWindowAsync(string directoryUrl, string accountKey, ManagedCertificate certificate, AcmeLog log, CancellationToken ct)
    {
        // A window is requested only in ARI mode and only after an issuance has supplied an ARI
        // certificate id.
        if (certificate.RenewalMode != RenewalMode.Ari || certificate.AriCertificateId is null) return null;
        try
        {
            return await _acme.GetRenewalWindowAsync(directoryUrl, accountKey, certificate.AriCertificateId, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A lookup failure is downgraded to a warning. A null result makes callers fall back
            // to the lifetime-based schedule.
            log(LogLevelKind.Warning, "Couldn't get the ARI renewal window; using the lifetime-based schedule instead (" + ex.Message + ")");
            return null;
        }
    }

    static string Describe(Exception ex)
    {
        // For ACME problem responses, the CA's detail text is used, followed by the problem type
        // in parentheses. Other exceptions fall back to their message.
        if (ex is AcmeRequestException { Error: { } error })
            return error.Detail + $" ({error.Type})";
        return ex.Message;
    }
}
