/*
 * Shows whether this server is connected to a management server, and lets the user connect with a
 * pasted token, send a status report on demand, or disconnect. Each action stores the
 * ManagementStatus returned by AgentClient in Status, and every display property is computed from
 * it, so one assignment refreshes the whole view. Connect, report and disconnect run through
 * RunAsync, which sets IsBusy, posts progress and failures through the owner's status callback,
 * and shows error dialogs. LoadAsync fills Status at first; until then the not-connected texts
 * show.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvofen.Core.Api;
using Elvofen.Core.Management;

namespace Elvofen.Desktop.ViewModels;

/// <summary>
/// Drives the Management tab: whether this server is connected to a management
/// server (the Elvofen portal), letting the user connect or disconnect it.
/// </summary>
public sealed partial class ManagementViewModel : ObservableObject
{
    private readonly AgentClient _client;
    private readonly Action<string> _setStatus;

    public ManagementViewModel(AgentClient client, Action<string> setStatus)
    {
        _client = client;
        _setStatus = setStatus;
        EnrollmentToken = "";
    }

    /// <summary>
    /// Status is the single source for the derived properties listed here, so a new property
    /// computed from Status must be added to this list or the view won't refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnrolled), nameof(IsNotEnrolled), nameof(Summary),
        nameof(LastReportText), nameof(LastError), nameof(HasError), nameof(PortalUrl), nameof(PlanText))]
    public partial ManagementStatus? Status { get; set; }

    /// <summary>How the free and Pro plans compare for this server, right as the user can see it.</summary>
    public string PlanText
    {
        get
        {
            if (Status is not { } status) return "";
            // A null limit means the server has no certificate cap. Otherwise, with 12
            // certificates and a limit of 10 the over-limit text is chosen, while 10 of 10 falls
            // through to the normal enrolled or not-enrolled text.
            if (status.CertificateLimit is not { } limit) return "Pro: no limit on certificates.";
            if (status.CertificateCount > limit)
                return $"Free: this server has {status.CertificateCount} certificates and the free plan includes {limit}. " +
                       "They all keep renewing, but you can't add more until it's connected to an organization on Pro.";
            return status.IsEnrolled
                ? $"Free: this server manages up to {limit} certificates ({status.CertificateCount} now). " +
                  "An organization on Pro removes the limit."
                : $"Without the portal, this server manages up to {limit} certificates for free " +
                  $"({status.CertificateCount} now). Connecting it to an organization on Pro removes the limit.";
        }
    }

    /// <summary>Where the user manages the certificates this server reports.</summary>
    public string PortalUrl => Status?.ServerUrl ?? "https://portal.example/";

    /// <summary>The enrollment token the user pastes from the portal.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnrollCommand))]
    public partial string EnrollmentToken { get; set; }

    /// <summary>True while a connect or disconnect call is in flight.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EnrollCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// EnrollmentToken and IsBusy both raise CanExecuteChanged for EnrollCommand, so this check
    /// runs again when either changes. The other commands have no such check.
    /// </summary>
    private bool CanEnroll() => !string.IsNullOrWhiteSpace(EnrollmentToken) && !IsBusy;

    public bool IsEnrolled => Status?.IsEnrolled ?? false;
    public bool IsNotEnrolled => !IsEnrolled;

    /// <summary>
    /// Status can't be null here, because IsEnrolled is only true when Status is set.
    /// </summary>
    public string Summary => IsEnrolled
        ? $"Connected to {Status!.ServerUrl} as part of '{Status.OrganizationName}'."
        : "This agent isn't connected to a management server. It works fully on its own; connecting it lets you see its status centrally.";

    public string LastReportText => Status?.LastReportAt is { } at
        ? $"Last report: {at.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
        : "No report sent yet.";

    public string? LastError => Status?.LastError;
    /// <summary>
    /// An empty error string counts as no error.
    /// </summary>
    public bool HasError => !String.IsNullOrEmpty(Status?.LastError);

    public async Task LoadAsync()
    {
        Status = await _client.GetManagementStatusAsync();
    }

    [RelayCommand(CanExecute = nameof(CanEnroll))]
    private async Task EnrollAsync()
    {
        await RunAsync("Connecting to the portal...", "Couldn't connect to the portal", async () =>
        {
            // If this call throws, the token is kept because the next line never runs, and
            // RunAsync reports the failure. On success, clearing the token disables the command
            // again.
            Status = await _client.EnrollAsync(new EnrollAgentRequest(EnrollmentToken.Trim()));
            EnrollmentToken = "";
            // Enrollment succeeded, but the returned status carries an error from the first
            // report.
            if (HasError)
            {
                _setStatus($"Connected to '{Status!.OrganizationName}', but the first status report failed: {LastError}");
                Dialogs.Warning(
                    "Connected, but the first report failed",
                    $"This server is connected to '{Status!.OrganizationName}', but its first status report failed:\n\n{LastError}\n\n" +
                    "It tries again in a few minutes, or click Send report now.");
            }
            else
            {
                _setStatus($"Connected to '{Status!.OrganizationName}'. The portal shows this server's certificates.");
            }
        });
    }

    [RelayCommand]
    private async Task ReportNowAsync()
    {
        await RunAsync("Sending status report...", "Couldn't send the status report", async () =>
        {
            // A failed report can come back as LastError in the returned status instead of an
            // exception, so it is shown in both the status line and a dialog.
            Status = await _client.ReportNowAsync();
            _setStatus(HasError ? $"Report failed: {LastError}" : "Status report sent.");
            if (HasError) Dialogs.Error("Couldn't send the status report", LastError!);
        });
    }

    [RelayCommand]
    private Task DisconnectAsync()
    {
        // The name is read before disconnecting because LoadAsync replaces Status, and the closing
        // message still needs it.
        var organization = Status?.OrganizationName ?? "the organization";
        if (!Dialogs.Confirm(
                "Disconnect",
                $"Disconnect this server from '{organization}'?\n\n" +
                "It's removed from the portal, and the organization's admins are notified unless they've turned that off. " +
                "Certificates keep renewing on this server. To reconnect, you need a new enrollment token.",
                MessageBoxImage.Question))
        {
            // A cancelled confirmation leaves IsBusy and the status line untouched.
            return Task.CompletedTask;
        }

        return RunAsync("Disconnecting...", "Couldn't disconnect", async () =>
        {
            try
            {
                await _client.UnenrollAsync();
            }
            catch (AgentApiException ex)
            {
                // Only AgentApiException offers a forced disconnect. Other exceptions go to
                // RunAsync's handler, as does a failure of the forced call.
                if (!Dialogs.Confirm(
                        "Disconnect anyway?",
                        $"Couldn't remove this server from the portal:\n\n{ex.Message}\n\n" +
                        "Disconnect anyway? The portal then keeps listing this server, and reports it offline, until someone removes it there.",
                        MessageBoxImage.Warning))
                {
                    _setStatus("Still connected: couldn't remove this server from the portal.");
                    // Returning here skips the reload, so Status still shows the connection.
                    return;
                }
                await _client.UnenrollAsync(force: true);
            }

            // Reloading gives Status the post-disconnect state that the view binds to.
            await LoadAsync();
            _setStatus($"Disconnected from '{organization}'.");
        });
    }

    /// <summary>
    /// Any exception from the action becomes a status line and an error dialog. The finally block
    /// clears IsBusy even on failure.
    /// </summary>
    private async Task RunAsync(string status, string failureTitle, Func<Task> action)
    {
        IsBusy = true;
        _setStatus(status);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _setStatus($"{failureTitle}: {ex.Message}");
            Dialogs.Error(failureTitle, ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
