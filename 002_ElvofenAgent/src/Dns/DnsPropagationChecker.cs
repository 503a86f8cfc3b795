using System.Net;
using DnsClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Elvofen.Acme;
using Elvofen.Core.Models;


namespace Elvofen.Agent.Dns;

/// <summary>
/// Waits until our TXT record has reached every authoritative name server of the zone.
/// <para>
/// Why not just ask DNS: `System.Net.Dns` and a normal resolver cache negatively. If the TXT record
/// didn't exist yet at the time of the query, that answer is cached for the zone's negative-TTL --
/// the exact window during which a premature CA check fails with
/// "DNS problem: NXDOMAIN looking up TXT". So we bypass every cache and ask authoritative servers
/// directly.
/// </para>
/// </summary>
public sealed class DnsPropagationChecker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    private readonly IOptions<AgentOptions> _options;
    private readonly ILogger<DnsPropagationChecker> _logger;
    private readonly LookupClient _recursive;

    public DnsPropagationChecker(IOptions<AgentOptions> options, ILogger<DnsPropagationChecker> logger)
    {
        _options = options;
        _logger = logger;
        _recursive = new LookupClient(new LookupClientOptions
        {
            UseCache = false,
            Timeout = TimeSpan.FromSeconds(5),
        });
    }

    /// <summary>
    /// Waits until every <paramref name="expected"/> record set is being served by the name servers of its
    /// zone. Keys are record owner names (<c>_acme-challenge.example.com</c>); values the TXT strings each of
    /// those names must carry.
    /// </summary>
    public async Task WaitAsync(
        IReadOnlyDictionary<string, HashSet<string>> expected, AcmeLog log, CancellationToken ct)
    {
        var timeout = _options.Value.DnsPropagationTimeout;
        // One deadline is shared by all record names, so time spent on earlier names shortens the
        // wait for later ones.
        var giveUpAt = DateTimeOffset.UtcNow + timeout;

        foreach (var (recordName, values) in expected)
        {
            var servers = await FindAuthoritativeServersAsync(recordName, ct);
            // Without name servers there is nothing to poll, so a fixed delay stands in for the
            // check.
            if (servers.Count == 0)
            {
                log(LogLevelKind.Warning,
                    $"{recordName}: couldn't find the zone's name servers. Waiting {_options.Value.DnsFallbackDelay.TotalSeconds:0}s instead.");
                await Task.Delay(_options.Value.DnsFallbackDelay, ct);
                continue;
            }

            log(LogLevelKind.Info, $"{recordName}: waiting for {servers.Count} authoritative name server(s) to serve the TXT record");

            // Recursion is off so each server answers from its own zone data rather than a cache.
            var options = new LookupClientOptions(servers.ToArray())
            {
                UseCache = false,
                Recursion = false,
                Timeout = TimeSpan.FromSeconds(5),
                Retries = 1,
            };
            var client = new LookupClient(options);

            while (true)
            {
                var missing = await CountServersMissingValuesAsync(client, servers, recordName, values, ct);
                if (missing == 0)
                {
                    log(LogLevelKind.Info, $"{recordName}: visible on all authoritative name servers");
                    break;
                }

                // The deadline is checked after a poll, so every name gets at least one check even
                // when the deadline has already passed.
                if (DateTimeOffset.UtcNow > giveUpAt)
                {
                    log(LogLevelKind.Warning,
                        $"{recordName}: still missing on {missing} name server(s) after {timeout.TotalSeconds:0}s. Continuing anyway.");
                    // A timeout only logs a warning; the CA check still goes ahead and may fail.
                    break;
                }

                await Task.Delay(PollInterval, ct);
            }
        }
    }

    private async Task<int> CountServersMissingValuesAsync(
        LookupClient client, List<IPAddress> servers, string recordName, HashSet<string> expected, CancellationToken ct)
    {
        var missing = 0;
        foreach (var server in servers)
        {
            try
            {
                // Each server is asked individually, because the client would otherwise fall back
                // to the next server and hide one that lags behind.
                var response = await client.QueryServerAsync([server], recordName, QueryType.TXT, QueryClass.IN, ct);
                // A TXT record may hold several strings; every string counts as its own value.
                var visible = response.Answers.TxtRecords()
                    .SelectMany(r => r.Text)
                    .ToHashSet(StringComparer.Ordinal);

                // Extra values at the server are fine; only missing expected values count.
                if (!expected.IsSubsetOf(visible))
                {
                    missing++;
                }
            }
            catch (DnsResponseException ex)
            {
                // SERVFAIL / REFUSED from this particular server -- treat as "not visible" and move on.
                _logger.LogDebug(ex, "TXT query for {Name} at {Server} failed", recordName, server);
                missing++;
            }
        }
        return missing;
    }

    /// <summary>
    /// The IPv4 addresses of the name servers of the closest enclosing zone that answers with NS records,
    /// or an empty list if none is found.
    /// </summary>
    private async Task<List<IPAddress>> FindAuthoritativeServersAsync(string recordName, CancellationToken ct)
    {
        foreach (var zone in DnsValues.CandidateZones(recordName))
        {
            IDnsQueryResponse response;
            try
            {
                // A failing candidate is skipped, so a parent zone may be chosen instead.
                response = await _recursive.QueryAsync(zone, QueryType.NS, QueryClass.IN, ct);
            }
            catch (DnsResponseException)
            {
                continue;
            }

            var nameServers = response.Answers.NsRecords()
                .Select(ns => ns.NSDName.Value.TrimEnd('.'))
                .ToList();
            if (nameServers.Count == 0)
            {
                continue;
            }

            var addresses = new List<IPAddress>();
            foreach (var nameServer in nameServers)
            {
                try
                {
                    // Only IPv4 addresses are kept; a name server reachable only over IPv6
                    // contributes no address.
                    addresses.AddRange((await System.Net.Dns.GetHostAddressesAsync(nameServer, ct))
                        .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "Couldn't resolve name server {Ns}", nameServer);
                }
            }
            // The first zone that has NS records wins, even when none of its name servers resolve;
            // the result is then empty rather than moving on to a parent zone.
            return addresses.Distinct().ToList();
        }

        return new List<IPAddress>();
    }
}
