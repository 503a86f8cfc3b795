/*
 * Declares immutable records that carry update-check results, ACME account requests, certificate
 * authority details and certificate renewal outcomes as plain data.
 */
using Elvofen.Core.Management;
using Elvofen.Core.Models;

namespace Elvofen.Core.Api;

/// <summary>
/// CheckedAt and Error default to null, so callers can omit them when building a result.
/// </summary>
public sealed record UpdateStatus(
    string CurrentVersion,
    string LatestVersion,
    bool IsUpdateAvailable,
    string? DownloadUrl,
    string? ChangesUrl,
    IReadOnlyList<AgentRelease> NewReleases,
    DateTimeOffset? CheckedAt = null,
    string? Error = null
);

public sealed record CreateAcmeAccountRequest(
    string CertificateAuthorityId,
    bool IsStaging,
    string Email,
    bool AgreeToTermsOfService,
    string? CustomDirectoryUrl = null,
    string? EabKeyId = null,
    string? EabHmacKey = null
);

public sealed record CertificateAuthorityInfo(
    string DirectoryUrl,
    string? TermsOfServiceUrl,
    bool ExternalAccountRequired,
    IReadOnlyList<string> Profiles
);

/// <summary>
/// Nothing in the record ties Success to whether Error or Certificate is null; each caller sets
/// them together.
/// </summary>
public sealed record RenewalResult(
    bool Success,
    string? Error,
    ManagedCertificate? Certificate
);
