using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

/// <summary>
/// A library item (credential, storage account or hook) with the certificates that use it.
/// </summary>
public sealed record UsageRow<T>(T Item, IReadOnlyList<string> UsedBy)
{
    /// <summary>True if at least one certificate uses the item.</summary>
    public bool IsUsed => UsedBy.Count > 0;

    /// <summary>
    /// Names keep the order of UsedBy, which Names sorts case-insensitively in the current culture.
    /// </summary>
    public string UsedByText => IsUsed ? string.Join(", ", UsedBy) : "Not used";

    /// <summary>Certificate names, for matching certificates to library items.</summary>
    public static IReadOnlyList<string> Names(IEnumerable<ManagedCertificate> certificates) =>
        certificates
            .Select(c => !string.IsNullOrWhiteSpace(c.Name)
                ? c.Name
                : c.Domains.FirstOrDefault() ?? c.Id.ToString())
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// The message shown when an item that certificates still use is about to be removed.
    /// </summary>
    public string InUseMessage(string what, string itemName, string field)
    {
        // Wording switches between singular and plural on the count; for example, 3 users give
        // "these 3 certificates" and "each certificate".
        var message = $"'{itemName}' is used by " + (UsedBy.Count == 1 ? "this certificate" : $"these {UsedBy.Count} certificates") + ":\n\n"
            + string.Join("\n", UsedBy.Select(n => "  • " + n))
            + $"\n\nChoose another {field} on the General tab of " + (UsedBy.Count == 1 ? "the certificate" : "each certificate")
            + $" and save it, then remove this {what}.";
        return message;
    }
}
