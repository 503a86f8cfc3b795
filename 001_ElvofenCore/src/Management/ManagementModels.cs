using Elvofen.Core.Models;

namespace Elvofen.Core.Management;

/// <summary>
/// One log line about a single certificate, tied to it by CertificateId. Id is a long rather than a
/// Guid, so entries can be ordered by it; Level uses the agent's own LogLevelKind rather than a
/// logging library's level type.
/// </summary>
public sealed record AgentLogEntryReport(
    long Id,
    Guid CertificateId,
    DateTimeOffset Timestamp,
    LogLevelKind Level,
    string Message);

/// <summary>
/// One row of the deployment-task table on a certificate. Kind tells the viewer which
/// kind of task it is; the last run time, outcome and message are carried with the row.
/// </summary>
public sealed record DeploymentTaskReport(
    Guid Id,
    DeploymentTaskKind Kind,
    string Name,
    bool Enabled,
    bool ContinueOnError,
    DateTimeOffset? LastRunAt,
    DeploymentTaskOutcome? LastOutcome,
    string? LastMessage);

/// <summary>
/// A flattened view of a managed certificate with its current certificate's validity
/// fields pre-extracted, so readers never need to load PEM bytes or parse x509.
/// </summary>
public sealed record AgentCertificateReport(
    Guid Id,
    string Name,
    IReadOnlyList<string> Domains,
    CertificateHealth Health,
    string? CertificateAuthority,
    string? Thumbprint,
    DateTimeOffset? NotBefore,
    DateTimeOffset? NotAfter,
    DateTimeOffset? NextRenewalDue,
    DateTimeOffset? LastRenewalAttempt,
    bool? LastRenewalSucceeded,
    string? LastError,
    bool AutoRenew,
    bool? LastDeploymentSucceeded = null,
    IReadOnlyList<DeploymentTaskReport>? DeploymentTasks = null);
