namespace Elvofen.Core.Models;

/// <summary>
/// An ACME certificate authority Elvofen knows how to order from.
/// </summary>
/// <remarks>
/// Nothing in the ACME protocol itself differs between these: it's the same
/// order/authorize/finalize exchange against a different directory. What differs
/// is operational - some want an External Account Binding before they'll
/// register a key, some rate-limit far more aggressively, and several have no
/// staging environment. Keep those differences as data here rather than as
/// per-CA code paths.
/// </remarks>
public sealed record CertificateAuthority
{
    /// <summary>
    /// Matched case-insensitively by Find, so ids differing only in case would shadow one another.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Used whenever staging is not requested, including for CAs that do have a staging directory.
    /// </summary>
    public required string ProductionDirectory { get; init; }

    /// <summary>Null where the CA has no staging environment.</summary>
    public string? StagingDirectory { get; init; }

    /// <summary>
    /// True if registering an account here requires External Account Binding
    /// credentials obtained out of band (a key id and HMAC key, issued by the
    /// CA's dashboard).
    /// </summary>
    public bool RequiresExternalAccountBinding { get; init; }

    /// <summary>Where to send someone to get EAB credentials, or to read the CA's rate limits.</summary>
    public string? Website { get; init; }

    /// <summary>
    /// Asking a CA without a staging directory for staging throws instead of silently falling back
    /// to production, where a staging account key would not work.
    /// </summary>
    public string GetDirectory(bool staging) =>
        staging ? StagingDirectory ?? throw new InvalidOperationException($"{Name} has no staging environment.") : ProductionDirectory;
}

/// <summary>
/// Ids here are persisted in AcmeAccount.CertificateAuthorityId, so changing one orphans existing
/// accounts.
/// </summary>
public static class KnownCertificateAuthorities
{
    public const string LetsEncrypt = "letsencrypt";
    public const string ZeroSsl = "zerossl";
    public const string GoogleTrustServices = "google";
    public const string SslCom = "sslcom";

    /// <summary>
    /// Order is the order Find searches and the order a listing shows; the first entry matches the
    /// AcmeAccount default.
    /// </summary>
    public static IReadOnlyList<CertificateAuthority> All { get; } =
    [
        new()
        {
            Id = LetsEncrypt,
            Name = "Let's Encrypt",
            ProductionDirectory = "https://acme-v02.api.letsencrypt.org/directory",
            StagingDirectory = "https://acme-staging-v02.api.letsencrypt.org/directory",
            Website = "https://letsencrypt.org",
        },
        new()
        {
            Id = ZeroSsl,
            Name = "ZeroSSL",
            ProductionDirectory = "https://acme.zerossl.com/v2/DV90",
            RequiresExternalAccountBinding = true,
            Website = "https://zerossl.com",
        },
        new()
        {
            Id = GoogleTrustServices,
            Name = "Google Trust Services",
            ProductionDirectory = "https://dv.acme-v02.api.pki.goog/directory",
            StagingDirectory = "https://dv.acme-v02.test-api.pki.goog/directory",
            RequiresExternalAccountBinding = true,
            Website = "https://pki.goog",
        },
        new()
        {
            Id = SslCom,
            Name = "SSL.com (RSA)",
            ProductionDirectory = "https://acme.ssl.com/sslcom-dv-rsa",
            RequiresExternalAccountBinding = true,
            Website = "https://www.ssl.com",
        },
    ];

    /// <summary>
    /// Returns null for an unknown id rather than throwing; callers decide how to present it.
    /// </summary>
    public static CertificateAuthority? Find(string id) =>
        All.FirstOrDefault(ca => string.Equals(ca.Id, id, StringComparison.OrdinalIgnoreCase));
}
