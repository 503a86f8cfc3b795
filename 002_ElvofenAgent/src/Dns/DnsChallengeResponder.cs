using Elvofen.Acme;
using Elvofen.Core.Models;


namespace Elvofen.Agent.Dns;

/// <summary>
/// Responds to a DNS-01 challenge: put the TXT record, wait for it to be visible everywhere,
/// let the CA check, then clean up. A certificate typically covers several names that each need
/// a TXT record, so all records are prepared before waiting.
/// </summary>
public sealed class DnsChallengeResponder : IChallengeResponder
{
    private readonly IDnsProvider _provider;
    private readonly DnsPropagationChecker _propagation;

    public DnsChallengeResponder(IDnsProvider provider, DnsPropagationChecker propagation)
    {
        _provider = provider;
        _propagation = propagation;
    }

    public ChallengeType Type => ChallengeType.Dns01;

    /// <summary>
    /// Names are not lowercased here; WaitUntilReadyAsync compares them case-insensitively instead.
    /// </summary>
    public static string RecordName(PendingChallenge challenge) => "_acme-challenge." + challenge.Domain;

    public Task PrepareAsync(PendingChallenge challenge, CancellationToken ct) =>
        _provider.CreateTxtRecordAsync(RecordName(challenge), challenge.DnsTxtValue, ct);

    public Task CleanupAsync(PendingChallenge challenge, CancellationToken ct) =>
        _provider.DeleteTxtRecordAsync(RecordName(challenge), challenge.DnsTxtValue, ct);

    public Task WaitUntilReadyAsync(
        IReadOnlyList<PendingChallenge> challenges, AcmeLog log, CancellationToken ct)
    {
        // A wildcard and its base name yield the same record name with two different values, so
        // challenges are grouped by name and each name must carry all of its values before it
        // counts as ready.
        var expected = challenges
            .GroupBy(RecordName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.Select(c => c.DnsTxtValue).ToHashSet(StringComparer.Ordinal),
                StringComparer.OrdinalIgnoreCase);

        return _propagation.WaitAsync(expected, log, ct);
    }
}
