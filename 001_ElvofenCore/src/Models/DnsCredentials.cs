using System.Text.Json.Serialization;

namespace Elvofen.Core.Models;

/// <summary>
/// A saved set of credentials for one DNS provider. The values are DPAPI-protected at
/// rest and never sent to the SaaS.
/// </summary>
public sealed class DnsCredential
{
    /// <summary>
    /// A new id is generated on construction, so a deserialized record keeps its stored id only
    /// when one is present.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    /// <summary>Matches <see cref="DnsProviderDefinition.Id"/>.</summary>
    public string ProviderId { get; set; } = "";

    /// <summary>DPAPI-protected JSON of field name to value.</summary>
    [JsonIgnore]
    public string? ProtectedValues { get; set; }

    /// <summary>
    /// Set in UTC when the object is constructed.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// IsRequired defaults to true, so a field must be declared optional explicitly.
/// </summary>
public sealed record DnsProviderField(
    string Key,
    string Label,
    bool IsSecret = false,
    bool IsRequired = true,
    string? Help = null);

public sealed record DnsProviderDefinition(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<DnsProviderField> Fields);

public sealed record CreateDnsCredentialRequest(
    string Name,
    string ProviderId,
    Dictionary<string, string> Values);

/// <summary>
/// Success and Message together report the result of a check to the caller.
/// </summary>
public sealed record TestResult(bool Success, string Message);
