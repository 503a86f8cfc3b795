/*
 * Turns an UpdateStatus into display data for an update notice. The constructor maps each new
 * release to a ReleaseItem with a local date, and the title and subtitle read versions from the
 * status. Two commands open the status's download and changes links through Open.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Elvofen.Core.Api;

namespace Elvofen.Desktop.ViewModels;

public sealed record ReleaseItem(string Header, string Date, IReadOnlyList<string> Changes)
{
    public bool HasNoChanges => Changes.Count == 0;
}

public sealed partial class UpdateViewModel
{
    private readonly UpdateStatus _status;

    public UpdateViewModel(UpdateStatus status)
    {
        _status = status;
        Releases = _status.NewReleases
            .Select(r => new ReleaseItem(
                Header: $"Version {r.Version}",
                Date: r.PublishedAt.ToLocalTime().ToString("yyyy-MM-dd"),
                Changes: r.Changes))
            .ToList();
    }

    public string Title => $"Elvofen {_status.LatestVersion} is available";

    /// <summary>
    /// With 3 new releases this shows "the 3 versions since"; with one or none it shows the short
    /// text.
    /// </summary>
    public string Subtitle => _status.NewReleases.Count > 1
        ? $"This server runs {_status.CurrentVersion}. Here's what changed in the {_status.NewReleases.Count} versions since."
        : $"This server runs {_status.CurrentVersion}. Here's what changed.";

    public IReadOnlyList<ReleaseItem> Releases { get; }

    [RelayCommand]
    private void Download() => Open(_status.DownloadUrl);

    [RelayCommand]
    private void ViewInBrowser() => Open(_status.ChangesUrl);

    /// <summary>
    /// Opens a link in the user's browser. The link comes from the update server's
    /// own response, so only plain web links are accepted.
    /// </summary>
    private static void Open(string url)
    {
        // Only https links pass, plus http links to loopback hosts. Anything else, including text
        // that doesn't parse, is ignored without any message.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            // UseShellExecute hands the URL to the system's default handler.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
