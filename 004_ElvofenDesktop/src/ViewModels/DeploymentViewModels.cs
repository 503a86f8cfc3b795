/*
 * Copies a DeploymentTask's fields into observable properties when constructed, filling in
 * defaults on the way: a blank store becomes "My", IIS mode None becomes add-or-update, null text
 * becomes empty, and the comma-separated Exchange services become four check boxes. The editor
 * binds to these properties, and the Is/Uses flags derived from Kind decide which fields apply.
 * DisplayName, Summary, StoreHint and PasswordHint are computed, and they refresh through change
 * notifications. ToModel builds a new DeploymentTask from the current values, keeping the loaded
 * task's Id. The last-run details are read straight from the loaded task.
 */
using Elvofen.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvofen.Desktop.ViewModels;

/// <summary>
/// Edits one entry of a certificate's deployment profile. Works on a copy of the model, so
/// cancelling the editor changes nothing, and returns a new <see cref="DeploymentTask"/> when asked.
/// </summary>
public sealed partial class DeploymentTaskViewModel : ObservableObject
{
    /// <summary>The kinds of task that can be added, in the order they are offered.</summary>
    public static IReadOnlyList<DeploymentTaskKindOption> Kinds { get; } =
    [
        new(DeploymentTaskKind.CertificateStore, "Windows certificate store", "Import into the Local Machine store, for IIS and other Windows services.", "\uE72E"),
        new(DeploymentTaskKind.IisBindings, "IIS bindings", "Point https bindings at the new certificate. Needs a certificate store task first.", "\uE774"),
        new(DeploymentTaskKind.ExportPfx, "Export PFX", "Write a .pfx file, optionally with a password. Paths can be network shares.", "\uE7B8"),
        new(DeploymentTaskKind.ExportPem, "Export PEM files", "Write cert, chain, fullchain and key PEM files, for software outside the Windows store.", "\uE8A5"),
        new(DeploymentTaskKind.PowerShell, "PowerShell script", "Run a .ps1 script. Certificate details are in ELVOFEN_* environment variables.", "\uE756"),
        new(DeploymentTaskKind.RunProgram, "Run program", "Run an executable or batch file with arguments and ELVOFEN_* environment variables.", "\uE768"),
        new(DeploymentTaskKind.RestartService, "Restart service", "Restart a Windows service so it loads the new certificate.", "\uE72C"),
        new(DeploymentTaskKind.IisCentralStore, "IIS Central Certificate Store", "Write a .pfx for each domain into the shared folder IIS web farms load certificates from.", "\uE8B7"),
        new(DeploymentTaskKind.Exchange, "Exchange Server", "Enable the certificate for Exchange's IIS, SMTP, IMAP and POP services. Needs an RSA key.", "\uE715"),
        new(DeploymentTaskKind.SqlServer, "SQL Server", "Use the certificate for encrypted connections to a SQL Server instance. Needs an RSA key.", "\uE81E"),
    ];

    /// <summary>The stores offered as choices; the last entry lets any other store be typed in.</summary>
    public static IReadOnlyList<StoreOption> Stores { get; } =
    [
        new(Name: "My", Display: "Personal (My)", Hint: "The usual choice. IIS and most Windows services find certificates here."),
        new(Name: "WebHosting", Display: "Web Hosting", Hint: "For IIS servers with many certificates: IIS loads them only when they're needed. Only IIS uses this store."),
        new(Name: "", Display: "Another store…", Hint: "Type the store's name as Windows knows it, for example Remote Desktop."),
    ];

    /// <summary>The ways a task can apply to site bindings.</summary>
    public static IReadOnlyList<IisModeOption> IisModes { get; } =
    [
        new(IisDeploymentMode.AddOrUpdateSiteBindings, "Add and update bindings on a site"),
        new(IisDeploymentMode.UpdateMatchingBindings, "Only update existing bindings"),
    ];

    /// <summary>
    /// The combo box value of the last store entry; any store that is not offered as its own
    /// choice is reached through it.
    /// </summary>
    private const string OtherStore = "";

    /// <summary>
    /// Kept for the Id and the last-run details, which this editor never changes.
    /// </summary>
    private readonly DeploymentTask _original;
    /// <summary>
    /// True when "Another store…" is picked, or when the loaded store is not one of the offered
    /// choices. It keeps the free-text box chosen even if the typed name becomes empty or matches a
    /// known store.
    /// </summary>
    private bool _otherStore;

    public DeploymentTaskViewModel(DeploymentTask task)
    {
        _original = task;
        Kind = task.Kind;
        Name = task.Name ?? "";
        Enabled = task.Enabled;
        ContinueOnError = task.ContinueOnError;

        // Blank becomes "My". The text is trimmed, but its case is kept: " webhosting " is stored
        // as "webhosting", which KnownStore still matches to "WebHosting".
        StoreName = string.IsNullOrWhiteSpace(task.StoreName) ? "My" : task.StoreName.Trim();
        _otherStore = KnownStore(StoreName) is null;
        RemoveSuperseded = task.RemoveSuperseded;

        // None is not one of the IisModes choices, so it is shown as add-or-update. ToModel then
        // writes that mode back.
        IisMode = task.IisMode == IisDeploymentMode.None ? IisDeploymentMode.AddOrUpdateSiteBindings : task.IisMode;
        IisSiteId = task.IisSiteId;
        HttpsPort = task.HttpsPort;
        UpdateAllMatchingSites = task.UpdateAllMatchingSites;

        Path = task.Path ?? "";
        Arguments = task.Arguments ?? "";
        TimeoutSeconds = task.TimeoutSeconds;
        ServiceName = task.ServiceName ?? "";
        // Only whether a password exists is loaded. NewPfxPassword starts unset, which ToModel
        // reads as keeping the stored password.
        HasPfxPassword = task.HasPfxPassword;
        PrivateKeyAccounts = task.PrivateKeyAccounts ?? "";
        // TrimEntries makes "iis, Smtp" give "iis" and "Smtp", and the checks below ignore case,
        // so IIS and SMTP get ticked. An empty or null value gives a single empty entry, which
        // ticks nothing. Names other than the four are dropped, because saving rebuilds the list
        // from the flags.
        var services = (task.ExchangeServices ?? "").Split(',', StringSplitOptions.TrimEntries);
        ExchangeIis = services.Contains("IIS", StringComparer.OrdinalIgnoreCase);
        ExchangeSmtp = services.Contains("SMTP", StringComparer.OrdinalIgnoreCase);
        ExchangeImap = services.Contains("IMAP", StringComparer.OrdinalIgnoreCase);
        ExchangePop = services.Contains("POP", StringComparer.OrdinalIgnoreCase);
        SqlInstance = task.SqlInstance ?? "";
        RestartSqlServer = task.RestartSqlServer;
    }

    /// <summary>
    /// Comes from the loaded task, so ToModel's result replaces the same entry.
    /// </summary>
    public Guid Id => _original.Id;

    /// <summary>
    /// Set only in the constructor. The kind-dependent flags and labels never change for the life
    /// of the editor, so none of them raise notifications.
    /// </summary>
    public DeploymentTaskKind Kind { get; }

    /// <summary>The offered kind that matches this task.</summary>
    public DeploymentTaskKindOption KindOption => Kinds.First(k => k.Kind == Kind);

    /// <summary>The glyph for this kind, shown in the list.</summary>
    public string Icon => KindOption.Icon;

    /// <summary>The kind's own name, used when the task has none.</summary>
    public string KindName => KindOption.Name;

    /// <summary>A short description of the kind, shown under its name.</summary>
    public string KindDescription => KindOption.Description;

    /// <summary>
    /// Not loaded from the model and not written by ToModel. Its value is assigned from outside
    /// this class.
    /// </summary>
    [ObservableProperty]
    public partial int Number { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DisplayName))]
    public partial string Name { get; set; }

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    [ObservableProperty]
    public partial bool ContinueOnError { get; set; }

    /// <summary>
    /// Only Summary is raised here. StoreChoice, IsOtherStore and StoreHint are raised by the
    /// StoreChoice setter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string StoreName { get; set; }

    /// <summary>What the store combo box holds: a known store, or an empty string for another one.</summary>
    public string StoreChoice
    {
        // The flag wins first. Otherwise the known spelling of StoreName is used, or the
        // other-store entry for any unknown name; for example "Remote Desktop" maps to "".
        get => _otherStore
            ? OtherStore
            : KnownStore(StoreName) ?? OtherStore;
        set
        {
            // The flag must be set before StoreName changes, so the getter reads the new choice
            // when the notifications below fire.
            _otherStore = value == OtherStore;
            // Picking a known store copies its name. Picking "Another store…" clears the name only
            // if it was a known store; a custom name typed earlier is kept.
            if (!_otherStore)
            {
                StoreName = value;
            }
            else if (KnownStore(StoreName) is not null)
            {
                StoreName = ""; // lets the store name box take the lead instead
            }

            // StoreChoice is a hand-written property, so it and the two properties read from it
            // are raised here.
            OnPropertyChanged(nameof(StoreChoice));
            OnPropertyChanged(nameof(IsOtherStore));
            OnPropertyChanged(nameof(StoreHint));
        }
    }

    /// <summary>
    /// True for any store not offered as its own choice, including a custom name the user has
    /// typed.
    /// </summary>
    public bool IsOtherStore => StoreChoice == OtherStore;

    /// <summary>
    /// StoreChoice always returns a Name from Stores, either a known store or "", so First always
    /// finds a match.
    /// </summary>
    public string StoreHint => Stores.First(s => s.Name == StoreChoice).Hint;

    /// <summary>
    /// Returns the spelling used in Stores, matched case-insensitively after trimming. The "" entry
    /// is skipped, so a blank or null name is never treated as known.
    /// </summary>
    private static string? KnownStore(string? name) =>
        Stores.FirstOrDefault(s => s.Name != OtherStore && string.Equals(s.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))?.Name;

    [ObservableProperty]
    public partial bool RemoveSuperseded { get; set; }

    /// <summary>
    /// NeedsSite also depends on the mode, so the site picker shows or hides when the mode changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary)), NotifyPropertyChangedFor(nameof(NeedsSite))]
    public partial IisDeploymentMode IisMode { get; set; }

    /// <summary>
    /// Raises IisSiteChoice, the -1-based value the site combo box binds to.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IisSiteChoice))]
    public partial long? IisSiteId { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial int HttpsPort { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial bool UpdateAllMatchingSites { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string Path { get; set; }

    [ObservableProperty]
    public partial string Arguments { get; set; }

    [ObservableProperty]
    public partial int TimeoutSeconds { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string ServiceName { get; set; }

    /// <summary>
    /// Saved trimmed, or as null when blank.
    /// </summary>
    [ObservableProperty]
    public partial string? PrivateKeyAccounts { get; set; }

    // One box per Exchange service; the computed property below joins the checked ones in a
    // fixed order.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial bool ExchangeIis { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial bool ExchangeSmtp { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial bool ExchangeImap { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial bool ExchangePop { get; set; }

    /// <summary>
    /// Always joined in IIS, SMTP, IMAP, POP order, whatever order the boxes were ticked. For
    /// example, POP and IIS give "IIS,POP", and no boxes gives "".
    /// </summary>
    private string ExchangeServices => string.Join(",",
        new[] { (ExchangeIis, "IIS"), (ExchangeSmtp, "SMTP"), (ExchangeImap, "IMAP"), (ExchangePop, "POP") }
            .Where(s => s.Item1).Select(s => s.Item2));

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial string SqlInstance { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Summary))]
    public partial bool RestartSqlServer { get; set; }

    /// <summary>
    /// Null or empty means no change. The typed value reaches the model only through ToModel.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PasswordHint))]
    public partial string? NewPfxPassword { get; set; }

    /// <summary>
    /// Takes priority over a typed new password, both in PasswordHint and in ToModel.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PasswordHint))]
    public partial bool RemovePfxPassword { get; set; }

    public bool HasPfxPassword { get; }

    /// <summary>
    /// The checks run in the same order as ToModel: removal first, then a typed password, then
    /// whether one is stored. The Central Store wording applies only when none of these holds.
    /// </summary>
    public string PasswordHint => RemovePfxPassword
        ? "The password is removed when you save; the file is written without one."
        : string.IsNullOrEmpty(NewPfxPassword)
            ? HasPfxPassword
                ? "A password is stored. Type a new one to change it."
                : IsCentralStore
                    ? "The private key password set for Centralized Certificates in IIS Manager. Leave empty if it has none."
                    : "Leave empty for a PFX without a password."
            : "The new password is stored (encrypted) when you save.";

    /// <summary>-1 means no site is selected.</summary>
    public long IisSiteChoice
    {
        // Maps "no site" to -1 so the combo box always has a value.
        get => IisSiteId ?? -1L;
        // Any negative value clears the site, not just -1.
        set => IisSiteId = value >= 0 ? value : (long?)null;
    }

    public bool IsStore => Kind == DeploymentTaskKind.CertificateStore;
    public bool IsIis => Kind == DeploymentTaskKind.IisBindings;
    public bool IsPfx => Kind == DeploymentTaskKind.ExportPfx;
    public bool IsPem => Kind == DeploymentTaskKind.ExportPem;
    public bool IsScript => Kind is DeploymentTaskKind.PowerShell or DeploymentTaskKind.RunProgram;
    public bool IsService => Kind == DeploymentTaskKind.RestartService;
    public bool IsCentralStore => Kind == DeploymentTaskKind.IisCentralStore;
    public bool IsExchange => Kind == DeploymentTaskKind.Exchange;
    public bool IsSql => Kind == DeploymentTaskKind.SqlServer;

    /// <summary>Whether the task works with a certificate store.</summary>
    public bool UsesStore => IsStore || IsIis;

    /// <summary>Whether the task has a path to save or the program to run.</summary>
    public bool UsesPath => IsPfx || IsPem || IsScript || IsCentralStore;

    /// <summary>Whether the task writes PFX files that can have a password.</summary>
    public bool UsesPfxPassword => IsPfx || IsCentralStore;

    /// <summary>
    /// The kinds that start an external process or service operation, which is what the timeout
    /// limits.
    /// </summary>
    public bool UsesTimeout => IsScript || IsService || IsExchange || IsSql;

    /// <summary>
    /// The update-matching mode finds bindings itself, so only add-or-update needs a site picked.
    /// </summary>
    public bool NeedsSite => IsIis && IisMode == IisDeploymentMode.AddOrUpdateSiteBindings;

    public bool UsesRemoveSuperseded => IsStore || IsExchange || IsSql;

    /// <summary>
    /// SQL Server gets its own wording, because its old certificate may still be in use until the
    /// service restarts.
    /// </summary>
    public string RemoveSupersededText => IsSql
        ? "Remove the previous certificate from Personal (My) after all tasks ran. Only when SQL Server is restarted, since it uses the previous one until then."
        : "Remove the previous certificate from the store after all tasks ran, once no IIS binding uses it";

    /// <summary>What the path box is for, since it means a program, a folder or a PFX file.</summary>
    public string PathLabel => Kind switch
    {
        DeploymentTaskKind.ExportPfx => "PFX file",
        DeploymentTaskKind.ExportPem => "Folder",
        DeploymentTaskKind.IisCentralStore => "Folder (optional)",
        DeploymentTaskKind.PowerShell => "Script (.ps1)",
        _ => "Program",
    };

    /// <summary>
    /// The default arm covers RunProgram, the only other kind for which UsesPath is true.
    /// </summary>
    public string PathHint => Kind switch
    {
        DeploymentTaskKind.ExportPfx => "For example D:\\certs\\site.pfx or \\\\fileserver\\certs\\site.pfx. Environment variables like %ProgramData% are expanded.",
        DeploymentTaskKind.ExportPem => "cert.pem, chain.pem, fullchain.pem and privkey.pem are written here.",
        DeploymentTaskKind.IisCentralStore => "Leave empty to use the folder set up in IIS Manager under Centralized Certificates, or enter one, for example \\\\fileserver\\certs. A network share must let this computer's account write to it.",
        DeploymentTaskKind.PowerShell => "Runs with -NoProfile -ExecutionPolicy Bypass as the agent's account (LocalSystem). It must exit with code 0.",
        _ => "An .exe, .cmd or .bat file. It runs as the agent's account (LocalSystem) and must exit with code 0.",
    };

    /// <summary>What the task is called in its list, falling back on its kind.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? KindName : Name.Trim();

    /// <summary>One line saying what the task does, shown under its name.</summary>
    public string Summary => Kind switch
    {
        DeploymentTaskKind.CertificateStore => $@"LocalMachine\{(string.IsNullOrWhiteSpace(StoreName) ? "My" : StoreName)}",
        DeploymentTaskKind.IisBindings => IisMode == IisDeploymentMode.AddOrUpdateSiteBindings
            ? $"Add and update site bindings on port {HttpsPort}{(UpdateAllMatchingSites ? ", and matching bindings on all sites" : "")}"
            : "Update matching bindings",
        DeploymentTaskKind.RestartService => string.IsNullOrWhiteSpace(ServiceName) ? "No service set" : ServiceName,
        DeploymentTaskKind.IisCentralStore => string.IsNullOrWhiteSpace(Path) ? "The folder set up in IIS" : Path,
        DeploymentTaskKind.Exchange => ExchangeServices.Length == 0 ? "No services selected" : ExchangeServices.Replace(",", ", "),
        DeploymentTaskKind.SqlServer => $"{(string.IsNullOrWhiteSpace(SqlInstance) ? "Default instance" : SqlInstance.Trim())}{(RestartSqlServer ? ", restarted" : ", not restarted")}",
        _ => string.IsNullOrWhiteSpace(Path) ? "No path set" : Path,
    };

    /// <summary>
    /// These three pass through from the loaded task. ToModel does not set them, so the returned
    /// object has its own defaults for them.
    /// </summary>
    public DeploymentTaskOutcome? LastOutcome => _original.LastOutcome;
    public DateTimeOffset? LastRunAt => _original.LastRunAt;
    public string? LastMessage => _original.LastMessage;

    /// <summary>
    /// Skipped and never-run (null) both show the neutral badge; only their text differs.
    /// </summary>
    public Controls.BadgeKind OutcomeKind => _original.LastOutcome switch
    {
        DeploymentTaskOutcome.Succeeded => Controls.BadgeKind.Ok,
        DeploymentTaskOutcome.FailedIgnored => Controls.BadgeKind.Warn,
        DeploymentTaskOutcome.Failed => Controls.BadgeKind.Bad,
        _ => Controls.BadgeKind.Off,
    };

    /// <summary>
    /// A null outcome means the task has not run yet.
    /// </summary>
    public string OutcomeText => _original.LastOutcome switch
    {
        DeploymentTaskOutcome.Succeeded => "Succeeded",
        DeploymentTaskOutcome.FailedIgnored => "Failed, ignored",
        DeploymentTaskOutcome.Failed => "Failed",
        DeploymentTaskOutcome.Skipped => "Skipped",
        _ => "Not run yet",
    };

    /// <summary>
    /// Text fields are trimmed and blanks become null, except StoreName, which falls back to "My".
    /// PfxPassword has three states: "" asks to remove the stored password, null keeps it, and any
    /// other value replaces it. For example, a typed "abc" with the remove box ticked still gives
    /// "".
    /// </summary>
    public DeploymentTask ToModel() => new()
    {
        Id = _original.Id,
        Kind = Kind,
        Name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim(),
        Enabled = Enabled,
        ContinueOnError = ContinueOnError,
        StoreName = string.IsNullOrWhiteSpace(StoreName) ? "My" : StoreName.Trim(),
        RemoveSuperseded = RemoveSuperseded,
        IisMode = IisMode,
        IisSiteId = IisSiteId,
        HttpsPort = HttpsPort,
        UpdateAllMatchingSites = UpdateAllMatchingSites,
        Path = string.IsNullOrWhiteSpace(Path) ? null : Path.Trim(),
        Arguments = string.IsNullOrWhiteSpace(Arguments) ? null : Arguments.Trim(),
        TimeoutSeconds = TimeoutSeconds,
        ServiceName = string.IsNullOrWhiteSpace(ServiceName) ? null : ServiceName.Trim(),

        // No new password and no removal request means "keep whatever is stored".
        PfxPassword = RemovePfxPassword
            ? ""
            : string.IsNullOrEmpty(NewPfxPassword)
                ? null
                : NewPfxPassword,
        PrivateKeyAccounts = string.IsNullOrWhiteSpace(PrivateKeyAccounts) ? null : PrivateKeyAccounts.Trim(),
        ExchangeServices = ExchangeServices,
        SqlInstance = string.IsNullOrWhiteSpace(SqlInstance) ? null : SqlInstance.Trim(),
        RestartSqlServer = RestartSqlServer,
    };
}
