/*
 * Copies a ManagedCertificate's fields into observable properties and wraps each of its deployment
 * tasks in a DeploymentTaskViewModel inside an observable collection. Every change to that
 * collection renumbers the tasks and refreshes the count properties and the move commands. The
 * add, move and remove commands edit the ordering and keep a task selected when one exists.
 * ToModel builds a new ManagedCertificate from the edited state under the original Id, while the
 * original instance backs Id, Status, Health and Subtitle.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

/// <summary>
/// Editor for one certificate's settings and its ordered deployment tasks.
/// </summary>
public sealed partial class CertificateEditorViewModel : ObservableObject
{
    /// <summary>
    /// Nothing here writes to this instance, so Subtitle and Health describe the certificate as
    /// opened rather than the unsaved edits.
    /// </summary>
    private readonly ManagedCertificate _original;

    public CertificateEditorViewModel(ManagedCertificate certificate, bool isNew)
    {
        _original = certificate;
        IsNew = isNew;

        Name = certificate.Name;
        // One domain per line. ToModel splits on newlines as well as commas, semicolons and
        // spaces, so the list survives the round trip.
        DomainsText = string.Join(System.Environment.NewLine, certificate.Domains);
        AcmeAccountId = certificate.AcmeAccountId;
        // Null optional strings become empty strings for text editing, and NullIfEmpty turns them
        // back into null in ToModel.
        Profile = certificate.Profile ?? "";
        PreferredChain = certificate.PreferredChain ?? "";
        KeyType = certificate.KeyType;
        ChallengeType = certificate.ChallengeType;
        HttpChallengeMode = certificate.HttpChallengeMode;
        WebrootPath = certificate.WebrootPath ?? "";
        DnsCredentialId = certificate.DnsCredentialId;
        IisSiteId = certificate.IisSiteId;
        AutoRenew = certificate.AutoRenew;
        RenewalMode = certificate.RenewalMode;
        RenewWhenRemainingLifetimePercent = certificate.RenewWhenRemainingLifetimePercent;

        foreach (var task in certificate.DeploymentTasks)
        {
            Tasks.Add(new DeploymentTaskViewModel(task));
        }

        // The handler is attached only after the initial fill, so those adds do not trigger it.
        // That is why Renumber is called once by hand on the next line.
        Tasks.CollectionChanged += OnTasksChanged;
        Renumber();

        // Selects the first task, or null when the certificate has no tasks.
        SelectedTask = Tasks.FirstOrDefault();
    }

    public ObservableCollection<DeploymentTaskViewModel> Tasks { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveTaskUpCommand), nameof(MoveTaskDownCommand), nameof(RemoveTaskCommand))]
    [NotifyPropertyChangedFor(nameof(HasSelectedTask))]
    private DeploymentTaskViewModel? _selectedTask;

    /// <summary>
    /// Whether a task is selected.
    /// </summary>
    public bool HasSelectedTask => SelectedTask is not null;

    /// <summary>
    /// Whether any tasks exist, used to show an empty placeholder.
    /// </summary>
    public bool HasTasks => Tasks.Count > 0;

    /// <summary>
    /// Human readable count for the task panel header.
    /// </summary>
    public string TaskCountText => Tasks.Count == 1 ? "1 task" : $"{Tasks.Count} tasks";

    private void OnTasksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Keeps each task's Number 1-based and equal to its position after any insert, move or
        // removal.
        Renumber();
        OnPropertyChanged(nameof(HasTasks));
        OnPropertyChanged(nameof(TaskCountText));

        // Whether a task can move depends on its position and on the task count, and both may have
        // changed. RemoveTask depends only on the selection, so it is refreshed through the
        // SelectedTask attributes instead.
        MoveTaskUpCommand.NotifyCanExecuteChanged();
        MoveTaskDownCommand.NotifyCanExecuteChanged();
    }

    private void Renumber()
    {
        for (var index = 0; index < Tasks.Count; index++)
        {
            Tasks[index].Number = index + 1;
        }
    }

    /// <summary>
    /// Adds a new task of the given kind directly after the selected task, or
    /// at the end when nothing is selected.
    /// </summary>
    [RelayCommand]
    private void AddTask(DeploymentTaskKind kind)
    {
        var viewModel = new DeploymentTaskViewModel(new DeploymentTask { Kind = kind, IisSiteId = null });

        // With three tasks and the second one selected (index 1), the new task goes to index 2.
        // With nothing selected, it is appended.
        var insertAt = SelectedTask is null ? Tasks.Count : Tasks.IndexOf(SelectedTask) + 1;
        Tasks.Insert(insertAt, viewModel);

        // Setting the selection also refreshes HasSelectedTask and all three task commands through
        // the attributes on the field.
        SelectedTask = viewModel;
    }

    /// <summary>
    /// Up is disabled at index 0 and down at the last index. With a single task, both are disabled.
    /// </summary>
    private bool CanMoveTaskUp() => SelectedTask is not null && Tasks.IndexOf(SelectedTask) > 0;

    private bool CanMoveTaskDown() =>
        SelectedTask is not null && Tasks.IndexOf(SelectedTask) < Tasks.Count - 1;

    /// <summary>
    /// Both commands pass an absolute target one step from the current index, which the CanExecute
    /// checks keep inside range.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanMoveTaskUp))]
    private void MoveTaskUp() => MoveTask(SelectedTask!, Tasks.IndexOf(SelectedTask!) - 1);

    [RelayCommand(CanExecute = nameof(CanMoveTaskDown))]
    private void MoveTaskDown() => MoveTask(SelectedTask!, Tasks.IndexOf(SelectedTask!) + 1);

    /// <summary>
    /// Moves a task to an absolute position in the ordering and selects it.
    /// </summary>
    public void MoveTask(DeploymentTaskViewModel task, int newIndex)
    {
        var currentIndex = Tasks.IndexOf(task);
        // A task that is not in the list, a target out of range, or a move to the same place
        // leaves the list and the selection unchanged.
        if (currentIndex < 0 || newIndex < 0 || newIndex >= Tasks.Count || newIndex == currentIndex)
        {
            return;
        }

        Tasks.Move(currentIndex, newIndex);

        // When the moved task is already selected, the setter raises nothing, so the arrow
        // commands are refreshed explicitly.
        SelectedTask = task;
        MoveTaskUpCommand.NotifyCanExecuteChanged();
        MoveTaskDownCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedTask))]
    private void RemoveTask()
    {
        var index = Tasks.IndexOf(SelectedTask!);
        Tasks.RemoveAt(index);

        // Removing index 2 of three leaves two tasks, and Min(2, 1) selects the new last one.
        // Removing index 0 selects the task that shifted into index 0.
        SelectedTask = Tasks.Count == 0 ? null : Tasks[System.Math.Min(index, Tasks.Count - 1)];
    }

    /// <summary>
    /// Identifier of the underlying certificate.
    /// </summary>
    public System.Guid Id => _original.Id;

    public bool IsNew { get; }

    /// <summary>
    /// The certificate the editor was opened with.
    /// </summary>
    public ManagedCertificate Status => _original;

    /// <summary>
    /// Whether the certificate's expiry currently warrants attention, measured
    /// against now.
    /// </summary>
    public CertificateHealth Health => _original.GetHealth(System.DateTimeOffset.UtcNow);

    /// <summary>
    /// Secondary heading summarizing the domains this certificate covers.
    /// </summary>
    public string Subtitle
    {
        get
        {
            // An unsaved certificate shows this text whatever domains it was given.
            if (IsNew)
            {
                return "Not saved yet";
            }

            var count = _original.Domains.Count;
            // For example, three domains give "first-domain and 2 more".
            return count switch
            {
                0 => "No domains",
                1 => _original.Domains[0],
                _ => $"{_original.Domains[0]} and {count - 1} more",
            };
        }
    }

    // --- Basic fields ---------------------------------------------------

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _domainsText = "";
    [ObservableProperty] private System.Guid? _acmeAccountId;
    [ObservableProperty] private string _profile = "";
    [ObservableProperty] private string _preferredChain = "";

    // --- Request options ------------------------------------------------

    [ObservableProperty] private CertificateKeyType _keyType;
    /// <summary>
    /// Switching challenge type changes which HTTP, webroot or DNS inputs are shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHttpChallenge), nameof(IsWebrootMode), nameof(IsDnsChallenge))]
    private ChallengeType _challengeType;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWebrootMode))]
    private HttpChallengeMode _httpChallengeMode;
    [ObservableProperty] private string _webrootPath = "";
    [ObservableProperty] private System.Guid? _dnsCredentialId;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IisSiteChoice))]
    private long? _iisSiteId;

    /// <summary>
    /// Two-way companion to <see cref="IisSiteId"/> for a site picker's
    /// binding (<c>-1</c> when nothing's chosen).
    /// </summary>
    public long IisSiteChoice
    {
        // -1 stands for no site. The setter maps any negative value to null, so both -1 and -5
        // clear the site.
        get => IisSiteId ?? -1;
        set => IisSiteId = value >= 0 ? value : null;
    }

    // --- Options --------------------------------------------------------

    [ObservableProperty] private bool _autoRenew;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentageMode))]
    private RenewalMode _renewalMode;
    [ObservableProperty] private int _renewWhenRemainingLifetimePercent;

    public bool IsHttpChallenge => ChallengeType == ChallengeType.Http01;
    public bool IsDnsChallenge => ChallengeType == ChallengeType.Dns01;
    /// <summary>
    /// The webroot path applies only to HTTP challenges. The stored HTTP mode is kept when the
    /// challenge type switches to DNS.
    /// </summary>
    public bool IsWebrootMode => IsHttpChallenge && HttpChallengeMode == HttpChallengeMode.Webroot;
    public bool IsPercentageMode => RenewalMode == RenewalMode.LifetimePercentage;

    /// <summary>
    /// Builds a <see cref="ManagedCertificate"/> carrying the editor's current
    /// state under the original's identifier.
    /// </summary>
    public ManagedCertificate ToModel()
    {
        // The result is a new instance that carries the original Id. The editor's own state is
        // left as it is.
        return new ManagedCertificate
        {
            Id = _original.Id,
            Name = Name,
            Domains = DomainsText
                .Split(new[] { '\r', '\n', ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .ToList(),
            AcmeAccountId = AcmeAccountId,
            Profile = NullIfEmpty(Profile),
            PreferredChain = NullIfEmpty(PreferredChain),
            KeyType = KeyType,
            ChallengeType = ChallengeType,
            HttpChallengeMode = HttpChallengeMode,
            WebrootPath = NullIfEmpty(WebrootPath),
            DnsCredentialId = DnsCredentialId,
            IisSiteId = IisSiteId,
            AutoRenew = AutoRenew,
            RenewalMode = RenewalMode,
            RenewWhenRemainingLifetimePercent = RenewWhenRemainingLifetimePercent,
            DeploymentTasks = Tasks.Select(t => t.ToModel()).ToList(),
        };
    }

    /// <summary>
    /// Whitespace-only input becomes null, and any other input is stored trimmed.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
