/*
 * Snapshot of an agent's machine, versions and certificates at GeneratedAt; Log defaults to null
 * when omitted.
 */
namespace Elvofen.Core.Management;

public sealed record AgentReport(
    string MachineName,
    string AgentVersion,
    string OsVersion,
    System.DateTimeOffset GeneratedAt,
    System.Collections.Generic.IReadOnlyList<AgentCertificateReport> Certificates,
    System.Collections.Generic.IReadOnlyList<AgentLogEntryReport>? Log = null);
