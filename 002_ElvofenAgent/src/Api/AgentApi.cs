/*
 * Maps the agent's local JSON API under /api, mostly as thin handlers that hand route, query and
 * body values to injected services or query the database directly. Every endpoint runs through
 * ExceptionToProblemFilter, so services and validation report failures by throwing, and the filter
 * turns them into problem responses. Saving a certificate goes through a create-or-update path: it
 * checks the plan limit on creation, validates and copies settings in ApplySettingsAsync, saves,
 * then fires the shared management signal. Deleting a certificate removes its log rows and then
 * the certificate, and also fires the signal.
 */
namespace Elvofen.Agent.Api;

using System.Reflection;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Elvofen.Acme;
using Elvofen.Agent.Data;
using Elvofen.Agent.Dns;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Management;
using Elvofen.Agent.Services;
using Elvofen.Core.Api;
using Elvofen.Core.Management;
using Elvofen.Core.Models;

/// <summary>
/// The local JSON API the web UI talks to.
/// </summary>
public static class AgentApi
{
    public static void MapAgentApi(this WebApplication app)
    {
        // Putting the filter on the group means every endpoint below maps ArgumentException to
        // 400, KeyNotFoundException to 404 and InvalidOperationException to 409, without any
        // try/catch of its own.
        var group = app.MapGroup("/api").AddEndpointFilter<ExceptionToProblemFilter>();
        // Resolved once from the root provider when routes are mapped, then captured by the
        // certificate save and delete handlers below.
        var reportSignal = app.Services.GetRequiredService<ManagementSignal>();

        // The version falls back to "dev" when the assembly has no informational version
        // attribute; the start time is the static _started value, not the request time.
        group.MapGet("/info", (IOptions<AgentOptions> options) => new AgentInfo(
            typeof(AgentApi).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
                .InformationalVersion ?? "dev",
            Environment.MachineName,
            _started,
            options.Value.ResolveDataDirectory()));

        // ---- Certificate authorities (the known list) ----
        group.MapGet("/cas", () => KnownCertificateAuthorities.All);
        // directoryUrl binds from the query string, so the UI can ask about any ACME directory,
        // not only the known list.
        group.MapGet("/cas/info", (string directoryUrl, IAcmeService acme, CancellationToken ct) =>
            acme.GetDirectoryInfoAsync(directoryUrl, ct));

        // ---- Accounts ----
        group.MapGet("/accounts", (AccountService accounts, CancellationToken ct) => accounts.ListAsync(ct));
        group.MapPost("/accounts", (CreateAcmeAccountRequest request, AccountService accounts, CancellationToken ct) =>
            accounts.CreateAsync(request, ct));
        group.MapDelete("/accounts/{id:guid}", async (Guid id, AccountService accounts, CancellationToken ct) =>
        {
            await accounts.DeleteAsync(id, ct);
            return Results.NoContent();
        });

        // ---- DNS providers (catalog) and credentials ----
        group.MapGet("/dns/providers", (DnsProviderRegistry registry) => registry.Definitions);
        group.MapGet("/credentials", (CredentialService credentials, CancellationToken ct) => credentials.ListAsync(ct));
        group.MapPost("/credentials", (CreateDnsCredentialRequest request, CredentialService credentials, CancellationToken ct) =>
            credentials.CreateAsync(request, ct));
        group.MapDelete("/credentials/{id:guid}", async (Guid id, CredentialService credentials, CancellationToken ct) =>
        {
            await credentials.DeleteAsync(id, ct);
            return Results.NoContent();
        });
        group.MapPost("/credentials/{id:guid}/test", (Guid id, CredentialService credentials, CancellationToken ct) =>
            credentials.TestAsync(id, ct));

        // ---- Management (cloud) ----
        group.MapGet("/management", (ManagementService management, CancellationToken ct) => management.GetStatusAsync(ct));
        group.MapPost("/management/enroll", (EnrollAgentRequest request, ManagementService management, CancellationToken ct) =>
            management.EnrollAsync(request, ct));
        group.MapPost("/management/report", async (ManagementService management, CancellationToken ct) =>
        {
            await management.ReportAsync(ct);
            return await management.GetStatusAsync(ct);
        });
        // A missing or false force query value both become false; only an explicit true forces the
        // unenroll.
        group.MapDelete("/management", async (bool? force, ManagementService management, CancellationToken ct) =>
        {
            await management.UnenrollAsync(force == true, ct);
            return Results.NoContent();
        });

        // ---- Updates ----
        group.MapGet("/update", (UpdateChecker updates, CancellationToken ct) => updates.GetStatusAsync(ct));
        group.MapPost("/update/check", (UpdateChecker updates, CancellationToken ct) => updates.CheckAsync(ct));

        // ---- IIS ----
        group.MapGet("/iis/sites", (IisService iis) => new IisSitesResponse(iis.IsAvailable, iis.GetSites()));

        // ---- Certificates ----
        group.MapGet("/certificates", (AgentDbContext db, CancellationToken ct) =>
            db.Certificates.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct));

        // AsNoTracking is enough here because the row is only read and returned.
        group.MapGet("/certificates/{id:guid}", async (Guid id, AgentDbContext db, CancellationToken ct) =>
        {
            var certificate = await db.Certificates.AsNoTracking()
                .SingleOrDefaultAsync(c => c.Id == id, ct);
            return certificate is null ? Results.NotFound() : Results.Ok(certificate);
        });

        group.MapPut("/certificates/{id:guid}", async (
            Guid id,
            ManagedCertificate input,
            AgentDbContext db,
            SecretProtector secrets,
            ManagementService management,
            CancellationToken ct) =>
        {
            // Loaded with tracking because the handler changes this entity and then saves it.
            var existing = await db.Certificates.SingleOrDefaultAsync(c => c.Id == id, ct);
            // An unknown id creates a new certificate, so the limit check runs only on creation
            // and existing certificates stay editable even when the count is over the limit.
            if (existing is null)
            {
                var limit = await management.GetCertificateLimitAsync(ct);
                // A null limit means no cap. With max 3 and 3 rows already stored, the count check
                // is true and the handler throws, which the filter returns as 409.
                if (limit is { } max && await db.Certificates.CountAsync(ct) >= max)
                    throw new InvalidOperationException(
                        $"This server already manages {max} certificates, the most the free plan allows. " +
                        "Connect it to an organization on Pro in the Elvofen portal to add more. The " +
                        "certificates it has keep renewing.");
                // The id comes from the route, never from the body.
                existing = new ManagedCertificate { Id = id };
                db.Certificates.Add(existing);
            }

            // Validation can throw here, before SaveChanges, so a rejected request persists
            // nothing, including a newly added row.
            await ApplySettingsAsync(existing, input, db, secrets, ct);
            await db.SaveChangesAsync(ct);
            // Signalled only after a successful save, so the management side never acts on unsaved
            // changes.
            reportSignal.Trigger();
            return Results.Ok(existing);
        });

        group.MapDelete("/certificates/{id:guid}", async (Guid id, AgentDbContext db, CancellationToken ct) =>
        {
            // The log rows go first, then the certificate. Each ExecuteDeleteAsync runs straight
            // away as its own statement and bypasses change tracking. An unknown id deletes
            // nothing and still returns 204.
            await db.Log.Where(l => l.ManagedCertificateId == id).ExecuteDeleteAsync(ct);
            await db.Certificates.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
            reportSignal.Trigger();
            return Results.NoContent();
        });

        group.MapPost("/certificates/{id:guid}/renew", (Guid id, RenewalService renewals, CancellationToken ct) =>
            renewals.RenewAsync(id, ct));

        group.MapPost("/certificates/{id:guid}/deploy", (Guid id, RenewalService renewals, CancellationToken ct) =>
            renewals.DeployAsync(id, ct));

        // Newest entries come first, with Id breaking ties between equal timestamps. take defaults
        // to 200 and is clamped to 1..2000, so take=0 gives 1 and take=5000 gives 2000.
        group.MapGet("/certificates/{id:guid}/log", (Guid id, int? take, AgentDbContext db, CancellationToken ct) =>
            db.Log.AsNoTracking()
                .Where(l => l.ManagedCertificateId == id)
                .OrderByDescending(l => l.Timestamp)
                .ThenByDescending(l => l.Id)
                .Take(Math.Clamp(take ?? 200, 1, 2000))
                .ToListAsync(ct));
    }

    /// <summary>
    /// Set once per process when the class's static fields are initialized; /info reports it as the
    /// start time.
    /// </summary>
    private static readonly DateTimeOffset _started = DateTimeOffset.UtcNow;

    /// <summary>
    /// All checks run before target is touched, so a thrown ArgumentException leaves the tracked
    /// entity unchanged.
    /// </summary>
    private static async Task ApplySettingsAsync(
        ManagedCertificate target,
        ManagedCertificate input,
        AgentDbContext db,
        Services.SecretProtector secrets,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            throw new ArgumentException("A name is required.");

        // An account id is checked only when one is set; a null account passes.
        if (input.AcmeAccountId is { } accountId &&
            !await db.Accounts.AnyAsync(a => a.Id == accountId, ct))
            throw new ArgumentException("The selected ACME account doesn't exist.");

        // The path/site requirement applies only to HTTP-01 in webroot mode.
        if (input.ChallengeType == ChallengeType.Http01 &&
            input.HttpChallengeMode == HttpChallengeMode.Webroot &&
            string.IsNullOrWhiteSpace(input.WebrootPath) &&
            input.IisSiteId is null)
        {
            throw new ArgumentException("Webroot mode needs a webroot path or an IIS site.");
        }

        if (input.DnsCredentialId is { } credentialId &&
            !await db.DnsCredentials.AnyAsync(c => c.Id == credentialId, ct))
        {
            throw new ArgumentException("The selected DNS credential doesn't exist.");
        }

        // The normalized list is used for both the wildcard check and the stored value, so what
        // gets checked matches what gets saved. A domain such as "*.example.com" forces dns-01.
        var domains = DomainNames.Normalize(input.Domains);
        if (domains.Any(d => d.StartsWith("*.", StringComparison.Ordinal)) &&
            input.ChallengeType != ChallengeType.Dns01)
        {
            throw new ArgumentException("Wildcard domains need the dns-01 challenge.");
        }

        target.Name = input.Name.Trim();
        target.Domains = domains;
        target.AcmeAccountId = input.AcmeAccountId;
        // Blank or whitespace-only values are stored as null rather than as empty strings.
        target.Profile = string.IsNullOrWhiteSpace(input.Profile) ? null : input.Profile.Trim();
        target.PreferredChain = string.IsNullOrWhiteSpace(input.PreferredChain) ? null : input.PreferredChain.Trim();
        target.KeyType = input.KeyType;
        target.ChallengeType = input.ChallengeType;
        target.HttpChallengeMode = input.HttpChallengeMode;
        target.WebrootPath = input.WebrootPath;
        target.DnsCredentialId = input.DnsCredentialId;
        target.IisSiteId = input.IisSiteId;
        target.AutoRenew = input.AutoRenew;
        target.RenewalMode = input.RenewalMode;
        // Kept between 1 and 90, so an input of 0 becomes 1 and 95 becomes 90.
        target.RenewWhenRemainingLifetimePercent = Math.Clamp(input.RenewWhenRemainingLifetimePercent, 1, 90);
        // The existing tasks are merged with the input rather than replaced. A null input list is
        // treated as empty, and secrets.Protect is passed through for the merge to use.
        target.DeploymentTasks = Services.DeploymentTaskSettings.Merge(
            target.DeploymentTasks,
            input.DeploymentTasks ?? [],
            secrets.Protect);
    }

    /// <summary>
    /// Turns exceptions thrown by the endpoints into RFC 7807 problem responses.
    /// </summary>
    private sealed class ExceptionToProblemFilter(Microsoft.Extensions.Logging.ILogger<ExceptionToProblemFilter> logger)
        : IEndpointFilter
    {
        public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        {
            try
            {
                return await next(context);
            }
            catch (ArgumentException error)
            {
                // This clause catches ArgumentException subclasses such as ArgumentNullException
                // too, so they also become 400.
                return Results.Problem(error.Message, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (KeyNotFoundException error)
            {
                return Results.Problem(error.Message, statusCode: StatusCodes.Status404NotFound);
            }
            catch (InvalidOperationException error)
            {
                // Validation code throws this for conflicts, such as the certificate limit in the
                // save handler, and they become 409.
                return Results.Problem(error.Message, statusCode: StatusCodes.Status409Conflict);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // Cancellations are let through rather than logged as errors; anything else is
                // logged, and its message is returned with a 500.
                logger.LogError(error, "Unhandled API error");
                return Results.Problem(error.Message, statusCode: StatusCodes.Status500InternalServerError);
            }
        }
    }
}
