namespace Elvofen.Core.Models;

/// <summary>
/// One certificate binding on an IIS site. <see cref="CertificateThumbprint"/> is what's in
/// use right now; <see cref="Host"/> is empty for IP-only bindings.
/// </summary>
public sealed record IisBinding(
    string Protocol,
    string BindingInformation,
    string Host,
    int Port,
    string IpAddress,
    string? CertificateThumbprint,
    bool Sni)
{
    /// <summary>
    /// Compared case-insensitively, so "HTTPS" counts as HTTPS.
    /// </summary>
    public bool IsHttps => string.Equals(Protocol, "https", StringComparison.OrdinalIgnoreCase);
}
