using System.Text.Json.Serialization;

namespace Elvofen.Core.Models;

/// <summary>
/// A registered account with a certificate authority.
/// </summary>
/// <remarks>
/// Distinct from <see cref="CertificateAuthority"/>: one CA is many real endpoints
/// (production, staging, and one per external account binding), each of which
/// needs its own account and account key.
/// </remarks>
public sealed class AcmeAccount
{
    /// <summary>
    /// Assigned on construction; deserialization overwrites it with the stored id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Which CA to order from. One of the values on <see cref="KnownCertificateAuthorities"/>,
    /// but a plain string so a new CA doesn't require a schema change.
    /// </summary>
    public string CertificateAuthorityId { get; set; } = KnownCertificateAuthorities.LetsEncrypt;

    /// <summary>The directory URL used. For Let's Encrypt this also decides staging vs production.</summary>
    public string DirectoryUrl { get; set; } = "";

    /// <summary>
    /// Whether this account talks to a CA's staging environment. Let's Encrypt's is
    /// the one that matters: a key registered there is useless against production.
    /// </summary>
    public bool IsStaging { get; set; }

    /// <summary>The account URL the CA assigns on registration. Empty until then.</summary>
    public string AccountUri { get; set; } = "";

    /// <summary>
    /// Optional; an empty or whitespace address is left out of DisplayName.
    /// </summary>
    public string Email { get; set; } = "";

    /// <summary>
    /// PKCS#8 PEM of the account key, passed through <see cref="SecretProtector"/>.
    /// Loss of this key loses the account at the CA; there is no recovery.
    /// </summary>
    [JsonIgnore]
    public string ProtectedAccountKey { get; set; } = "";

    /// <summary>
    /// Stored as UTC from the moment the object is built, not when the CA registers it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public string DisplayName =>
        (KnownCertificateAuthorities.Find(CertificateAuthorityId)?.Name ?? DirectoryUrl)
        + (IsStaging ? " [staging]" : "")
        + (string.IsNullOrWhiteSpace(Email) ? "" : " - " + Email);
}
