/*
 * Backs the accounts tab: it fetches certificate authorities and ACME accounts through the agent
 * client and turns each account into a row listing the certificates that use it. Certificate data
 * arrives separately through SetCertificates, and both it and LoadAsync rebuild the rows, so they
 * can be called in either order. Registration builds a request from the form fields, sending only
 * the fields that apply to the chosen authority. Deleting first checks the row is unused and asks
 * for confirmation. After a successful register or delete, accounts are reloaded and then the
 * owner's change callback runs.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvofen.Core.Api;
using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

/// <summary>
/// The Accounts tab. Some certificate authorities also need an EAB key
/// (a key ID and HMAC) to register.
/// </summary>
public sealed partial class AccountsViewModel : ObservableObject
{
    private readonly AgentClient _client;
    private readonly Action<string> _setStatus;
    private readonly Func<Task> _onChanged;
    /// <summary>
    /// Both lists start empty so RebuildRows can run before either source has loaded; until
    /// SetCertificates is called, every row shows no usage.
    /// </summary>
    private IReadOnlyList<AcmeAccount> _accounts = [];
    private IReadOnlyList<ManagedCertificate> _certificates = [];

    public ObservableCollection<UsageRow<AcmeAccount>> Accounts { get; } = [];
    public ObservableCollection<CaOption> CertificateAuthorities { get; } = [];

    /// <summary>
    /// The three derived properties read SelectedCa, so changing it raises change notifications for
    /// them too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomCa), nameof(ShowEab), nameof(CanUseStaging))]
    private CaOption? _selectedCa;

    [ObservableProperty]
    private UsageRow<AcmeAccount>? _selectedAccount;

    [ObservableProperty]
    private bool _useStaging;

    [ObservableProperty]
    private string _email = "";

    [ObservableProperty]
    private string _customDirectoryUrl = "";

    [ObservableProperty]
    private string _eabKeyId = "";

    [ObservableProperty]
    private string _eabHmacKey = "";

    [ObservableProperty]
    private bool _agreeToTerms;

    [ObservableProperty]
    private bool _isBusy;

    public AccountsViewModel(AgentClient client, Action<string> setStatus, Func<Task> onChanged)
    {
        _client = client;
        _setStatus = setStatus;
        _onChanged = onChanged;
    }

    /// <summary>
    /// Matches the synthetic "custom" entry appended in LoadAsync.
    /// </summary>
    public bool IsCustomCa => SelectedCa?.Id == "custom";

    /// <summary>EAB applies to authorities that require it, and to any custom directory.</summary>
    public bool ShowEab => SelectedCa?.RequiresEab == true || IsCustomCa;

    public bool CanUseStaging => SelectedCa?.HasStaging == true;

    public async Task LoadAsync()
    {
        // The custom entry is always added, so the list is never empty after the first load. Later
        // calls, such as those after a register or delete, only refresh accounts.
        if (CertificateAuthorities.Count == 0)
        {
            var authorities = await _client.GetCertificateAuthoritiesAsync();
            foreach (var authority in authorities)
            {
                CertificateAuthorities.Add(new CaOption(
                    authority.Id,
                    authority.Name,
                    authority.StagingDirectory is not null,
                    authority.RequiresExternalAccountBinding));
            }

            CertificateAuthorities.Add(new CaOption("custom", "Custom ACME directory...", false, false));
            // Picks the first authority the agent returned, or the custom entry if it returned
            // none.
            SelectedCa = CertificateAuthorities.FirstOrDefault();
        }

        _accounts = await _client.GetAccountsAsync();
        RebuildRows();
    }

    /// <summary>
    /// What each account is serving — a certificate can be reissued on a new
    /// account, so this can change without the account list along with it.
    /// </summary>
    public void SetCertificates(IReadOnlyList<ManagedCertificate> certificates)
    {
        _certificates = certificates;
        RebuildRows();
    }

    private void RebuildRows()
    {
        // Clear drops the selected row, so its ID is kept and matched again afterwards; if that
        // account is gone, the selection becomes null.
        var selected = SelectedAccount?.Item.Id;
        Accounts.Clear();
        foreach (var account in _accounts)
        {
            Accounts.Add(new UsageRow<AcmeAccount>(
                account,
                UsageRow<AcmeAccount>.Names(_certificates.Where(c => c.AcmeAccountId == account.Id))));
        }

        SelectedAccount = Accounts.FirstOrDefault(a => a.Item.Id == selected);
    }

    [RelayCommand]
    private async Task RegisterAsync()
    {
        if (SelectedCa is null) return;

        IsBusy = true;
        try
        {
            _setStatus($"Registering account with {SelectedCa.Name}...");
            // Staging is sent only when the authority supports it, so a UseStaging value left over
            // from another authority is ignored. The directory URL and EAB values are likewise
            // sent as null when they don't apply.
            await _client.CreateAccountAsync(new CreateAcmeAccountRequest(
                SelectedCa.Id,
                CanUseStaging && UseStaging,
                Email,
                AgreeToTerms,
                IsCustomCa ? CustomDirectoryUrl : null,
                ShowEab ? EabKeyId : null,
                ShowEab ? EabHmacKey : null));

            // Only the EAB secrets and consent are cleared, and only on success; on failure every
            // field stays for a retry.
            EabKeyId = EabHmacKey = "";
            AgreeToTerms = false;
            _setStatus("Account registered.");
            await LoadAsync();
            await _onChanged();
        }
        catch (Exception ex)
        {
            _setStatus($"Registration failed: {ex.Message}");
            Dialogs.Error("Couldn't register the account", ex.Message);
        }
        finally
        {
            // Runs on success and failure alike, so the busy flag never stays set.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // The pattern captures the row, so the awaits below keep working on the same account even
        // if the selection changes.
        if (SelectedAccount is not { } row) return;
        var name = row.Item.DisplayName;

        // An account still used by a certificate is not removed here.
        if (row.IsUsed)
        {
            MessageBox.Show(
                row.InUseMessage("account", name, "ACME account"),
                "Account in use",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Any answer other than Yes, including closing the box, cancels the removal.
        if (MessageBox.Show(
                $"Remove '{name}'?\n\nElvofen deletes its copy of the account key. The account stays registered with the certificate authority.",
                "Remove account",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _client.DeleteAccountAsync(row.Item.Id);
            _setStatus("Account removed.");
            await LoadAsync();
            await _onChanged();
        }
        catch (Exception ex)
        {
            _setStatus($"Couldn't remove the account: {ex.Message}");
            Dialogs.Warning("Couldn't remove the account", ex.Message);
        }
    }
}
