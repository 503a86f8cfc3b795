/*
 * Tests the Azure and Cloudflare DNS providers against FakeApi, a handler that answers each
 * request from a script and logs it as one line of method, URL, Authorization header and body. For
 * Azure, a helper builds a fake that hands out a token, lists zones and keeps TXT record sets in a
 * dictionary. Tests then check both the record sets that remain and the requests that were sent.
 * The Cloudflare tests answer by path and query. They check the record that is created, which
 * record id gets deleted, and how an API error becomes an exception message and a test result.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Elvofen.Agent.Dns;

namespace Elvofen.Tests.Agent;

/// <summary>Answers requests from a script of routes and keeps every request it was sent.</summary>
internal sealed class FakeApi(Func<HttpRequestMessage, string, (HttpStatusCode Status, string Body)> answer) : HttpMessageHandler
{
    /// <summary>
    /// Each entry is method, full URI, Authorization header and body joined by spaces. TrimEnd
    /// drops the trailing space when the body is empty, which the exact-match DELETE assertion in
    /// the Cloudflare test depends on.
    /// </summary>
    public List<string> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A request with no content is logged and scripted with an empty body; a PUT's body is
        // read here so the script can parse it.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Requests.Add($"{request.Method} {request.RequestUri} {request.Headers.Authorization} {body}".TrimEnd());
        // The script returns only a status and a JSON string; every response goes out as
        // application/json, even the empty one the fake Azure gives for a delete.
        var (status, json) = answer(request, body);
        return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }
}

public class AzureDnsProviderTests
{
    /// <summary>
    /// Zone list URL for subscription 'sub' and group 'rg', the values Azure() passes to the
    /// provider; a record set URL is this plus '/{zone}/TXT/{relative name}'.
    /// </summary>
    private const string Zones = "https://management.azure.com/subscriptions/sub/resourceGroups/rg/providers/Microsoft.Network/dnsZones";

    /// <summary>A fake Azure holding the zones and TXT record sets given.</summary>
    private static (AzureDnsProvider Provider, FakeApi Api, Dictionary<string, List<string>> Sets) Azure(string? zone, params string[] zones)
    {
        // Record sets keyed as 'zone/TXT/name', each holding its TXT values in the order the last
        // PUT listed them.
        var sets = new Dictionary<string, List<string>>();
        var api = new FakeApi((request, body) =>
        {
            // GetLeftPart(Path) drops the query string, such as api-version, so routes compare on
            // the path alone.
            var url = request.RequestUri!.GetLeftPart(UriPartial.Path);
            // Every sign-in gets the same token, valid for 3600 seconds; the first test asserts
            // only one sign-in request, so the provider must reuse it.
            if (url.StartsWith("https://login.microsoftonline.com/"))
                return (HttpStatusCode.OK, """{"access_token":"token-1","expires_in":3600}""");
            // The zone listing returns the names passed to Azure(), in the order given.
            if (url == Zones)
                return (HttpStatusCode.OK, new JsonObject { ["value"] = new JsonArray(zones.Select(z => (JsonNode)new JsonObject { ["name"] = z }).ToArray()) }.ToJsonString());
            // Any other path is a record set, keyed by the unescaped rest of the path:
            // '.../dnsZones/sub.example.com/TXT/_acme-challenge.a' gives
            // 'sub.example.com/TXT/_acme-challenge.a'.
            var set = Uri.UnescapeDataString(url[(Zones.Length + 1)..]);
            switch (request.Method.Method)
            {
                // A known set comes back with each value as a one-string value array under
                // properties.TXTRecords.
                case "GET" when sets.TryGetValue(set, out var values):
                    return (HttpStatusCode.OK, new JsonObject { ["properties"] = new JsonObject { ["TXTRecords"] = new JsonArray(values.Select(v => (JsonNode)new JsonObject { ["value"] = new JsonArray(v) }).ToArray()) } }.ToJsonString());
                case "GET":
                    // An unknown set answers 404 with an Azure-style error body; the first create
                    // in each test meets this and still has to succeed.
                    return (HttpStatusCode.NotFound, """{"error":{"code":"NotFound","message":"The resource record set was not found."}}""");
                case "PUT":
                    // A PUT replaces the whole set; the strings of each record's value array are
                    // concatenated, so a value split into chunks is stored as one string.
                    sets[set] = JsonNode.Parse(body)!["properties"]!["TXTRecords"]!.AsArray().Select(r => string.Concat(r!["value"]!.AsArray().Select(s => (string)s!))).ToList();
                    return (HttpStatusCode.OK, body);
                default:
                    // Any other method, in practice DELETE, removes the set entirely.
                    sets.Remove(set);
                    return (HttpStatusCode.OK, "");
            }
        });
        // The zone argument is passed through as the provider's zone; null makes it discover zones
        // from the listing.
        return (new AzureDnsProvider(new HttpClient(api), "tenant", "app", "secret", "sub", "rg", zone), api, sets);
    }

    [Fact]
    public async Task Records_go_into_the_longest_matching_zone_and_delete_removes_only_their_value()
    {
        // With both zones present, 'sub.example.com' is the longer suffix of the record name, so
        // it must win over 'example.com'.
        var (provider, api, sets) = Azure(null, "example.com", "sub.example.com");

        await provider.CreateTxtRecordAsync("_acme-challenge.a.sub.example.com", "one", default);
        await provider.CreateTxtRecordAsync("_acme-challenge.a.sub.example.com", "two", default);
        // Two creates on one name share one set: the second reads 'one' back and PUTs both values.
        Assert.Equal(["one", "two"], sets["sub.example.com/TXT/_acme-challenge.a"]);

        // Removing one of two values PUTs the remainder rather than deleting the set.
        await provider.DeleteTxtRecordAsync("_acme-challenge.a.sub.example.com", "one", default);
        Assert.Equal(["two"], sets["sub.example.com/TXT/_acme-challenge.a"]);
        await provider.DeleteTxtRecordAsync("_acme-challenge.a.sub.example.com", "two", default);
        // Removing the last value deletes the set, so the whole sequence produces exactly one
        // DELETE.
        Assert.Empty(sets);

        var token = Assert.Single(api.Requests, r => r.Contains("login.microsoftonline.com"));
        Assert.StartsWith("POST https://login.microsoftonline.com/tenant/oauth2/v2.0/token", token);
        // The token request is a client-credentials form post with the management scope
        // URL-encoded.
        Assert.Contains("grant_type=client_credentials&client_id=app&client_secret=secret&scope=https%3A%2F%2Fmanagement.azure.com%2F.default", token);
        // The first logged request is the sign-in; every later one must carry the cached bearer
        // token.
        Assert.All(api.Requests.Skip(1), r => Assert.Contains(" Bearer token-1", r));
        Assert.Equal(1, api.Requests.Count(r => r.StartsWith("DELETE ")));
        // The PUT URL uses the zone-relative name, and its body sets a TTL of 60 seconds.
        Assert.Contains(api.Requests, r => r.StartsWith($"PUT {Zones}/sub.example.com/TXT/_acme-challenge.a?api-version=") && r.Contains("\"TTL\":60"));
    }

    [Fact]
    public async Task A_named_zone_is_used_as_is_and_a_name_outside_it_fails()
    {
        // The zone is named and the fake lists none, so the create must not depend on the listing.
        var (provider, api, sets) = Azure("example.com");

        await provider.CreateTxtRecordAsync("_acme-challenge.example.com", "v", default);

        Assert.Equal(["v"], sets["example.com/TXT/_acme-challenge"]);
        // A GET on the zones URL with a query string would be the listing, so none may have been
        // sent.
        Assert.DoesNotContain(api.Requests, r => r.StartsWith($"GET {Zones}?"));
        // A name outside the named zone is rejected with an exception naming that zone.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.CreateTxtRecordAsync("_acme-challenge.example.org", "v", default));
        Assert.Contains("isn't in the zone example.com", error.Message);
    }

    [Theory]
    [InlineData(null, true, "Zones visible: example.com, example.org")]
    [InlineData("example.net", false, "The zone example.net isn't in the resource group 'rg'")]
    public async Task Test_says_which_zones_the_principal_sees(string? zone, bool success, string message)
    {
        // With no zone, the result lists the visible zones; a named zone missing from the listing
        // fails and names the resource group.
        var result = await Azure(zone, "example.com", "example.org").Provider.TestAsync(default);

        Assert.Equal(success, result.Success);
        Assert.StartsWith(message, result.Message);
    }

    [Fact]
    public async Task A_refused_sign_in_is_reported_by_test()
    {
        // Every request, the sign-in included, is refused with 401 and an AAD error description
        // that carries a trace line.
        var api = new FakeApi((_, _) => (HttpStatusCode.Unauthorized, """{"error":"invalid_client","error_description":"AADSTS7000215: Invalid client secret provided.\r\nTrace ID: 1"}"""));

        var result = await new AzureDnsProvider(new HttpClient(api), "t", "c", "s", "sub", "rg", null).TestAsync(default);

        // The message keeps the status and only the first line of error_description, without the
        // trace id.
        Assert.Equal((false, "Azure sign-in failed (401): AADSTS7000215: Invalid client secret provided."), (result.Success, result.Message));
    }
}

public class CloudflareDnsProviderTests
{
    [Fact]
    public async Task Records_are_created_in_the_zone_found_by_name_and_only_the_matching_value_is_deleted()
    {
        // Answers by path and query; every zone-name lookup except 'example.com' returns no zones,
        // so the lookup must reach example.com to get id z1.
        var api = new FakeApi((request, _) => request.RequestUri!.PathAndQuery switch
        {
            "/client/v4/zones?name=example.com" => (HttpStatusCode.OK, """{"success":true,"result":[{"id":"z1","name":"example.com"}]}"""),
            var p when p.StartsWith("/client/v4/zones?name=") => (HttpStatusCode.OK, """{"success":true,"result":[]}"""),
            var p when p.StartsWith("/client/v4/zones/z1/dns_records?type=TXT") =>
                (HttpStatusCode.OK, """{"success":true,"result":[{"id":"r1","content":"\"keep\""},{"id":"r2","content":"\"gone\""}]}"""),
            _ => (HttpStatusCode.OK, """{"success":true,"result":null}"""),
        });
        // No zone is given, so the provider looks the zone up by name.
        var provider = new CloudflareDnsProvider(new HttpClient(api), "cf-token", null);

        await provider.CreateTxtRecordAsync("_acme-challenge.www.example.com", "gone", default);
        await provider.DeleteTxtRecordAsync("_acme-challenge.www.example.com", "gone", default);

        // The create posts the full record name and the raw value, with a TTL of 60.
        Assert.Contains("POST https://api.cloudflare.com/client/v4/zones/z1/dns_records Bearer cf-token {\"type\":\"TXT\",\"name\":\"_acme-challenge.www.example.com\",\"content\":\"gone\",\"ttl\":60}", api.Requests);
        // The listing returns values wrapped in quotes, so delete has to match 'gone' against
        // "\"gone\"" and remove only r2, leaving r1.
        Assert.Equal(["DELETE https://api.cloudflare.com/client/v4/zones/z1/dns_records/r2 Bearer cf-token"], api.Requests.Where(r => r.StartsWith("DELETE")));
    }

    [Fact]
    public async Task Api_errors_fail_with_cloudflares_message()
    {
        // Every request fails with 403 and a Cloudflare error list.
        var api = new FakeApi((_, _) => (HttpStatusCode.Forbidden, """{"success":false,"errors":[{"code":10000,"message":"Authentication error"}]}"""));
        var provider = new CloudflareDnsProvider(new HttpClient(api), "bad", "zone");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.CreateTxtRecordAsync("_acme-challenge.example.com", "v", default));

        // The message is 'Cloudflare API error (status): code: message', built from the first
        // error.
        Assert.Equal("Cloudflare API error (403): 10000: Authentication error", error.Message);
        var result = await provider.TestAsync(default);
        // TestAsync reports the same message as a failed result instead of throwing.
        Assert.Equal((false, error.Message), (result.Success, result.Message));
    }
}
