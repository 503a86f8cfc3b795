/*
 * Builds a Cloudflare-backed DNS provider that creates and deletes TXT records through
 * Cloudflare's v4 REST API. CloudflareDnsProviderType describes the provider's settings and turns
 * a dictionary of values into a CloudflareDnsProvider with its own named HttpClient. Each record
 * operation first resolves a zone id, either the configured one or one found by querying zones by
 * name. Every response goes through EnsureSuccessAsync, which unwraps Cloudflare's JSON envelope
 * and throws InvalidOperationException on any failure.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvofen.Core.Models;


namespace Elvofen.Agent.Dns;

public sealed class CloudflareDnsProviderType : IDnsProviderType
{
    private readonly IHttpClientFactory _httpFactory;

    public CloudflareDnsProviderType(IHttpClientFactory httpFactory)
    {
        _httpFactory = httpFactory;
        // The definition is built once per type instance; its two fields are the keys that Create
        // later reads from the values dictionary.
        Definition = new DnsProviderDefinition(
            Id: "cloudflare",
            Name: "Cloudflare",
            Description: "Uses a Cloudflare API token with the Zone:Read and DNS:Edit permissions.",
            Fields: new[]
            {
                new DnsProviderField("apiToken", "API token", IsRequired: true, IsSecret: true),
                new DnsProviderField("zoneId", "Zone ID", IsRequired: false, IsSecret: false,
                    Help: "Optional. If empty, the zone is looked up by name.")
            });
    }

    public DnsProviderDefinition Definition { get; }

    /// <summary>
    /// Each call creates a fresh named client, so each provider can set its own base address and
    /// token headers on it.
    /// </summary>
    public IDnsProvider Create(IReadOnlyDictionary<string, string> values) =>
        new CloudflareDnsProvider(
            _httpFactory.CreateClient(nameof(CloudflareDnsProvider)),
            DnsValues.Required(values, "apiToken"),
            DnsValues.Optional(values, "zoneId"));
}

/// <summary>
/// DNS-01 with Cloudflare. The API token needs Zone:Read + DNS:Edit. Zone:Read is needed
/// because ZoneId is optional: when not supplied it is resolved from the zone name.
/// </summary>
public sealed class CloudflareDnsProvider : IDnsProvider
{
    private readonly HttpClient _http;
    private readonly string? _zoneId;

    public CloudflareDnsProvider(HttpClient http, string apiToken, string? zoneId)
    {
        _http = http;
        // The trailing slash matters: relative paths such as "zones/..." are appended after v4/
        // rather than replacing that segment.
        _http.BaseAddress = new Uri("https://api.cloudflare.com/client/v4/");
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
        _zoneId = zoneId;
    }

    public async Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct)
    {
        // Without a configured zone id, this makes extra zone lookups on every create and delete.
        var zoneId = await ResolveZoneIdAsync(recordName, ct);
        var body = new { type = "TXT", name = recordName, content = value, ttl = 60 };
        using var response = await _http.PostAsJsonAsync($"zones/{zoneId}/dns_records", body, ct);
        // object? is used because the created record in the result is not needed; only success is
        // checked.
        await EnsureSuccessAsync<object?>(response, ct);
    }

    public async Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct)
    {
        var zoneId = await ResolveZoneIdAsync(recordName, ct);
        // The list is filtered to TXT records with this exact name, and only those whose content
        // matches are deleted. Other values under the same name stay, and finding no match is not
        // an error.
        var url = $"zones/{zoneId}/dns_records?type=TXT&name={Uri.EscapeDataString(recordName)}";
        using var listResponse = await _http.GetAsync(url, ct);
        var records = await EnsureSuccessAsync<List<CfRecord>>(listResponse, ct) ?? new List<CfRecord>();
        foreach (var record in records)
        {
            // Cloudflare may return TXT content wrapped in quotes; compare without them.
            if (record.Content.Trim('"') == value)
            {
                using var deleteResponse = await _http.DeleteAsync($"zones/{zoneId}/dns_records/{record.Id}", ct);
                await EnsureSuccessAsync<object?>(deleteResponse, ct);
            }
        }
    }

    public async Task<TestResult> TestAsync(CancellationToken ct)
    {
        try
        {
            // Only the first page of up to 50 zones is read. Seeing one zone is enough to pass.
            using var response = await _http.GetAsync("zones?per_page=50", ct);
            var zones = await EnsureSuccessAsync<List<CfZone>>(response, ct) ?? new List<CfZone>();
            return zones.Count == 0
                ? new TestResult(false, "The token works but can't see any zones. Give it Zone:Read on the zones you need.")
                : new TestResult(true, "Zones visible: " + string.Join(", ", zones.Select(z => z.Name)));
        }
        catch (Exception ex)
        {
            // Errors are reported as a failed result instead of being thrown, so callers of the
            // test always get a TestResult.
            return new TestResult(false, ex.Message);
        }
    }

    private async Task<string> ResolveZoneIdAsync(string recordName, CancellationToken ct)
    {
        if (_zoneId is not null)
        {
            return _zoneId;
        }

        // Candidates are tried in the order DnsValues yields them, and the first one that returns
        // any zone wins.
        foreach (var candidate in DnsValues.CandidateZones(recordName))
        {
            using var response = await _http.GetAsync($"zones?name={Uri.EscapeDataString(candidate)}", ct);
            var zones = await EnsureSuccessAsync<List<CfZone>>(response, ct);
            if (zones is { Count: > 0 })
            {
                return zones[0].Id;
            }
        }
        throw new InvalidOperationException($"Cloudflare: no zone found for {recordName}. Check that the token can read the zone.");
    }

    /// <summary>
    /// Unparsable JSON is ignored here, so a non-JSON error body still produces the status-based
    /// message below.
    /// </summary>
    private static async Task<T?> EnsureSuccessAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        CfEnvelope<T>? envelope = null;
        try
        {
            envelope = await response.Content.ReadFromJsonAsync<CfEnvelope<T>>(ct);
        }
        catch (JsonException)
        {
        }

        if (!response.IsSuccessStatusCode || envelope is null || !envelope.Success)
        {
            // With several errors, the message reads like "c1: m1; c2: m2". With none, the HTTP
            // reason phrase is used.
            var message = envelope?.Errors is { Count: > 0 } errors
                ? string.Join("; ", errors.Select(x => $"{x.Code}: {x.Message}"))
                : response.ReasonPhrase;
            throw new InvalidOperationException($"Cloudflare API error ({(int)response.StatusCode}): {message}");
        }
        // Result may be null even on success, which is why callers fall back to empty lists.
        return envelope.Result;
    }

    private sealed record CfEnvelope<T>(
        [property: JsonPropertyName("success")] bool Success,
        [property: JsonPropertyName("errors")] List<CfError>? Errors,
        [property: JsonPropertyName("result")] T? Result);

    private sealed record CfError(
        [property: JsonPropertyName("code")] int Code,
        [property: JsonPropertyName("message")] string Message);

    private sealed record CfZone(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("name")] string Name);

    private sealed record CfRecord(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("content")] string Content);
}
