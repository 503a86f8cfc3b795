namespace Elvofen.Agent.Dns;

using Elvofen.Core.Models;

/// <summary>
/// A DNS provider for dns-01 challenges, built from saved credential values.
/// </summary>
public interface IDnsProvider
{
    /// <summary>Creates a TXT record with this fully qualified name.</summary>
    Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct);

    /// <summary>
    /// Takes the value as well as the name so a record set holding several TXT values can drop just
    /// this one.
    /// </summary>
    Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct);

    /// <summary>Checks that these credentials can actually do the above.</summary>
    Task<TestResult> TestAsync(CancellationToken ct);
}

/// <summary>
/// One supported provider, pairing its catalog entry with how to talk to the provider's API.
/// </summary>
public interface IDnsProviderType
{
    /// <summary>
    /// The catalog entry listed by /api/dns/providers.
    /// </summary>
    DnsProviderDefinition Definition { get; }

    /// <summary>
    /// Builds a provider from saved credential values.
    /// </summary>
    IDnsProvider Create(IReadOnlyDictionary<string, string> values);
}
