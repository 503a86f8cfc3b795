/*
 * Wraps a ManagedCertificate as one list row and derives every shown value from the model on each
 * read. Health is worked out against the current UTC time, so Summary and the day count can change
 * between reads while the model stays the same. Matches filters rows by name or by any of the
 * domains.
 */
using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

/// <summary>One row in the certificate list.</summary>
public sealed class CertificateItemViewModel
{
    public CertificateItemViewModel(ManagedCertificate model)
    {
        Model = model;
    }

    public ManagedCertificate Model { get; }

    public Guid Id => Model.Id;

    public string Name => Model.Name;

    public string PrimaryDomain => Model.Domains.FirstOrDefault() ?? "(no domains)";

    public CertificateHealth Health => Model.GetHealth(DateTimeOffset.UtcNow);

    public string Summary => Health switch
    {
        CertificateHealth.NotRequested => "Not requested yet",
        CertificateHealth.Expired => $"Expired {Model.NotAfter?.ToLocalTime():yyyy-MM-dd}",
        CertificateHealth.Error => "Last renewal failed",
        CertificateHealth.RenewalDue => "Renewal due",
        _ => $"Expires {Model.NotAfter?.ToLocalTime():yyyy-MM-dd} ({DaysLeft} days)"
    };

    public bool Matches(string search) =>
        string.IsNullOrWhiteSpace(search)
        || Name.Contains(search, StringComparison.OrdinalIgnoreCase)
        || Model.Domains.Any(d => d.Contains(search, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rounds down, so 2.9 days left shows as 2. With no NotAfter the value is 0.
    /// </summary>
    private int DaysLeft => Model.NotAfter is { } na ? (int)Math.Floor((na - DateTimeOffset.UtcNow).TotalDays) : 0;
}
