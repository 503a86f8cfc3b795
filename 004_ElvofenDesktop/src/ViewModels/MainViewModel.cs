/*
 * Runs the main window of a desktop client that manages certificates through a local agent service
 * reached via AgentClient. Startup loads the agent info, ACME accounts, DNS credentials, IIS
 * sites, plan status and the certificate list, in that order. Picking a certificate in the
 * filtered list builds a fresh editor and loads its log. Save, renew, deploy, delete and quick
 * account creation run through RunBusyAsync, which holds IsBusy to disable commands and turns
 * exceptions into a status line and an error dialog. After each write the list is reloaded and the
 * same certificate is reselected by id, and the child account, credential and management view
 * models all report into the shared StatusText.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Elvofen.Core.Api;
using Elvofen.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvofen.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The one agent client, also passed to every child view model, so all calls go to the same
    /// agent.
    /// </summary>
    private readonly AgentClient _client;

    /// <summary>
    /// The first load is started last, so the filter, handlers and timer are in place before any
    /// data arrives.
    /// </summary>
    public MainViewModel(AgentClient client)
    {
        _client = client;

        // Edits made on the accounts page call back into RefreshAccountChoicesAsync, so the
        // editor's account dropdown stays in step.
        Accounts = new AccountsViewModel(client,
            s => StatusText = s,
            RefreshAccountChoicesAsync);

        Credentials = new CredentialsViewModel(client,
            s => StatusText = s,
            RefreshCredentialChoicesAsync);

        // Management gets no refresh callback; its changes reach this class through the
        // PropertyChanged handler below.
        Management = new ManagementViewModel(client, s => StatusText = s);

        // The filter reads SearchText each time it runs, so a text change needs the explicit
        // Refresh in OnSearchTextChanged.
        CertificatesView = CollectionViewSource.GetDefaultView(Certificates);
        CertificatesView.Filter = o => o is CertificateItemViewModel c && c.Matches(SearchText);

        // ThemeToggleText is computed, so it must be raised by hand whenever the theme flips.
        Themes.ThemeManager.Changed += (_, _) => OnPropertyChanged(nameof(ThemeToggleText));

        // The plan status carries the certificate limit, so any new Status re-raises the three
        // limit properties.
        Management.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ManagementViewModel.Status))
            {
                OnCertificateLimitChanged();
            }
        };

        // Re-check for updates periodically while the app runs, so the badge
        // shows up even if the user never restarts the app.
        var updateTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromHours(1)
        };
        // Ticks before the agent is connected do nothing, because LoadUpdateStatusAsync returns
        // early then.
        updateTimer.Tick += async (_, _) => await LoadUpdateStatusAsync();
        updateTimer.Start();

        // Not awaited, since a constructor can't await. InitializeAsync catches every exception
        // itself.
        _ = InitializeAsync();
    }

    /// <summary>
    /// Setting Update also raises its two derived properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateAvailable))]
    [NotifyPropertyChangedFor(nameof(UpdateBadgeText))]
    private UpdateStatus? _update;

    /// <summary>
    /// False while Update is null, meaning not yet loaded or never loaded.
    /// </summary>
    public bool IsUpdateAvailable => Update?.IsUpdateAvailable == true;

    /// <summary>
    /// "6 certificates: the free plan includes 5. They all keep renewing, but
    /// you can't add more without Pro."
    /// </summary>
    public string CertificateLimitText
    {
        // With a limit of 5, six certificates give the over-limit warning and three give "Free
        // plan: 3 of 5 certificates on this server". A missing status or a null limit yields an
        // empty string.
        get
        {
            if (Management.Status?.CertificateLimit is not { } limit)
            {
                return "";
            }

            return Certificates.Count > limit
                ? $"{Certificates.Count} certificates: the free plan includes {limit}. " +
                  "They all keep renewing, but you can't add more without Pro."
                : $"Free plan: {Certificates.Count} of {limit} certificates on this server";
        }
    }

    /// <summary>Whether the plan caps this server's certificates; the limit text shows only then.</summary>
    public bool HasCertificateLimit => Management.Status?.CertificateLimit is not null;

    /// <summary>
    /// The comparison is strict, so 5 certificates against a limit of 5 is not over.
    /// </summary>
    public bool IsOverCertificateLimit =>
        Management.Status?.CertificateLimit is { } limit && Certificates.Count > limit;

    /// <summary>
    /// These three depend on both Management.Status and Certificates.Count, so this runs from the
    /// status handler and again after each list reload.
    /// </summary>
    private void OnCertificateLimitChanged()
    {
        OnPropertyChanged(nameof(HasCertificateLimit));
        OnPropertyChanged(nameof(CertificateLimitText));
        OnPropertyChanged(nameof(IsOverCertificateLimit));
    }

    /// <summary>
    /// Meant to be shown only when IsUpdateAvailable is true; with a null Update the version part
    /// is empty.
    /// </summary>
    public string UpdateBadgeText => $"Version {Update?.LatestVersion} available";

    /// <summary>
    /// Only the listed network, API and JSON errors are caught; on those the previous Update value
    /// is kept. Other exceptions reach the caller, either the timer tick or RefreshAsync.
    /// </summary>
    private async Task LoadUpdateStatusAsync()
    {
        if (!IsConnected)
        {
            return;
        }

        try
        {
            Update = await _client.GetUpdateStatusAsync();
        }
        catch (Exception exception) when (exception is HttpRequestException or
            AgentApiException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Non-essential; the agent may be offline, restarting, or older
            // than this app expects.
        }
    }

    [RelayCommand]
    private void ShowUpdate()
    {
        // A single pattern rejects both a null Update and one with no new version.
        if (Update is not { IsUpdateAvailable: true })
        {
            return;
        }

        // Modal and owned by the main window; ShowDialog returns only after it closes.
        var window = new UpdateWindow
        {
            Owner = Application.Current.MainWindow,
            DataContext = new UpdateViewModel(Update)
        };
        window.ShowDialog();
    }

    [ObservableProperty]
    private int _pageIndex;

    public ICollectionView CertificatesView { get; }

    [ObservableProperty]
    private string _searchText = "";

    partial void OnSearchTextChanged(string value) => CertificatesView.Refresh();

    /// <summary>
    /// Counts Error, RenewalDue and Expired. Changes to Certificates don't raise this, so
    /// RefreshAsync raises it after rebuilding the list.
    /// </summary>
    public int ProblemCount =>
        Certificates.Count(c => c.Health is CertificateHealth.Error or CertificateHealth.RenewalDue or
            CertificateHealth.Expired);

    /// <summary>
    /// The label names the theme the button switches to, not the current one.
    /// </summary>
    public string ThemeToggleText =>
        Themes.ThemeManager.Current == Themes.AppTheme.Dark ? "Light theme" : "Dark theme";

    [RelayCommand]
    private static void ToggleTheme() => Themes.ThemeManager.Toggle();

    public ManagementViewModel Management { get; }

    public AccountsViewModel Accounts { get; }
    public CredentialsViewModel Credentials { get; }

    [ObservableProperty]
    private bool _isIisAvailable;

    public ObservableCollection<CertificateItemViewModel> Certificates { get; } = [];

    /// <summary>
    /// Every value of each enum, used as the dropdown items in the editor.
    /// </summary>
    public Array KeyTypes { get; } = Enum.GetValues<CertificateKeyType>();
    public Array ChallengeTypes { get; } = Enum.GetValues<ChallengeType>();
    public Array HttpChallengeModes { get; } = Enum.GetValues<HttpChallengeMode>();
    public Array RenewalModes { get; } = Enum.GetValues<RenewalMode>();

    /// <summary>
    /// The guards of these four commands read Editor, so a new editor re-evaluates whether they can
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DeleteCommand), nameof(RenewCommand), nameof(DeployCommand))]
    private CertificateEditorViewModel? _editor;

    [ObservableProperty]
    private CertificateItemViewModel? _selectedCertificate;

    /// <summary>
    /// Every busy-guarded command is listed here, so all of them disable while an operation runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(DeleteCommand), nameof(RenewCommand), nameof(DeployCommand), nameof(CreateLetsEncryptAccountCommand))]
    private bool _isBusy;
    [ObservableProperty]
    private string _statusText = "Connecting to the Elvofen agent...";

    [ObservableProperty]
    private string _agentText = "";

    [ObservableProperty]
    private string _agentVersionFull = "";

    /// <summary>
    /// HasNoAccounts also reads IsConnected, so it is raised along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoAccounts))]
    private bool _isConnected;

    /// <summary>
    /// Accounts load before the account choices and credentials before the credential choices, and
    /// RefreshAsync comes last because it also reads the IIS sites and plan status. "1.2.3+abc"
    /// shows as "Agent 1.2.3" while AgentVersionFull keeps the whole string.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var info = await _client.GetInfoAsync();
            AgentVersionFull = info?.Version ?? "";
            AgentText = $"Agent {AgentVersionFull.Split('+')[0]} on {info?.MachineName}";
            IsConnected = true;

            await Accounts.LoadAsync();
            await RefreshAccountChoicesAsync();
            await Credentials.LoadAsync();
            await RefreshCredentialChoicesAsync();
            await RefreshIisSitesAsync();
            await Management.LoadAsync();
            await RefreshAsync();

            StatusText = "Ready";
        }
        catch (Exception exception)
        {
            // A failure in any step, even after GetInfoAsync succeeded, marks the agent
            // disconnected, so the next RefreshAsync reruns this whole sequence.
            IsConnected = false;
            StatusText = $"Can't reach the Elvofen agent service. Is it installed and running? ({exception.Message})";
        }
    }

    public ObservableCollection<AcmeAccount> AccountChoices { get; } = [];

    /// <summary>
    /// The editor's account id is saved before clearing and restored only if the account still
    /// exists, otherwise it becomes null. SelectOnlyAccount then fills it in when exactly one
    /// account is left.
    /// </summary>
    private async Task RefreshAccountChoicesAsync()
    {
        var selected = Editor?.AcmeAccountId;
        AccountChoices.Clear();

        foreach (var account in await _client.GetAccountsAsync())
        {
            AccountChoices.Add(account);
        }

        // Filling the collection doesn't raise HasNoAccounts on its own.
        OnPropertyChanged(nameof(HasNoAccounts));

        if (Editor is not null)
        {
            Editor.AcmeAccountId = AccountChoices.Any(a => a.Id == selected) ? selected : null;
            SelectOnlyAccount(Editor);
        }
    }

    /// <summary>
    /// Fills in only an empty choice, and only when there is exactly one account; with zero or
    /// several it stays null.
    /// </summary>
    private void SelectOnlyAccount(CertificateEditorViewModel editor)
    {
        if (editor.AcmeAccountId is null && AccountChoices.Count == 1)
        {
            editor.AcmeAccountId = AccountChoices[0].Id;
        }
    }

    /// <summary>
    /// False while disconnected, so the "no accounts" prompt doesn't appear before the first load.
    /// </summary>
    public bool HasNoAccounts => IsConnected && AccountChoices.Count == 0;

    public ObservableCollection<DnsCredential> CredentialChoices { get; } = [];

    public ObservableCollection<SiteOption> IisSites { get; } = [];

    /// <summary>The IIS sites, plus the option to use whatever site the
    /// certificate itself is bound to on the General tab.</summary>
    public ObservableCollection<SiteOption> TaskIisSites { get; } = [];

    public ObservableCollection<RenewalLogEntry> Log { get; } = [];

    /// <summary>
    /// The raw site list, kept so UseSiteHostnames can find a site by id and read its HostNames.
    /// </summary>
    private IReadOnlyList<IisSite> _sites = Array.Empty<IisSite>();

    public string LetsEncryptTermsUrl => "https://letsencrypt.org/repository/";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateLetsEncryptAccountCommand))]
    private bool _quickAgreeToTerms;

    [ObservableProperty]
    private string _quickEmail = "";

    /// <summary>
    /// Requires the terms box to be ticked and no other operation running; the email may be left
    /// empty.
    /// </summary>
    private bool CanCreateLetsEncryptAccount() => QuickAgreeToTerms && !IsBusy;

    /// <summary>
    /// Registers a Let's Encrypt account in one press.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateLetsEncryptAccount))]
    private async Task CreateLetsEncryptAccountAsync()
    {
        // Registers against production rather than staging. It then clears the quick form and
        // reloads both the accounts page and the choices, so an editor with no account can pick up
        // the new one if it is the only account.
        await RunBusyAsync("Registering a Let's Encrypt account...", "Couldn't create the Let's Encrypt account", async () =>
        {
            await _client.CreateAccountAsync(new CreateAcmeAccountRequest(
                CertificateAuthorityId: "letsencrypt",
                IsStaging: false,
                Email: QuickEmail.Trim(),
                AgreeToTermsOfService: true));

            QuickAgreeToTerms = false;
            QuickEmail = "";

            await Accounts.LoadAsync();
            await RefreshAccountChoicesAsync();

            StatusText = Editor is { IsNew: false }
                ? "Let's Encrypt account created and selected. Save the certificate to keep it."
                : "Let's Encrypt account created.";
        });
    }

    /// <summary>
    /// Unlike the account refresh, the previous credential id is restored without checking that it
    /// still exists.
    /// </summary>
    private async Task RefreshCredentialChoicesAsync()
    {
        var selected = Editor?.DnsCredentialId;
        CredentialChoices.Clear();

        foreach (var credential in await _client.GetCredentialsAsync())
        {
            CredentialChoices.Add(credential);
        }

        if (Editor is not null)
        {
            Editor.DnsCredentialId = selected;
        }
    }

    /// <summary>
    /// Both lists start with an id -1 entry. In the general list it means no site; in the task list
    /// it means the certificate's own site. The editor's choice and its selected task's choice are
    /// saved before the lists are cleared and written back afterwards, so they survive the reload.
    /// </summary>
    private async Task RefreshIisSitesAsync()
    {
        var response = await _client.GetIisSitesAsync();
        IsIisAvailable = response.IsAvailable;
        _sites = response.Sites;

        var selected = Editor?.IisSiteChoice;
        var selectedTask = Editor?.SelectedTask;
        var taskSelected = selectedTask?.IisSiteChoice;

        IisSites.Clear();
        TaskIisSites.Clear();

        IisSites.Add(new SiteOption(-1, response.IsAvailable ? "(none)" : "(IIS not installed)"));
        TaskIisSites.Add(new SiteOption(-1, response.IsAvailable ? "The certificate's site (General tab)" : "(IIS not installed)"));

        foreach (var site in response.Sites)
        {
            // Each site appears in both lists, labelled with its name and current state.
            IisSites.Add(new SiteOption(site.Id, $"{site.Name} [{site.State}]"));
            TaskIisSites.Add(new SiteOption(site.Id, $"{site.Name} [{site.State}]"));
        }

        if (Editor is not null && selected is not null)
        {
            Editor.IisSiteChoice = selected.Value;
        }

        if (selectedTask is not null && taskSelected is not null)
        {
            selectedTask.IisSiteChoice = taskSelected.Value;
        }
    }

    [RelayCommand]
    private void UseSiteHostnames()
    {
        // Needs an editor with a site id that is also present in the last loaded site list.
        if (Editor?.IisSiteId is not { } id || _sites.FirstOrDefault(s => s.Id == id) is not { } site)
        {
            StatusText = "Select an IIS site first.";
            return;
        }

        var hostnames = site.HostNames.ToList();
        if (hostnames.Count == 0)
        {
            StatusText = $"Site '{site.Name}' has no bindings with a hostname.";
            return;
        }

        // Replaces the domain list with one hostname per line rather than appending to it.
        Editor.DomainsText = string.Join(Environment.NewLine, hostnames);

        // The name is overwritten only when blank or still the default name New assigns.
        if (string.IsNullOrWhiteSpace(Editor.Name) || Editor.Name == "New certificate")
        {
            Editor.Name = site.Name;
        }

        StatusText = $"Loaded {hostnames.Count} hostname(s) from '{site.Name}'.";
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (!IsConnected)
        {
            await InitializeAsync();
            return;
        }

        var selectedId = SelectedCertificate?.Id;

        await RefreshIisSitesAsync();
        var certificates = await _client.GetCertificatesAsync();

        // New item view models replace the old ones. Reselecting by id below therefore raises
        // OnSelectedCertificateChanged and builds a fresh editor, which drops unsaved edits.
        Certificates.Clear();
        foreach (var certificate in certificates)
        {
            Certificates.Add(new CertificateItemViewModel(certificate));
        }
        OnPropertyChanged(nameof(ProblemCount));
        // Both child pages get the same list the item view models were built from.
        Accounts.SetCertificates(certificates);
        Credentials.SetCertificates(certificates);
        // The plan status is reloaded before the limit properties are raised, so they see the new
        // count and limit together.
        await Management.LoadAsync();
        OnCertificateLimitChanged();

        if (selectedId is not null)
        {
            var match = Certificates.FirstOrDefault(c => c.Id == selectedId);
            if (match is not null)
            {
                SelectedCertificate = match;
            }
        }

        await LoadUpdateStatusAsync();
    }

    /// <summary>
    /// Each selection gets a new editor built from the model, and a null selection clears it. The
    /// log load is not awaited, and LoadLogAsync reports its own errors.
    /// </summary>
    partial void OnSelectedCertificateChanged(CertificateItemViewModel? value)
    {
        Editor = value is null ? null : new CertificateEditorViewModel(value.Model, isNew: false);
        if (Editor is not null)
        {
            SelectOnlyAccount(Editor);
        }
        _ = LoadLogAsync();
    }

    [RelayCommand]
    private void New()
    {
        // Clearing the selection first nulls the editor and starts a log load that returns
        // straight away; only then is the new editor set.
        SelectedCertificate = null;
        // Defaults to the first account in the list even when there are several.
        Editor = new CertificateEditorViewModel(new ManagedCertificate
        {
            Name = "New certificate",
            AcmeAccountId = AccountChoices.FirstOrDefault()?.Id,
            DeploymentTasks = DeploymentTask.Defaults()
        }, isNew: true);
        Log.Clear();
    }

    /// <summary>
    /// Save and renew also accept a new, unsaved certificate; delete requires an existing one.
    /// </summary>
    private bool CanEdit() => Editor is not null && !IsBusy;

    private bool CanEditExisting() => Editor is { IsNew: false } && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task SaveAsync()
    {
        await RunBusyAsync("Saving...", "Couldn't save the certificate", async () =>
        {
            // Safe to dereference because CanEdit blocks the command while Editor is null.
            var model = Editor!.ToModel();
            var saved = await _client.SaveCertificateAsync(model);

            // After a save of a new certificate, reselecting by the saved id swaps in an editor
            // with isNew false.
            await RefreshAsync();
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Id == saved.Id);
            StatusText = "Saved.";
        });
    }

    [RelayCommand(CanExecute = nameof(CanEditExisting))]
    private async Task DeleteAsync()
    {
        if (Editor is null)
        {
            return;
        }

        // The confirmation comes before RunBusyAsync, so declining never touches IsBusy or the
        // status.
        var answer = MessageBox.Show(
            $"Delete '{Editor.Name}'? The certificate stays in the Windows store, but Elvofen stops renewing it.",
            "Delete certificate",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        await RunBusyAsync("Deleting...", "Couldn't delete the certificate", async () =>
        {
            await _client.DeleteCertificateAsync(Editor.Id);

            // Clearing the selection also clears the editor through OnSelectedCertificateChanged,
            // so the deleted record can't be reselected.
            SelectedCertificate = null;
            Editor = null;
            await RefreshAsync();
            StatusText = "Deleted.";
        });
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task RenewAsync()
    {
        await RunBusyAsync("Requesting certificate. This can take a minute...", "Certificate request failed", async () =>
        {
            // The current edits are saved first, so the renewal runs against them, using the id
            // the agent returned.
            var model = Editor!.ToModel();
            var saved = await _client.SaveCertificateAsync(model);
            var result = await _client.RenewAsync(saved.Id);

            await RefreshAsync();
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Id == saved.Id);

            if (result.Success)
            {
                // The expiry is converted to local time; if NotAfter is null the date part is
                // empty.
                StatusText = $"Certificate issued. Valid until {result.Certificate.NotAfter?.ToLocalTime():yyyy-MM-dd HH:mm}.";
            }
            else
            {
                StatusText = $"Request failed: {result.Error}";
                Dialogs.Error("Certificate request failed", $"{result.Error}\n\nThe certificate's Log tab has the details.");
            }
        });
    }

    /// <summary>
    /// Deploying needs a saved certificate that has already been issued, shown by its thumbprint.
    /// </summary>
    private bool CanDeploy() =>
        Editor is { IsNew: false, Status.Thumbprint: not null } && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanDeploy))]
    private async Task DeployAsync()
    {
        await RunBusyAsync("Running the deployment tasks...", "Deployment failed", async () =>
        {
            var model = Editor!.ToModel();
            var saved = await _client.SaveCertificateAsync(model);
            var result = await _client.DeployAsync(saved.Id);

            await RefreshAsync();
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Id == saved.Id);

            // Counts tasks that failed but were set to continue, which still lets the overall
            // result succeed.
            var tasksFailed = result.Certificate.DeploymentTasks.Count(t => t.LastOutcome == DeploymentTaskOutcome.FailedIgnored);
            StatusText = !result.Success
                ? $"Deployment failed: {result.Error}"
                : tasksFailed > 0
                    ? $"Deployment finished; {tasksFailed} task(s) failed but were set to continue on error. See the log."
                    : "Deployment finished.";

            if (!result.Success)
            {
                Dialogs.Error("Deployment failed", $"{result.Error}\n\nThe certificate's Log tab has the details.");
            }
            else if (tasksFailed > 0)
            {
                Dialogs.Warning("Deployment finished with errors", $"{tasksFailed} task(s) failed but are set to continue on error, so the others still ran. The certificate's Log tab has the details.");
            }
        });
    }

    /// <summary>
    /// The log is cleared first so the previous certificate's entries never show. New certificates
    /// have no log, and at most 200 entries are requested.
    /// </summary>
    private async Task LoadLogAsync()
    {
        Log.Clear();

        if (Editor is null || Editor.IsNew)
        {
            return;
        }

        try
        {
            var entries = await _client.GetLogAsync(Editor.Id, 200);
            foreach (var entry in entries)
            {
                Log.Add(entry);
            }
        }
        catch (Exception exception)
        {
            StatusText = $"Couldn't load the log: {exception.Message}";
        }
    }

    /// <summary>
    /// Raising IsBusy disables the guarded commands, and the finally block releases them even after
    /// a failure. The nested RefreshAsync calls inside each action run while it is still set.
    /// Errors appear both in the status line and in a dialog titled failureTitle.
    /// </summary>
    private async Task RunBusyAsync(string status, string failureTitle, Func<Task> action)
    {
        IsBusy = true;
        StatusText = status;

        try
        {
            await action();
        }
        catch (Exception exception)
        {
            StatusText = $"{failureTitle}: {exception.Message}";
            Dialogs.Error(failureTitle, exception.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
