namespace Elvofen.Core.Management;

// Wire DTOs for the management server's agent endpoints.

public sealed record AgentReportResponse(
    int             NextReportSeconds,
    string?         OrganizationName = null,
    string?         Plan             = null,
    int?            CertificateLimit = null);

/// <summary>
/// Snapshot of the management connection: enrollment state, last report
/// and licensing context.
/// </summary>
public sealed record ManagementStatus(
    bool             IsEnrolled,
    string?          ServerUrl,
    Guid?            AgentId,
    string?          OrganizationName,
    DateTimeOffset?  LastReportAt,
    string?          LastError,
    // Licensing context, with defaults for snapshots that don't
    // carry these fields.
    string           Plan             = "Free",
    int?             CertificateLimit = 25,
    int              CertificateCount = 0);

/// <summary>
/// Release entry with its list of change notes. Changes is read-only here, so callers cannot append
/// to a release they were handed.
/// </summary>
public sealed record AgentRelease(
    string                 Version,
    DateTimeOffset         PublishedAt,
    IReadOnlyList<string>  Changes);

/// <summary>
/// Describes the newest published build. Size is a long, so builds past 2 GB still fit, and Commit
/// plus DownloadUrl identify the exact artifact to fetch.
/// </summary>
public sealed record LatestAgentRelease(
    string          Version,
    DateTimeOffset  PublishedAt,
    long            Size,
    string          Commit,
    string          DownloadUrl,
    string          ChangesUrl);

/// <summary>
/// Body sent on enrollment; the token is the only field the request carries.
/// </summary>
public sealed record EnrollAgentRequest(string EnrollmentToken);
