using System.Text.Json.Serialization;

namespace Elvofen.Core.Models;

/// <summary>
/// One action to run when a certificate is created or renewed. Which settings apply depends on
/// <see cref="Kind"/>; the rest are preserved so switching type doesn't lose the
/// operator's choices.
/// </summary>
public sealed class DeploymentTask
{
    /// <summary>Unique id of this task.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Selects which of the grouped settings below are used; settings for other kinds are kept but
    /// ignored.
    /// </summary>
    public DeploymentTaskKind Kind { get; set; }

    /// <summary>Whether this task runs. Default true.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Optional display name. Defaults to a sensible label for the task <see cref="Kind"/>.</summary>
    public string? Name { get; set; }

    /// <summary><see cref="Name"/> if set, otherwise a name derived from <see cref="Kind"/>.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? DisplayNameOf(Kind) : Name.Trim();

    /// <summary>What to do when this task fails: stop the run, or log it and carry on.</summary>
    public bool ContinueOnError { get; set; }

    /// <summary>The accounts given read access to the new private key.</summary>
    public string? PrivateKeyAccounts { get; set; }

    // --- CertificateStore ---------------------------------------------
    public string StoreName { get; set; } = "My";
    /// <summary>
    /// Applies only to CertificateStore tasks; defaults to true.
    /// </summary>
    public bool RemoveSuperseded { get; set; } = true;

    // --- IisBindings ---------------------------------------------------
    public IisDeploymentMode IisMode { get; set; } = IisDeploymentMode.AddOrUpdateSiteBindings;
    /// <summary>
    /// Null leaves the target site unset; only the IisBindings kind reads this.
    /// </summary>
    public long? IisSiteId { get; set; }
    /// <summary>
    /// Port used for HTTPS bindings this task creates or updates; 443 by default.
    /// </summary>
    public int HttpsPort { get; set; } = 443;
    /// <summary>
    /// Defaults to true, so every matching site is updated unless the operator turns it off.
    /// </summary>
    public bool UpdateAllMatchingSites { get; set; } = true;

    // --- ExportPfx / ExportPem ------------------------------------------
    public string? Path { get; set; }
    /// <summary>
    /// DPAPI-protected PFX password; not serialized.
    /// <see langword="null"/> = no password.
    /// </summary>
    [JsonIgnore] public string? ProtectedPfxPassword { get; set; }
    /// <summary>
    /// Unlike ProtectedPfxPassword, this property has no JsonIgnore and is serialized as written.
    /// </summary>
    public string? PfxPassword { get; set; }
    /// <summary>
    /// Kept separately from the password value itself.
    /// </summary>
    public bool HasPfxPassword { get; set; }

    // --- RunProgram / PowerShell ---------------------------------------
    public string? Arguments { get; set; }
    /// <summary>
    /// Default is 300 seconds, that is 5 minutes, per script or program run.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 300;

    // --- RestartService -------------------------------------------------
    public string? ServiceName { get; set; }

    // --- Exchange -------------------------------------------------------
    public string ExchangeServices { get; set; } = "IIS,SMTP";

    // --- SqlServer ------------------------------------------------------
    public string? SqlInstance { get; set; }
    /// <summary>
    /// Defaults to true for SqlServer tasks.
    /// </summary>
    public bool RestartSqlServer { get; set; } = true;

    // --- History (filled in after each run) ------------------------------
    public DateTimeOffset? LastRunAt { get; set; }
    /// <summary>
    /// Null until the task has run at least once; LastMessage is paired with it.
    /// </summary>
    public DeploymentTaskOutcome? LastOutcome { get; set; }
    public string? LastMessage { get; set; }

    /// <summary>
    /// Kinds not listed fall back to the enum member name, so a new kind still gets a label.
    /// </summary>
    public static string DisplayNameOf(DeploymentTaskKind kind) => kind switch
    {
        DeploymentTaskKind.CertificateStore => "Windows certificate store",
        DeploymentTaskKind.IisBindings => "IIS bindings",
        DeploymentTaskKind.ExportPfx => "Export PFX",
        DeploymentTaskKind.ExportPem => "Export PEM files",
        DeploymentTaskKind.PowerShell => "PowerShell script",
        DeploymentTaskKind.RunProgram => "Run program",
        DeploymentTaskKind.RestartService => "Restart service",
        DeploymentTaskKind.IisCentralStore => "IIS Central Certificate Store",
        DeploymentTaskKind.Exchange => "Exchange Server",
        DeploymentTaskKind.SqlServer => "SQL Server",
        _ => kind.ToString()
    };

    /// <summary>
    /// A new target starts with two tasks, store install then IIS bindings, in that order.
    /// </summary>
    public static List<DeploymentTask> Defaults() =>
    [
        new() { Kind = DeploymentTaskKind.CertificateStore },
        new() { Kind = DeploymentTaskKind.IisBindings }
    ];
}
