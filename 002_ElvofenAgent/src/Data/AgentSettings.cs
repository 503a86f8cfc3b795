namespace Elvofen.Agent.Data;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Agent-local key/value settings. The management (enrollment) keys live here too.
/// </summary>
public static class AgentSettingKeys
{
    /// <summary>
    /// These keys share the Management. prefix; renaming one makes previously stored values
    /// unreadable.
    /// </summary>
    public const string AgentId = "Management.AgentId";
    public const string ProtectedSecret = "Management.Secret";
    public const string OrganizationName = "Management.OrganizationName";
    public const string LastReportAt = "Management.LastReportAt";
    public const string LastError = "Management.LastError";

    /// <summary>
    /// The renewal-log id up to which this agent's reports have been confirmed by the
    /// management portal.
    /// </summary>
    public const string LastReportedLogId = "Management.LastReportedLogId";

    /// <summary>The org's plan as last reported by the portal; missing when never enrolled.</summary>
    public const string Plan = "Management.Plan";

    /// <summary>The org's max-certificates limit; missing when never enrolled.</summary>
    public const string CertificateLimit = "Management.CertificateLimit";
}

/// <summary>
/// Names of columns that earlier builds created and the current model no longer maps.
/// </summary>
internal static class LegacyColumns
{
    /// <summary>
    /// nameof keeps each value equal to its field name, so renaming a field changes the column name
    /// it refers to.
    /// </summary>
    public const string DeployToWindowsStore = nameof(DeployToWindowsStore);
    public const string WindowsStoreName = nameof(WindowsStoreName);
    public const string IisDeploymentMode = nameof(IisDeploymentMode);
    public const string HttpsPort = nameof(HttpsPort);
    public const string RemoveSupersededCertificate = nameof(RemoveSupersededCertificate);
    public const string PfxExportPath = nameof(PfxExportPath);
    public const string PemExportDirectory = nameof(PemExportDirectory);
}
