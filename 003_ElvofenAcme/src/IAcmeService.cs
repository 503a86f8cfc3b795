using Elvofen.Core.Api;
using Elvofen.Core.Models;
using Elvofen.Core.Renewal;

namespace Elvofen.Acme;

/// <summary>Writes a message to the order log. The level controls how it is styled.</summary>
public delegate void AcmeLog(LogLevelKind level, string message);

/// <summary>Talks ACME with a certificate authority.</summary>
public interface IAcmeService
{
    /// <summary>Register an account with the directory, optionally proving an external binding.</summary>
    Task<AccountRegistration> RegisterAccountAsync(
        string directoryUrl,
        string email,
        bool agreeToTermsOfService,
        string? eabKeyId,
        string? eabHmacKey,
        CancellationToken ct = default);

    /// <summary>
    /// Run the ACME order: solve every authorization with the responder, then finalize the order and return the
    /// issued certificate. <paramref name="log"/> receives a line for every step.
    /// </summary>
    Task<IssuedCertificate> RequestCertificateAsync(
        CertificateOrderRequest request,
        IChallengeResponder responder,
        AcmeLog log,
        CancellationToken ct = default);

    /// <summary>Fetch directory metadata (terms of service, external account requirement, profiles).</summary>
    Task<CertificateAuthorityInfo> GetDirectoryInfoAsync(
        string directoryUrl,
        CancellationToken ct = default);

    /// <summary>Retrieve renewal guidance for a certificate, if the CA supports ARI.</summary>
    Task<RenewalWindow?> GetRenewalWindowAsync(
        string directoryUrl,
        string accountKeyPem,         // account key used to build the AcmeContext
        string ariCertificateId,      // RenewalInfoExtensions.GetRenewalInfoCertificateId()
        CancellationToken ct = default);
}

/// <summary>One challenge validation failed.</summary>
public sealed class AcmeValidationException(string domain, string detail)
    : Exception($"Validation failed for {domain}: {detail}")
{
    /// <summary>The domain whose authorization failed.</summary>
    public string Domain { get; } = domain;

    /// <summary>The CA's explanation of the failure.</summary>
    public string Detail { get; } = detail;
}
