using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Dns;

/// <summary>
/// DNS-01 with Azure DNS through the Azure Resource Manager REST API. The service principal signs
/// in with its client secret and needs the DNS Zone Contributor role on the zone or resource group.
/// TXT values live in one record set per name, so several challenges for a name share it.
/// </summary>
public sealed class AzureDnsProvider : IDnsProvider
{
    private const string Management = "https://management.azure.com/";
    private const string ApiVersion = "2018-05-01";

    private readonly HttpClient _http;
    private readonly string _tenantId;
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _resourceGroup;
    private readonly string? _zone;
    private readonly string _zones;

    private string? _token;
    private DateTimeOffset _tokenExpires;

    public AzureDnsProvider(HttpClient http, string tenantId, string clientId, string clientSecret,
        string subscriptionId, string resourceGroup, string? zone)
    {
        _http = http;
        _tenantId = tenantId;
        _clientId = clientId;
        _clientSecret = clientSecret;
        _resourceGroup = resourceGroup;
        _zone = zone?.TrimEnd('.');
        _zones = $"{Management}subscriptions/{Uri.EscapeDataString(subscriptionId)}/resourceGroups/{Uri.EscapeDataString(resourceGroup)}/providers/Microsoft.Network/dnsZones";
    }

    public async Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct)
    {
        var url = await RecordSetUrlAsync(recordName, ct);
        var values = await GetTxtValuesAsync(url, ct) ?? [];
        // The value joins whatever the set already holds, such as the other value of a wildcard
        // and its base name; a value already there isn't added twice.
        if (values.Contains(value)) return;
        values.Add(value);
        await PutTxtValuesAsync(url, values, ct);
    }

    public async Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct)
    {
        var url = await RecordSetUrlAsync(recordName, ct);
        var values = await GetTxtValuesAsync(url, ct);
        // No set, or a set without this value, means nothing to remove and no error.
        if (values is null || !values.Remove(value)) return;

        if (values.Count > 0)
        {
            // Other values stay, so a challenge still in progress isn't disturbed.
            await PutTxtValuesAsync(url, values, ct);
        }
        else
        {
            using var response = await SendAsync(HttpMethod.Delete, url, null, ct);
            await EnsureSuccessAsync<object?>(response, ct);
        }
    }

    public async Task<TestResult> TestAsync(CancellationToken ct)
    {
        try
        {
            var zones = await ListZonesAsync(ct);
            if (zones.Count == 0)
                return new TestResult(false, $"The service principal signs in but can't see any DNS zones in the resource group '{_resourceGroup}'. Give it the DNS Zone Contributor role there.");
            // A configured zone must be among those the principal sees, or every record would fail.
            if (_zone is not null && !zones.Contains(_zone, StringComparer.OrdinalIgnoreCase))
                return new TestResult(false, $"The zone {_zone} isn't in the resource group '{_resourceGroup}' or the service principal can't see it. Zones visible: {string.Join(", ", zones)}");
            return new TestResult(true, "Zones visible: " + string.Join(", ", zones));
        }
        catch (Exception ex)
        {
            // Any failure, from sign-in to an API error, becomes a failed result instead of an
            // exception.
            return new TestResult(false, ex.Message);
        }
    }

    /// <summary>The record set's address: its name relative to the zone, "@" for the apex.</summary>
    private async Task<string> RecordSetUrlAsync(string recordName, CancellationToken ct)
    {
        var name = recordName.TrimEnd('.');
        var zone = _zone ?? await FindZoneAsync(name, ct);
        string relative;
        if (name.Equals(zone, StringComparison.OrdinalIgnoreCase))
            relative = "@";
        else if (name.EndsWith("." + zone, StringComparison.OrdinalIgnoreCase))
            relative = name[..^(zone.Length + 1)];
        else
            throw new InvalidOperationException($"Azure DNS: {recordName} isn't in the zone {zone}.");
        return $"{_zones}/{zone}/TXT/{Uri.EscapeDataString(relative)}?api-version={ApiVersion}";
    }

    /// <summary>The longest zone in the resource group that the name lies in.</summary>
    private async Task<string> FindZoneAsync(string name, CancellationToken ct)
    {
        var zones = await ListZonesAsync(ct);
        // CandidateZones yields the longest first, so the deepest delegated zone wins.
        return DnsValues.CandidateZones(name).FirstOrDefault(c => zones.Contains(c, StringComparer.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"Azure DNS: no zone in the resource group '{_resourceGroup}' holds {name}. Check the resource group and that the service principal can read the zone.");
    }

    private async Task<List<string>> ListZonesAsync(CancellationToken ct)
    {
        var names = new List<string>();
        // Azure pages long lists; each page names the next one until none is left.
        string? url = $"{_zones}?api-version={ApiVersion}";
        while (url is not null)
        {
            using var response = await SendAsync(HttpMethod.Get, url, null, ct);
            var page = await EnsureSuccessAsync<AzList<AzZone>>(response, ct);
            names.AddRange(page?.Value?.Select(z => z.Name) ?? []);
            url = page?.NextLink;
        }
        return names;
    }

    /// <summary>The TXT values in the record set, or null when there's no set.</summary>
    private async Task<List<string>?> GetTxtValuesAsync(string url, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, url, null, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        var set = await EnsureSuccessAsync<AzRecordSet>(response, ct);
        // A TXT record may be split into several strings; joined they are its one value.
        return set?.Properties?.TxtRecords?.Select(r => string.Concat(r.Value)).ToList() ?? [];
    }

    private async Task PutTxtValuesAsync(string url, List<string> values, CancellationToken ct)
    {
        // A 60-second TTL keeps the validation value from lingering in caches after cleanup.
        var body = new AzRecordSet(new AzRecordSetProperties(60, values.Select(v => new AzTxt([v])).ToList()));
        using var response = await SendAsync(HttpMethod.Put, url, JsonContent.Create(body), ct);
        await EnsureSuccessAsync<object?>(response, ct);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync(ct));
        return await _http.SendAsync(request, ct);
    }

    /// <summary>An access token for Azure Resource Manager, reused until shortly before it expires.</summary>
    private async Task<string> TokenAsync(CancellationToken ct)
    {
        if (_token is not null && DateTimeOffset.UtcNow < _tokenExpires) return _token;

        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials",
            ["client_id"] = _clientId,
            ["client_secret"] = _clientSecret,
            ["scope"] = Management + ".default",
        });
        using var response = await _http.PostAsync(
            $"https://login.microsoftonline.com/{Uri.EscapeDataString(_tenantId)}/oauth2/v2.0/token", content, ct);

        AzToken? token = null;
        try
        {
            token = await response.Content.ReadFromJsonAsync<AzToken>(ct);
        }
        catch (JsonException)
        {
        }

        if (!response.IsSuccessStatusCode || token?.AccessToken is null)
        {
            // The first line of the description names the problem (wrong secret, unknown app);
            // the rest is trace and correlation ids.
            var message = token?.ErrorDescription?.Split('\n')[0].Trim() ?? response.ReasonPhrase;
            throw new InvalidOperationException($"Azure sign-in failed ({(int)response.StatusCode}): {message}");
        }

        _token = token.AccessToken;
        // A minute's margin, so a token never expires between this check and its use.
        _tokenExpires = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn - 60);
        return _token;
    }

    private static async Task<T?> EnsureSuccessAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        // Writes and deletes are only checked; their bodies (empty for a delete) aren't read.
        if (response.IsSuccessStatusCode)
            return typeof(T) == typeof(object) ? default : await response.Content.ReadFromJsonAsync<T>(ct);

        AzErrorEnvelope? envelope = null;
        // Error responses carry Azure's code and message; anything else falls back to the reason
        // phrase.
        try
        {
            envelope = await response.Content.ReadFromJsonAsync<AzErrorEnvelope>(ct);
        }
        catch (JsonException)
        {
        }

        var message = envelope?.Error is { } error ? $"{error.Code}: {error.Message}" : response.ReasonPhrase;
        throw new InvalidOperationException($"Azure DNS API error ({(int)response.StatusCode}): {message}");
    }

    private sealed record AzToken(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn,
        [property: JsonPropertyName("error_description")] string? ErrorDescription);

    private sealed record AzList<T>(
        [property: JsonPropertyName("value")] List<T>? Value,
        [property: JsonPropertyName("nextLink")] string? NextLink);

    private sealed record AzZone(
        [property: JsonPropertyName("name")] string Name);

    private sealed record AzRecordSet(
        [property: JsonPropertyName("properties")] AzRecordSetProperties? Properties);

    private sealed record AzRecordSetProperties(
        [property: JsonPropertyName("TTL")] int Ttl,
        [property: JsonPropertyName("TXTRecords")] List<AzTxt>? TxtRecords);

    private sealed record AzTxt(
        [property: JsonPropertyName("value")] List<string> Value);

    private sealed record AzErrorEnvelope(
        [property: JsonPropertyName("error")] AzError? Error);

    private sealed record AzError(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message);
}
