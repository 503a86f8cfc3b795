/*
 * Enums that describe certificate settings, deployment tasks, log levels and health. With the
 * client's string enum converter they travel as member names, so renaming a member breaks the JSON
 * contract.
 */
namespace Elvofen.Core.Models;

public enum RenewalMode { Ari, LifetimePercentage }

public enum HttpChallengeMode { BuiltInListener, Webroot }

public enum IisDeploymentMode { None, UpdateMatchingBindings, AddOrUpdateSiteBindings }

public enum DeploymentTaskKind
{
    CertificateStore, IisBindings, ExportPfx, ExportPem, PowerShell, RunProgram,
    RestartService, IisCentralStore, Exchange, SqlServer,
}

public enum DeploymentTaskOutcome { Succeeded, FailedIgnored, Failed, Skipped }

public enum LogLevelKind { Info, Warning, Error }

public enum CertificateHealth
{
    NotRequested,
    Ok,
    RenewalDue,
    Error,
    Expired
}
