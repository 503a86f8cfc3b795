using Elvofen.Core.Models;
using System;
using System.Collections.Generic;

namespace Elvofen.Acme
{
    /// <summary>
    /// Information needed to register (or reuse) an ACME account.
    /// </summary>
    /// <param name="AccountUri">
    /// Account URI returned by the ACME server on registration, or previously
    /// persisted for a reused account.
    /// </param>
    /// <param name="AccountKeyPem">Account key as PEM text.</param>
    public sealed record AccountRegistration(string AccountUri, string AccountKeyPem);

    /// <summary>
    /// Information needed to order, answer and finalize a certificate for one or more
    /// domains.
    /// </summary>
    public sealed record CertificateOrderRequest
    {
        /// <summary>
        /// ACME directory URL, e.g.
        /// <c>https://acme-staging-v02.api.letsencrypt.org/directory</c>.
        /// </summary>
        public required string DirectoryUrl { get; init; }

        /// <summary>
        /// Account key as PEM text (<see cref="AccountRegistration.AccountKeyPem"/>) to
        /// sign every protocol message with.
        /// </summary>
        public required string AccountKeyPem { get; init; }

        /// <summary>
        /// Subject common name first, followed by any additional SubjectAlternativeName
        /// entries.
        /// </summary>
        public required IReadOnlyList<string> Domains { get; init; }

        /// <summary>
        /// Key type for the new certificate.
        /// </summary>
        public CertificateKeyType KeyType { get; init; }

        /// <summary>
        /// Certificate profile name; <see langword="null"/> when no profile is requested.
        /// </summary>
        public string? Profile { get; init; }

        /// <summary>
        /// Preferred alternate certificate chain issuer common name;
        /// <see langword="null"/> when no specific issuer is preferred.
        /// </summary>
        public string? PreferredChain { get; init; }

        /// <summary>
        /// ARI certificate ID of a certificate being replaced;
        /// <see langword="null"/> when not replacing anything.
        /// </summary>
        public string? ReplacesCertificateId { get; init; }
    }

    /// <summary>
    /// Certificate material returned once the CA has validated the order.
    /// </summary>
    public sealed record IssuedCertificate
    {
        /// <summary>
        /// PKCS#12 (.pfx) bundle containing the certificate and its private key.
        /// </summary>
        public required byte[] Pfx { get; init; }

        /// <summary>
        /// Issued leaf certificate, PEM encoded.
        /// </summary>
        public required string CertificatePem { get; init; }

        /// <summary>
        /// Intermediate / chain certificates, PEM encoded and concatenated.
        /// </summary>
        public required string ChainPem { get; init; }

        /// <summary>
        /// Certificate private key, PEM encoded.
        /// </summary>
        public required string PrivateKeyPem { get; init; }

        /// <summary>
        /// Thumbprint of the leaf certificate.
        /// </summary>
        public required string Thumbprint { get; init; }

        /// <summary>NotBefore taken from the CA-issued certificate.</summary>
        public required DateTimeOffset NotBefore { get; init; }

        /// <summary>NotAfter taken from the CA-issued certificate.</summary>
        public required DateTimeOffset NotAfter { get; init; }

        /// <summary>
        /// ACME Renewal Information (ARI) certificate ID of the issued leaf;
        /// <see langword="null"/> when not available.
        /// </summary>
        public string? AriCertificateId { get; init; }
    }
}
