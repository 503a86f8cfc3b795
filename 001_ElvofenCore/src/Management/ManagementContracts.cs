/*
 * Constants shared by agent management: the free plan's limits (25 certificates on one server, 3
 * members, 30 days of logs) and the portal routes the agent calls to enroll, report and unenroll,
 * plus download links, the authentication scheme name and the cap of 500 log entries per report.
 */
namespace Elvofen.Core.Management;

/// <summary>What a free, self-hosted agent is allowed to do.</summary>
public static class FreePlan
{
    public const int CertificatesPerServer = 25;
    public const int Servers = 1;
    public const int Members = 3;
    public const int LogDays = 30;
}

public static class ManagementRoutes
{
    public const string PortalUrl = "https://agent-portal.example/";
    public const string Enroll = "api/agent/v1/enroll";
    public const string Report = "api/agent/v1/report";
    public const string Unenroll = "api/agent/v1/unenroll";

    public const string Download = "download/agent";
    public const string LatestRelease = "download/agent/latest";
    public const string Releases = "download/agent/releases";
    public const string WhatsNew = "whats-new";

    public const int MaxLogEntriesPerReport = 500;
    public const string AuthScheme = "ElvofenAgent";
}
