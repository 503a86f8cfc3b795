/*
 * Drives the DNS credentials page. Provider definitions are fetched once, and credentials on every
 * load. The credentials are combined with the certificate list pushed in through SetCertificates
 * into rows that record which certificates use each credential. Picking a provider rebuilds the
 * input fields and may set a default name. Create, delete and test all go through the AgentClient
 * and report through the setStatus callback. After create or delete the page reloads itself and
 * then awaits onChanged.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvofen.Core.Api;
using Elvofen.Core.Models;

namespace Elvofen.Desktop.ViewModels;

/// <summary>One required field of the selected provider, with its pasted value.</summary>
public sealed partial class CredentialFieldViewModel : ObservableObject
{
    public CredentialFieldViewModel(DnsProviderField field)
    {
        Field = field;
    }

    public DnsProviderField Field { get; }

    public string Label => Field.IsRequired ? Field.Label : $"{Field.Label} (optional)";

    [ObservableProperty]
    private string value = "";
}

/// <summary>The DNS credentials page: pick a provider, paste its secrets, test, remove.</summary>
public sealed partial class CredentialsViewModel : ObservableObject
{
    private readonly AgentClient client;
    /// <summary>
    /// Receives every progress and error message as a plain string; this class never shows a status
    /// line itself.
    /// </summary>
    private readonly Action<string> setStatus;
    /// <summary>
    /// Awaited after a successful create or delete, only after this page has reloaded its own data.
    /// </summary>
    private readonly Func<Task> onChanged;
    /// <summary>
    /// Both lists are kept so the rows can be rebuilt when either side changes, without fetching
    /// the other side again.
    /// </summary>
    private IReadOnlyList<DnsCredential> _credentials = Array.Empty<DnsCredential>();
    private IReadOnlyList<ManagedCertificate> _certificates = Array.Empty<ManagedCertificate>();

    public CredentialsViewModel(AgentClient client, Action<string> setStatus, Func<Task> onChanged)
    {
        this.client = client;
        this.setStatus = setStatus;
        this.onChanged = onChanged;
    }

    public ObservableCollection<UsageRow<DnsCredential>> Credentials { get; } = new();

    public ObservableCollection<DnsProviderDefinition> Providers { get; } = new();

    public ObservableCollection<CredentialFieldViewModel> Fields { get; } = new();

    [ObservableProperty]
    private UsageRow<DnsCredential>? selectedCredential;

    [ObservableProperty]
    private DnsProviderDefinition? selectedProvider;

    [ObservableProperty]
    private string name = "";

    [ObservableProperty]
    private bool isBusy;

    public async Task LoadAsync()
    {
        // Providers are fetched only on the first load; later loads refresh only the credentials.
        // Setting SelectedProvider here runs OnSelectedProviderChanged, which fills Fields and the
        // default Name.
        if (Providers.Count == 0)
        {
            foreach (var provider in await client.GetDnsProvidersAsync())
                Providers.Add(provider);
            SelectedProvider = Providers.FirstOrDefault();
        }

        _credentials = await client.GetCredentialsAsync();
        RebuildRows();
    }

    /// <summary>Told by the shell whenever the certificate list loads or changes.</summary>
    public void SetCertificates(IReadOnlyList<ManagedCertificate> certificates)
    {
        _certificates = certificates;
        RebuildRows();
    }

    // Rebuilds the rows with their usage badges, keeping the selection. Called on load and whenever
    // the certificates change.
    private void RebuildRows()
    {
        // The id is captured before Clear because the rows are rebuilt as new objects. If that
        // credential is gone after the rebuild, the selection becomes null.
        var selected = SelectedCredential?.Item.Id;
        Credentials.Clear();
        foreach (var credential in _credentials)
            Credentials.Add(new UsageRow<DnsCredential>(
                credential,
                UsageRow<DnsCredential>.Names(_certificates.Where(c => c.DnsCredentialId == credential.Id))));
        SelectedCredential = Credentials.FirstOrDefault(c => c.Item.Id == selected);
    }

    /// <summary>
    /// Falls back to the raw id when no loaded provider has that id, for example before the first
    /// load.
    /// </summary>
    public string ProviderName(string providerId) =>
        Providers.FirstOrDefault(p => p.Id == providerId)?.Name ?? providerId;

    [RelayCommand]
    private async Task CreateAsync()
    {
        if (SelectedProvider is null)
            return;

        IsBusy = true;
        try
        {
            // Every field is sent, so an optional field left blank goes out as an empty string. A
            // repeated Key would make ToDictionary throw, and that is reported by the catch below.
            var secrets = Fields.ToDictionary(f => f.Field.Key, f => f.Value);
            var created = await client.CreateCredentialAsync(
                new CreateDnsCredentialRequest(Name, SelectedProvider.Id, secrets));
            // This runs only after the agent accepted the request, so on failure the pasted values
            // stay for another try.
            foreach (var field in Fields)
                field.Value = ""; // don't keep secrets around on screen

            await LoadAsync();
            await onChanged();
            // Selection happens after the reload and onChanged so it finds the freshly built row
            // for the new id.
            SelectedCredential = Credentials.FirstOrDefault(c => c.Item.Id == created.Id);
            setStatus($"Saved credential '{created.Name}'. Click Test to check it.");
        }
        catch (Exception ex)
        {
            setStatus($"Couldn't save the credential: {ex.Message}");
            Dialogs.Error("Couldn't save the credential", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        var credential = SelectedCredential?.Item;
        if (credential is null)
            return;

        IsBusy = true;
        try
        {
            setStatus($"Testing '{credential.Name}'...");
            var result = await client.TestCredentialAsync(credential.Id);
            setStatus(result.Success ? $"Test passed: {result.Message}" : $"Test failed: {result.Message}");

            // The status line at the bottom is easy to miss; a failing credential would show up as
            // a confusing issuance error later, so surface the failure outright.
            if (!result.Success)
                Dialogs.Error($"Test of '{credential.Name}' failed", result.Message);
        }
        catch (Exception ex)
        {
            setStatus($"Test failed: {ex.Message}");
            Dialogs.Error($"Test of '{credential.Name}' failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedCredential is not { } usage)
            return;
        var credential = usage.Item;
        // The in-use check relies on the certificate list last given through SetCertificates.
        if (usage.IsUsed)
        {
            MessageBox.Show(usage.InUseMessage("credential", credential.Name, "DNS credential"),
                "Credential in use", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"Remove the DNS credential '{credential.Name}'? Elvofen deletes the stored secrets; nothing changes at the DNS provider.",
                "Remove credential", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Unlike create and test, removal does not set IsBusy.
        try
        {
            await client.DeleteCredentialAsync(credential.Id);
            await LoadAsync();
            await onChanged();
            setStatus("Credential removed.");
        }
        catch (Exception ex)
        {
            setStatus($"Couldn't remove the credential: {ex.Message}");
            Dialogs.Warning("Couldn't remove the credential", ex.Message);
        }
    }

    /// <summary>
    /// Generated hook for the SelectedProvider property, also run by the first assignment in
    /// LoadAsync. It replaces Fields entirely, so values typed for the previous provider are
    /// discarded.
    /// </summary>
    partial void OnSelectedProviderChanged(DnsProviderDefinition? value)
    {
        Fields.Clear();
        // A null provider leaves the field list empty.
        foreach (var field in value?.Fields ?? Array.Empty<DnsProviderField>())
            Fields.Add(new CredentialFieldViewModel(field));

        // A nice default name: "Cloudflare" for the first one, and it follows the provider as long
        // as you haven't typed your own name.
        if (string.IsNullOrWhiteSpace(Name) || Providers.Any(p => p.Name == Name))
            Name = value?.Name ?? "";
    }
}
