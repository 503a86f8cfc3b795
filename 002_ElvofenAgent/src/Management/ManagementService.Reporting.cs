using System.Globalization;
using System.Net.Http.Json;
using Elvofen.Agent.Data;
using Elvofen.Agent.Services;
using Elvofen.Core.Api;
using Elvofen.Core.Management;

namespace Elvofen.Agent.Management;

public sealed partial class ManagementService
{
    /// <summary>
    /// Sends the portal one report: every certificate, and the log written since the last report
    /// it confirmed. A failure doesn't throw; it is kept as LastError, so the status shows it.
    /// </summary>
    /// <returns>When the portal wants the next report, or null when not enrolled or the report failed.</returns>
    public async Task<TimeSpan?> ReportAsync(CancellationToken ct)
    {
        await _reportGate.WaitAsync(ct);
        try
        {
            await using AsyncServiceScope scope = scopes.CreateAsyncScope();
            AgentDbContext db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            Dictionary<string, string> settings = await LoadAsync(db, ct);

            try
            {
                if (Credentials(settings, scope.ServiceProvider.GetRequiredService<SecretProtector>()) is not { } credentials)
                {
                    // Not enrolled: there's no one to report to.
                    return null;
                }

                // A missing or unreadable mark sends the log from the start.
                long afterLogId = long.TryParse(settings.GetValueOrDefault("Management.LastReportedLogId"),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out long mark) ? mark : 0;
                AgentReport report = await BuildReportAsync(db, afterLogId, ct);

                AgentReportResponse answer = await SendReportAsync(report, credentials.AgentId, credentials.Secret, ct);

                await SaveAsync(db, new Dictionary<string, string?>
                {
                    // Round-trip format, so ToStatus reads back the same instant.
                    ["Management.LastReportAt"] = time.GetUtcNow().ToString("O", CultureInfo.InvariantCulture),
                    ["Management.LastError"] = null,
                    // Moves only once the portal has taken the entries, so a failed report sends
                    // them again.
                    ["Management.LastReportedLogId"] = (report.Log is { Count: > 0 } log ? log[^1].Id : afterLogId).ToString(CultureInfo.InvariantCulture),
                    ["Management.OrganizationName"] = answer.OrganizationName ?? settings.GetValueOrDefault("Management.OrganizationName"),
                    ["Management.Plan"] = answer.Plan,
                    ["Management.CertificateLimit"] = answer.CertificateLimit?.ToString(CultureInfo.InvariantCulture),
                }, ct);

                return TimeSpan.FromSeconds(answer.NextReportSeconds);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning("Reporting to {Server} failed: {Error}", PortalUrl, ex.Message);
                // Saved whatever the caller's token does, so the status shows why.
                await SaveAsync(db, new Dictionary<string, string?> { ["Management.LastError"] = ex.Message }, CancellationToken.None);
                return null;
            }
        }
        finally
        {
            _reportGate.Release();
        }
    }

    private async Task<AgentReportResponse> SendReportAsync(AgentReport report, string agentId, string secret, CancellationToken ct)
    {
        using HttpClient http = CreateClient(PortalUrl);
        using var request = new HttpRequestMessage(HttpMethod.Post, ManagementRoutes.Report)
        {
            Content = JsonContent.Create(report, options: AgentClient.JsonOptions),
        };
        Authorize(request, agentId, secret);

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"Couldn't reach {PortalUrl}: {ex.Message}", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException($"{PortalUrl} didn't answer in time.", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException(
                    $"The portal returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            return await response.Content.ReadFromJsonAsync<AgentReportResponse>(AgentClient.JsonOptions, ct)
                   ?? throw new InvalidOperationException("The portal returned an empty report response.");
        }
    }
}
