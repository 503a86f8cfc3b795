/*
 * Asks the portal for agent releases newer than the running version and caches the result, which
 * GetStatusAsync returns without a network call once any check has run. Checks run one at a time
 * behind a semaphore.
 */
using System.Net;
using System.Net.Http.Json;
using Elvofen.Core.Api;
using Elvofen.Core.Management;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Elvofen.Agent.Management;

/// <summary>Checks the management server for a newer agent; the result is cached.</summary>
public sealed class UpdateChecker(
    IHttpClientFactory httpFactory,
    ManagementService management,
    TimeProvider time,
    ILogger<UpdateChecker> logger)
{
    /// <summary>Every six hours.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    /// <summary>
    /// Serializes CheckAsync so two checks never write _status at once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UpdateStatus? _status;

    /// <summary>The running agent's version.</summary>
    public static string CurrentVersion => ManagementService.AgentVersion;

    public async Task<UpdateStatus> GetStatusAsync(CancellationToken ct) => _status ?? await CheckAsync(ct);

    public async Task<UpdateStatus> CheckAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var portal = management.PortalUrl;
            // These URLs and the relative request below stay under the portal path only when
            // PortalUrl ends with a slash.
            var downloadUrl = $"{portal}download/agent";
            var changesUrl = $"{portal}whats-new?since={Uri.EscapeDataString(CurrentVersion)}";
            // An unparsable running version counts as 0.0.0.
            var current = Version.TryParse(CurrentVersion, out var parsed) ? parsed : new Version(0, 0, 0);

            try
            {
                using var http = httpFactory.CreateClient("UpdateChecker");
                http.BaseAddress = new Uri(portal);
                http.Timeout = TimeSpan.FromSeconds(30);
                using var response = await http.GetAsync($"download/agent/releases?after={Uri.EscapeDataString(current.ToString())}", ct);
                // A 404 yields an empty list; any other non-success status throws and lands in the
                // catch below.
                List<AgentRelease> all = response.StatusCode == HttpStatusCode.NotFound
                    ? []
                    : await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<List<AgentRelease>>(AgentClient.JsonOptions, ct) ?? [];
                // Versions compare numerically: with 1.2.0 running, releases 1.3.0, 1.10.0 and an
                // unparsable one become [1.10.0, 1.3.0], so newer[0] is the latest.
                var newer = all
                    .Where(r => Version.TryParse(r.Version, out var v) && v > current)
                    .OrderByDescending(r => Version.Parse(r.Version))
                    .ToList();

                _status = new UpdateStatus(
                    CurrentVersion,
                    newer.FirstOrDefault()?.Version ?? CurrentVersion,
                    newer.Count > 0,
                    downloadUrl,
                    changesUrl,
                    newer,
                    time.GetUtcNow());
                if (newer.Count > 0)
                    logger.LogInformation("Elvofen {Latest} is available (this is {Current})", newer[0].Version, CurrentVersion);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException && !ct.IsCancellationRequested)
            {
                // Reached for HTTP errors, timeouts and bad JSON, but not when the caller's token
                // is cancelled.
                logger.LogWarning("Couldn't check {Portal} for a new version: {Error}", portal, ex.Message);
                // A failed check keeps the last status and only attaches Error; with no earlier
                // status, the latest version is null.
                _status = (_status ?? new UpdateStatus(CurrentVersion, null, false, downloadUrl, changesUrl, []))
                    with { Error = "Couldn't check for a new version: " + ex.Message };
            }

            return _status;
        }
        finally
        {
            // Released in finally so a throwing check can't leave the gate held.
            _gate.Release();
        }
    }
}
