/*
 * The request holds a token, machine details and an optional previous agent id and secret; the
 * response holds an id, secret and organization name.
 */
namespace Elvofen.Core.Management;

public sealed record EnrollRequest(
    string EnrollmentToken,
    string MachineName,
    string AgentVersion,
    string OsVersion,
    System.Guid? PreviousAgentId = null,
    string? PreviousAgentSecret = null);

public sealed record EnrollResponse(
    System.Guid AgentId,
    string AgentSecret,
    string OrganizationName);
