/*
 * Answers http-01 challenges by writing each token's key authorization to a file under
 * .well-known/acme-challenge in a web root that another server already serves, then deleting that
 * file on cleanup. A web.config is written into the same folder on first use and kept, so later
 * challenges reuse it and cleanup never removes it.
 */
namespace Elvofen.Agent.Challenges;

using Elvofen.Acme;
using Elvofen.Agent.Dns;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;

/// <summary>
/// Writes the challenge response into a web root that's already served on
/// port 80, for boxes running IIS or Apache or anything else.
/// </summary>
public sealed class WebrootHttpChallengeResponder : IChallengeResponder
{
    // Lets IIS serve the extensionless token file as plain text. Harmless on Apache.
    private const string WebConfig = """
        <?xml version="1.0" encoding="UTF-8"?>
        <configuration>
          <system.webServer>
            <staticContent>
              <remove fileExtension="." />
              <mimeMap fileExtension="." mimeType="text/plain" />
              <mimeMap fileExtension=".*" mimeType="text/plain" />
            </staticContent>
            <handlers>
              <clear />
              <add name="StaticFile" path="*" verb="*" modules="StaticFileModule" resourceType="Either" requireAccess="Read" />
            </handlers>
          </system.webServer>
        </configuration>
        """;

    private readonly string _webroot;

    public WebrootHttpChallengeResponder(string webroot)
    {
        _webroot = webroot;
    }

    public ChallengeType Type => ChallengeType.Http01;

    private string Directory => Path.Combine(_webroot, ".well-known", "acme-challenge");

    public async Task PrepareAsync(PendingChallenge challenge, CancellationToken ct)
    {
        // CreateDirectory does nothing when the folders exist, so repeated challenges reuse the
        // same tree.
        System.IO.Directory.CreateDirectory(Directory);
        string webConfig = Path.Combine(Directory, "web.config");
        // An existing web.config, including one already placed there by the site's owner, is never
        // overwritten.
        if (!File.Exists(webConfig))
        {
            await File.WriteAllTextAsync(webConfig, WebConfig, ct).ConfigureAwait(false);
        }
        // The file is named by the raw token and holds only the key authorization, written as
        // UTF-8 without a BOM or trailing newline.
        await File.WriteAllTextAsync(Path.Combine(Directory, challenge.Token), challenge.KeyAuthorization, ct).ConfigureAwait(false);
    }

    public Task CleanupAsync(PendingChallenge challenge, CancellationToken ct)
    {
        string tokenFile = Path.Combine(Directory, challenge.Token);
        // A file that is already gone is not an error. The directories and web.config stay in
        // place.
        if (File.Exists(tokenFile))
        {
            File.Delete(tokenFile);
        }
        return Task.CompletedTask;
    }
}
