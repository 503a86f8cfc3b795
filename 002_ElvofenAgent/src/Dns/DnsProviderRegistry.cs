using Elvofen.Core.Models;

namespace Elvofen.Agent.Dns;

/// <summary>Holds the DNS provider types and creates providers by id from stored settings.</summary>
public sealed class DnsProviderRegistry
{
    /// <summary>
    /// Keys are provider ids compared case-insensitively, so "Script" and "script" find the same
    /// type.
    /// </summary>
    private readonly Dictionary<string, IDnsProviderType> _types;

    public DnsProviderRegistry(IEnumerable<IDnsProviderType> types)
    {
        // ToDictionary throws if two registered types share an id, differing only by case
        // included, so ids must be unique.
        _types = types.ToDictionary(t => t.Definition.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<DnsProviderDefinition> Definitions =>
        _types.Values.Select(t => t.Definition).OrderBy(d => d.Name).ToList();

    /// <summary>Creates the provider for a stored credential, with values from storage or config.</summary>
    public IDnsProvider Create(string providerId, IReadOnlyDictionary<string, string> values)
    {
        if (!_types.TryGetValue(providerId, out var type))
            throw new ArgumentException($"Unknown DNS provider '{providerId}'.");

        // Required fields must be present and non-blank here, which lets provider types read them
        // with Required without checking.
        foreach (var field in type.Definition.Fields.Where(f => f.IsRequired))
            if (!values.TryGetValue(field.Key, out var v) || string.IsNullOrWhiteSpace(v))
                throw new ArgumentException($"{type.Definition.Name}: '{field.Label}' is required.");

        return type.Create(values);
    }

    public DnsProviderDefinition? Find(string providerId) =>
        _types.TryGetValue(providerId, out var type) ? type.Definition : null;
}

internal static class DnsValues
{
    /// <summary>
    /// Throws KeyNotFoundException if the key is absent; call only for fields Create has already
    /// validated as required.
    /// </summary>
    public static string Required(this IReadOnlyDictionary<string, string> values, string key)
        => values[key].Trim();

    public static string? Optional(this IReadOnlyDictionary<string, string> values, string key)
        => values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>Candidate zones for an apex record name, longest first; for providers that need the zone.</summary>
    public static IEnumerable<string> CandidateZones(string recordName)
    {
        // Example: "_acme.a.example.com." yields "_acme.a.example.com", "a.example.com",
        // "example.com"; the last label alone is never offered as a zone.
        var labels = recordName.TrimEnd('.').Split('.');
        for (var i = 0; i < labels.Length - 1; i++)
            yield return string.Join('.', labels[i..]);
    }
}
