namespace Elvofen.Core.Models;

// An IIS website reported by an agent, together with its bindings.
public sealed record IisSite(
    long Id,
    string Name,
    string State,
    string PhysicalPath,
    IReadOnlyList<IisBinding> Bindings)
{
    /// <summary>
    /// Only http and https bindings with a non-empty host count; names are lowercased before
    /// Distinct, so differently cased duplicates collapse to one.
    /// </summary>
    public IEnumerable<string> HostNames => Bindings
        .Where(b => b.Protocol is "http" or "https" && b.Host.Length > 0)
        .Select(b => b.Host.ToLowerInvariant())
        .Distinct();
}

public sealed record IisSitesResponse(
    bool IsAvailable,
    IReadOnlyList<IisSite> Sites);
