/*
 * Keeps one certificate's request settings, its issued state and its renewal bookkeeping in a
 * single mutable object. GetHealth turns that state into a status for a given moment. It reads
 * only NotAfter, LastRenewalSucceeded and NextRenewalDue, so those must stay current for the
 * status to be right.
 */
namespace Elvofen.Core.Models;

public sealed class ManagedCertificate
{
    /// <summary>
    /// Each new instance gets a fresh random Id, which the setter can replace.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public List<string> Domains { get; set; } = [];
    public Guid? AcmeAccountId { get; set; }

    // ACME certificate profile (e.g. "tlsserver").
    public string? Profile { get; set; }

    // Preferred issuer chain (e.g. "ISRG Root X2").
    public string? PreferredChain { get; set; }
    public CertificateKeyType KeyType { get; set; }
    public ChallengeType ChallengeType { get; set; }
    public HttpChallengeMode HttpChallengeMode { get; set; }
    public string? WebrootPath { get; set; }
    public Guid? DnsCredentialId { get; set; }
    public long? IisSiteId { get; set; }
    public bool AutoRenew { get; set; } = true;

    // Renew once only this percentage of the certificate's total validity
    // lifetime remains.
    public int RenewWhenRemainingLifetimePercent { get; set; } = 33;

    // How the scheduled pass decides when to renew.
    public RenewalMode RenewalMode { get; set; }

    public string? Thumbprint { get; set; }
    public string? PreviousThumbprint { get; set; }
    public DateTimeOffset? NotBefore { get; set; }
    public DateTimeOffset? NotAfter { get; set; }
    public string? AriCertificateId { get; set; }

    public DateTimeOffset? NextRenewalDue { get; set; }

    public DateTimeOffset? LastRenewalAttempt { get; set; }
    public DateTimeOffset? LastAriCheck { get; set; }
    public bool? LastRenewalSucceeded { get; set; }
    public string? LastError { get; set; }
    public bool? LastDeploymentSucceeded { get; set; }
    public int ConsecutiveFailures { get; set; }
    public List<DeploymentTask> DeploymentTasks { get; set; } = [];

    public CertificateHealth GetHealth(DateTimeOffset now)
    {
        // Without NotAfter the other dates are ignored, and only an explicit false in
        // LastRenewalSucceeded gives Error instead of NotRequested.
        if (NotAfter is null)
            return LastRenewalSucceeded == false
                ? CertificateHealth.Error
                : CertificateHealth.NotRequested;

        // Expiry is checked before failure, so an expired certificate whose last renewal failed
        // reports Expired. A NotAfter equal to now already counts as expired.
        if (NotAfter <= now)
            return CertificateHealth.Expired;

        if (LastRenewalSucceeded == false)
            return CertificateHealth.Error;

        // This is reached only when the last renewal did not fail, and null counts as not failed.
        // A null due date never gives RenewalDue.
        if (NextRenewalDue is not null && NextRenewalDue <= now)
            return CertificateHealth.RenewalDue;

        return CertificateHealth.Ok;
    }
}
