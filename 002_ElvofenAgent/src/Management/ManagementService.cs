using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Elvofen.Agent.Data;
using Elvofen.Agent.Services;
using Elvofen.Core.Api;
using Elvofen.Core.Management;
using Elvofen.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Elvofen.Agent.Management;

/// <summary>
/// This server's conversation with the management portal: enrolling,
/// reporting and being told what to renew.
/// </summary>
public sealed partial class ManagementService(IServiceScopeFactory scopes, IHttpClientFactory httpFactory,
    ManagementSignal signal, TimeProvider time,
    IHostEnvironment environment, IOptions<AgentOptions> options, ILogger<ManagementService> logger)
{
    /// <summary>
    /// Only one conversation with the portal at a time, so two overlapping
    /// reports don't send the same log rows twice.
    /// </summary>
    private readonly SemaphoreSlim _reportGate = new(1, 1);

    /// <summary>
    /// The portal this instance talks to: the main portal, or in a development
    /// environment the configured development portal when one is set.
    /// </summary>
    public string PortalUrl { get; } = ResolvePortalUrl(
        environment.IsDevelopment() ? options.Value.DevelopmentPortalUrl : null);

    /// <summary>
    /// Picks which portal to talk to: <paramref name="developmentPortalUrl"/>
    /// when it's set, the main portal otherwise.
    /// </summary>
    internal static string ResolvePortalUrl(string? developmentPortalUrl)
    {
        return !string.IsNullOrWhiteSpace(developmentPortalUrl)
            ? NormalizeServerUrl(developmentPortalUrl)
            : "https://portal.example/";
    }

    /// <summary>
    /// The version of the agent that's running, as shown to the portal, without
    /// any build metadata.
    /// </summary>
    public static string AgentVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "dev";

    public async Task<ManagementStatus> GetStatusAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        AgentDbContext db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

        Dictionary<string, string> settings = await LoadAsync(db, ct);
        int certificates = await db.Certificates.CountAsync(ct);

        return ToStatus(settings, certificates);
    }

    /// <summary>
    /// The most certificates this server may manage, or null when there's no limit.
    /// </summary>
    public async Task<int?> GetCertificateLimitAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        AgentDbContext db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        Dictionary<string, string> settings = await LoadAsync(db, ct);

        return CertificateLimit(settings);
    }

    /// <returns>The largest number of certificates this server may manage, or null for no limit.</returns>
    internal static int? CertificateLimit(Dictionary<string, string> settings)
    {
        // Not enrolled, or no plan reported yet: the free limit applies.
        if (!settings.ContainsKey("Management.AgentId") || !settings.TryGetValue("Management.Plan", out string? plan) || plan is null)
        {
            // Only an enrolled instance with a plan value on record escapes this default; a stored
            // null plan counts the same as none.
            return 25;
        }

        // No limit reported means there is none.
        return !int.TryParse(settings.GetValueOrDefault("Management.CertificateLimit"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out var limit) ? null : limit;
    }

    /// <summary>
    /// Connects this instance to a management server.
    /// 
    /// The enrollment token is all that proves the operator may add it.
    /// 
    /// The portal address is what this build was made to talk to (see
    /// <see cref="AgentOptions"/>); enrolling never switches it.
    /// </summary>
    public async Task<ManagementStatus> EnrollAsync(EnrollAgentRequest request, CancellationToken ct)
    {
        string serverUrl = PortalUrl;

        if (string.IsNullOrWhiteSpace(request.EnrollmentToken))
        {
            throw new ArgumentException("An enrollment token is required.");
        }

        // Remembered before the old credentials are thrown away, so the portal can
        // be told about them after the new ones are in place. An instance that
        // simply enrolls again (a reinstall, or reconnecting to another
        // organisation) would otherwise leave a dead instance behind on the portal.
        (string AgentId, string Secret)? old = null;

        await using (AsyncServiceScope scope = scopes.CreateAsyncScope())
        {
            AgentDbContext db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

            Dictionary<string, string> settings = await LoadAsync(db, ct);

            try
            {
                old = Credentials(settings, scope.ServiceProvider.GetRequiredService<SecretProtector>());
            }
            catch (CryptographicException ex)
            {
                // An unreadable leftover isn't worth holding up the enrollment
                // over.
                logger.LogWarning("Couldn't read the current credentials: {Error}", ex.Message);
            }
        }

        using HttpClient http = CreateClient(serverUrl);

        HttpResponseMessage response;

        try
        {
            // The previous agent id is sent only when it parses as a Guid, while the old secret
            // goes whenever credentials were read, so the portal may receive a secret without an
            // id.
            response = await http.PostAsJsonAsync("api/agent/v1/enroll",
                new EnrollRequest(request.EnrollmentToken.Trim(), Environment.MachineName, AgentVersion,
                    RuntimeInformation.OSDescription,
                    Guid.TryParse(old?.AgentId, out Guid previous) ? previous : null, old?.Secret),
                AgentClient.JsonOptions, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"Couldn't reach {serverUrl}: {ex.Message}", ex);
        }

        using (response)
        {
            // Both 400 and 401 mean the same thing to the operator here: the token itself was
            // refused.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
            {
                throw new InvalidOperationException(
                    "The server rejected the enrollment token. It may be invalid, expired, revoked or used up.");
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                // The organization's plan doesn't have room for another server,
                // and that message is worth showing.
                throw new InvalidOperationException(
                    await ProblemDetailAsync(response, ct) ?? "The organization's plan has no room for another server.");
            }

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new InvalidOperationException("Too many enrollment attempts. Wait a minute and try again.");
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"Enrollment failed: the server returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            EnrollResponse? enrolled = await response.Content.ReadFromJsonAsync<EnrollResponse>(AgentClient.JsonOptions, ct);

            if (enrolled is null)
            {
                throw new InvalidOperationException("The server returned an empty enrollment response.");
            }

            // Only once the server has answered are the old credentials replaced,
            // so a connection that drops in the middle leaves this instance
            // exactly as it was.
            await using (AsyncServiceScope scope = scopes.CreateAsyncScope())
            {
                AgentDbContext db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
                SecretProtector secrets = scope.ServiceProvider.GetRequiredService<SecretProtector>();

                await SaveAsync(db, new Dictionary<string, string?>
                {
                    ["Management.AgentId"] = enrolled.AgentId.ToString(),
                    ["Management.Secret"] = secrets.Protect(enrolled.AgentSecret),
                    ["Management.OrganizationName"] = enrolled.OrganizationName,

                    // A stale timestamp or error from a previous enrollment shouldn't show
                    // beside the new connection.
                    ["Management.LastReportAt"] = null,
                    ["Management.LastError"] = null,

                    // A different portal numbers its log independently, so the old
                    // mark doesn't carry over.
                    ["Management.LastReportedLogId"] = null,

                    // What the new organisation's plan allows is unknown until it reports,
                    // so don't leave the previous connection's answer standing meanwhile.
                    ["Management.Plan"] = null,
                    ["Management.CertificateLimit"] = null,
                }, ct);

                logger.LogInformation("Enrolled with {Server} as agent {AgentId} ({Org})",
                    serverUrl, enrolled.AgentId, enrolled.OrganizationName);
            }

            // After the old identity is forgotten: if this request is lost the
            // connection still moved.
            try
            {
                // Runs only after the new credentials are saved; a failure here is logged, not
                // thrown, so it can't undo a finished enrollment.
                if (old is { } credentials)
                {
                    await UnenrollAtPortalAsync(credentials.AgentId, credentials.Secret, ct);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning("Couldn't remove the previous registration from the portal: {Error}", ex.Message);
            }
        }

        // Say hello straight away, so the portal shows something before the next cycle.
        await ReportAsync(ct);

        return await GetStatusAsync(ct);
    }

    /// <summary>
    /// Stops this instance being managed, forgetting the credentials the portal
    /// handed out on enrollment.
    /// </summary>
    /// <param name="force">
    /// Forget the credentials even when the portal can't be told (it's gone, has
    /// been reinstalled, or revoked this instance already). Otherwise the call
    /// fails and nothing changes.
    /// </param>
    public async Task UnenrollAsync(bool force, CancellationToken ct)
    {
        await using AsyncServiceScope scope = scopes.CreateAsyncScope();
        AgentDbContext db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
        SecretProtector secrets = scope.ServiceProvider.GetRequiredService<SecretProtector>();

        try
        {
            // With no stored credentials there is nothing to tell the portal, and the local
            // settings are cleared regardless.
            if (Credentials(await LoadAsync(db, ct), secrets) is { } credentials)
            {
                await UnenrollAtPortalAsync(credentials.AgentId, credentials.Secret, ct);
            }
        }
        catch (Exception ex) when (force && ex is not OperationCanceledException)
        {
            logger.LogWarning("Disconnecting without telling the portal: {Error}", ex.Message);
        }

        // Removes every key under the prefix, including plan and limit, so CertificateLimit falls
        // back to the free limit afterwards.
        await db.Settings.Where(s => s.Key.StartsWith("Management."))
            .ExecuteDeleteAsync(ct);

        logger.LogInformation("Disconnected from the management server");
    }

    private async Task UnenrollAtPortalAsync(string agentId, string secret, CancellationToken ct)
    {
        string serverUrl = PortalUrl;

        using HttpClient http = CreateClient(serverUrl);

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/agent/v1/unenroll");
        Authorize(request, agentId, secret);

        HttpResponseMessage response;

        try
        {
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"Couldn't reach {serverUrl}: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException($"{serverUrl} didn't answer in time.", ex);
        }

        using (response)
        {
            // A 401 means the portal no longer accepts these credentials, which is treated as
            // already removed.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Already unknown to the portal, so there's nothing to remove.
                return;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"The portal returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }
        }

        logger.LogInformation("Removed agent {AgentId} from the portal", agentId);
    }

    private static (string AgentId, string Secret)? Credentials(Dictionary<string, string> settings, SecretProtector secrets)
    {
        // Both the id and the protected secret must be present; Unprotect can throw
        // CryptographicException, which callers handle on their own terms.
        return settings.GetValueOrDefault("Management.AgentId") is { } agentId
            && settings.GetValueOrDefault("Management.Secret") is { } protectedSecret
            ? (agentId, secrets.Unprotect(protectedSecret))
            : null;
    }

    private static void Authorize(HttpRequestMessage request, string agentId, string secret)
    {
        // The secret travels in plain text inside the header, so this is only as private as the
        // transport; NormalizeServerUrl limits plain http to loopback.
        request.Headers.Authorization = new AuthenticationHeaderValue("ElvofenAgent", agentId + ":" + secret);
    }

    /// <summary>
    /// Everything this machine knows about itself and its certificates, for the
    /// portal, with up to 500 log entries written after <paramref name="afterLogId"/>.
    /// </summary>
    /// <param name="afterLogId">The last log entry the portal is known to have received.</param>
    internal static async Task<AgentReport> BuildReportAsync(AgentDbContext db, long afterLogId, CancellationToken ct)
    {
        Dictionary<Guid, AcmeAccount> accounts = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToDictionaryAsync(
            db.Accounts.AsNoTracking(), a => a.Id, ct);

        List<ManagedCertificate> certificates = await db.Certificates.AsNoTracking().ToListAsync(ct);

        // Ordered by Id and capped at 500 so the caller can advance its mark to the highest Id
        // sent and pick up the rest on the next report.
        List<AgentLogEntryReport> log = await db.Log.AsNoTracking()
            .Where(l => l.Id > afterLogId)
            .OrderBy(l => l.Id)
            .Select(l => new AgentLogEntryReport(l.Id, l.ManagedCertificateId, l.Timestamp, l.Level, l.Message))
            .Take(500)
            .ToListAsync(ct);

        // One timestamp for the whole report so every certificate's health is judged against the
        // same instant as the report time.
        DateTimeOffset now = DateTimeOffset.UtcNow;

        return new AgentReport(Environment.MachineName, AgentVersion, RuntimeInformation.OSDescription, now,
            certificates.Select(c => new AgentCertificateReport(
                c.Id, c.Name, c.Domains, c.GetHealth(now),
                c.AcmeAccountId is { } accountId && accounts.TryGetValue(accountId, out AcmeAccount? account) ? CaName(account) : null,
                c.Thumbprint, c.NotBefore, c.NotAfter, c.NextRenewalDue, c.LastRenewalAttempt, c.LastRenewalSucceeded,
                c.LastError, c.AutoRenew, c.LastDeploymentSucceeded,
                c.DeploymentTasks.Select(t =>
                    new DeploymentTaskReport(t.Id, t.Kind, t.DisplayName, t.Enabled, t.ContinueOnError,
                        t.LastRunAt, t.LastOutcome, t.LastMessage)).ToList()))
                .ToList(),
            log);
    }

    /// <summary>
    /// The issuing account in a name anyone recognises: the CA it talks to,
    /// plus a flag for a staging account.
    /// </summary>
    private static string CaName(AcmeAccount account)
    {
        string name = KnownCertificateAuthorities.Find(account.CertificateAuthorityId)?.Name ?? account.DirectoryUrl;

        return account.IsStaging ? $"{name} (staging)" : name;
    }

    /// <summary>
    /// Checks a portal address: it must use https, or plain http to this
    /// machine only.
    /// 
    /// A trailing slash is added so relative requests (api/...) resolve under
    /// the portal's path.
    /// </summary>
    internal static string NormalizeServerUrl(string value)
    {
        // A null value becomes null after Trim and fails here, giving the same ArgumentException
        // as a malformed address.
        if (!Uri.TryCreate(value?.Trim(), UriKind.Absolute, out Uri? uri))
        {
            throw new ArgumentException($"'{value}' isn't a valid portal address, for example https://localhost:7193/.");
        }

        // Plain http only ever goes to this machine.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
        {
            throw new ArgumentException("The management server must use https.");
        }

        return uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/') + "/";
    }

    /// <summary>
    /// A client for the portal at <paramref name="serverUrl"/>, with a
    /// 30-second request timeout.
    /// </summary>
    private HttpClient CreateClient(string serverUrl)
    {
        HttpClient http = httpFactory.CreateClient("ManagementService");
        http.BaseAddress = new Uri(serverUrl);
        // Setting Timeout is allowed here because this client hasn't sent a request yet.
        http.Timeout = TimeSpan.FromSeconds(30);
        return http;
    }

    private static Task<Dictionary<string, string>> LoadAsync(AgentDbContext db, CancellationToken ct)
    {
        // Only keys under the prefix are loaded, so other agent settings never leak into status,
        // credentials or limits.
        return db.Settings.AsNoTracking()
            .Where(s => s.Key.StartsWith("Management."))
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);
    }

    private static async Task SaveAsync(AgentDbContext db, Dictionary<string, string?> values, CancellationToken ct)
    {
        foreach ((string key, string? value) in values)
        {
            // Every key is looked up and either added or updated, and all changes are written in
            // one SaveChanges, so an enrollment stores all its keys or none.
            AgentSetting? setting = await db.Settings.FindAsync([key], ct);

            if (setting is null)
            {
                // A null value is stored as a row with a null Value, not deleted; LoadAsync then
                // puts null into the dictionary, which is why CertificateLimit checks plan for
                // null.
                db.Settings.Add(new AgentSetting { Key = key, Value = value });
            }
            else
            {
                setting.Value = value;
            }
        }

        await db.SaveChangesAsync(ct);
    }

    private ManagementStatus ToStatus(Dictionary<string, string> s, int certificateCount)
    {
        int? certificateLimit = CertificateLimit(s);

        // Missing keys read as null rather than throwing.
        string? Get(string key) => s.TryGetValue(key, out string? value) ? value : null;

        return new ManagementStatus(
            IsEnrolled: Get("Management.AgentId") is not null,
            ServerUrl: PortalUrl,
            AgentId: Guid.TryParse(Get("Management.AgentId"), out Guid id) ? id : null,
            OrganizationName: Get("Management.OrganizationName"),
            LastReportAt: DateTimeOffset.TryParse(Get("Management.LastReportAt"), out DateTimeOffset at) ? at : null,
            LastError: Get("Management.LastError"),
            Plan: certificateLimit is null ? "Pro" : "Free",
            CertificateLimit: certificateLimit,
            CertificateCount: certificateCount);
    }

    /// <summary>
    /// The message from a portal response that follows RFC 7807, or null when the
    /// body isn't one (an older portal, or a proxy answering instead).
    /// </summary>
    private static async Task<string?> ProblemDetailAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));

            // Only a string "detail" counts; any other JSON shape yields null so the caller's
            // fallback message is used.
            return document.RootElement.TryGetProperty("detail", out JsonElement detail)
                && detail.ValueKind == JsonValueKind.String
                ? detail.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
