/*
 * End-to-end tests drive each agent endpoint through AgentClient, and use the fixture's raw
 * HttpClient on the same pipe for calls the client lacks. They share the fixture's pebble account
 * and script DNS credential. New builds a certificate whose name is also the first label of its
 * elvofen.test domain, and Step builds a deployment task. SaveAsync saves a certificate and
 * records its id for cleanup, and IssueAsync saves and then renews it, failing the test with the
 * agent's error. DisposeAsync deletes the recorded certificates after each test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using Elvofen.Core.Api;
using Elvofen.Core.Management;
using Elvofen.Core.Models;

namespace Elvofen.Tests.Agent.EndToEnd;

/// <summary>
/// Each agent job through AgentClient, against the agent started as README starts it, with
/// pebble as the CA. Every test removes the certificates it saved.
/// </summary>
[Collection(AgentCollection.Name)]
public sealed class AgentApiTests(AgentFixture agent) : IAsyncLifetime
{
    /// <summary>
    /// Ids of certificates saved through SaveAsync; xUnit creates the class once per test, so this
    /// holds only the current test's certificates.
    /// </summary>
    private readonly List<Guid> _saved = [];

    private AgentClient Client => agent.Client;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Runs after every test and removes what SaveAsync recorded, so later tests start without
        // those certificates.
        foreach (var id in _saved)
            await Client.DeleteCertificateAsync(id);
    }

    [Fact]
    public async Task Info_and_certificate_authorities()
    {
        var info = await Client.GetInfoAsync();
        Assert.Equal(Environment.MachineName, info.MachineName);
        Assert.Equal("data", Path.GetFileName(info.DataDirectory));
        // Let's Encrypt must appear among the built-in authorities next to any custom ones.
        Assert.Contains(await Client.GetCertificateAuthoritiesAsync(), ca => ca.Id == KnownCertificateAuthorities.LetsEncrypt);

        // The directory-info endpoint has no AgentClient method, so it is called over the raw pipe
        // client with the same JSON options.
        var directory = await agent.Http.GetFromJsonAsync<CertificateAuthorityInfo>(
            "api/cas/info?directoryUrl=" + Uri.EscapeDataString(AgentFixture.PebbleDirectory), AgentClient.JsonOptions);
        // Pebble's terms of service come back as a data: URL, and it requires no external account
        // binding.
        Assert.StartsWith("data:text/plain,", directory!.TermsOfServiceUrl);
        Assert.False(directory.ExternalAccountRequired);
    }

    [Fact]
    public async Task Account_is_registered_at_a_custom_directory_listed_and_kept_while_a_certificate_uses_it()
    {
        // A plain http directory URL is refused, with a message that mentions https.
        var http = await Assert.ThrowsAsync<AgentApiException>(() =>
            Client.CreateAccountAsync(new("custom", false, "", true, "http://localhost:14000/dir")));
        Assert.Contains("https", http.Message);

        // Registering at pebble returns an account URI under its /my-account/ path.
        var account = await Client.CreateAccountAsync(new("custom", false, "admin@example.com", true, AgentFixture.PebbleDirectory));
        Assert.StartsWith("https://localhost:14000/my-account/", account.AccountUri);
        Assert.Contains(await Client.GetAccountsAsync(), a => a.Id == account.Id);

        var certificate = await SaveAsync(New("uses-account", c => c.AcmeAccountId = account.Id));
        // An account that a certificate uses can't be deleted; the refusal names that certificate.
        var refused = await Assert.ThrowsAsync<AgentApiException>(() => Client.DeleteAccountAsync(account.Id));
        Assert.Contains("'uses-account'", refused.Message);

        // The account can only be deleted once the certificate that uses it is gone.
        await Client.DeleteCertificateAsync(certificate.Id);
        await Client.DeleteAccountAsync(account.Id);
        Assert.DoesNotContain(await Client.GetAccountsAsync(), a => a.Id == account.Id);
    }

    [Fact]
    public async Task Script_dns_credential_is_checked_saved_tested_and_removed()
    {
        Assert.Contains(await Client.GetDnsProvidersAsync(), p => p.Id == "script");
        // A script credential with no values is refused.
        await Assert.ThrowsAsync<AgentApiException>(() => Client.CreateCredentialAsync(new("no script", "script", [])));

        // The fixture writes set-txt.ps1 and clear-txt.ps1 into its work folder and saves them as
        // the credential's values.
        var credential = await agent.CreateScriptCredentialAsync("scripts");
        Assert.Contains(await Client.GetCredentialsAsync(), c => c.Id == credential.Id);
        // The values stay in the agent.
        Assert.DoesNotContain("set-txt.ps1", await agent.Http.GetStringAsync("api/credentials"));
        // The test call runs against the stored values, not anything the client sends.
        Assert.True((await Client.TestCredentialAsync(credential.Id)).Success);

        var certificate = await SaveAsync(New("uses-credential", c =>
        {
            c.ChallengeType = ChallengeType.Dns01;
            c.DnsCredentialId = credential.Id;
        }));
        // A credential that a dns-01 certificate uses can't be deleted.
        await Assert.ThrowsAsync<AgentApiException>(() => Client.DeleteCredentialAsync(credential.Id));

        await Client.DeleteCertificateAsync(certificate.Id);
        await Client.DeleteCredentialAsync(credential.Id);
        Assert.DoesNotContain(await Client.GetCredentialsAsync(), c => c.Id == credential.Id);
    }

    [Fact]
    public async Task Certificates_are_checked_saved_listed_got_and_removed()
    {
        // A wildcard with the default challenge type is refused, and the message points to dns-01.
        var wildcard = await Assert.ThrowsAsync<AgentApiException>(() => Client.SaveCertificateAsync(New("wild", c => c.Domains = ["*.elvofen.test"])));
        Assert.Contains("dns-01", wildcard.Message);

        // The two domains differ only in case and a trailing dot, so they must be normalized to
        // one entry.
        var certificate = await SaveAsync(New("saved", c => c.Domains = ["Saved.Elvofen.Test.", "saved.elvofen.test"]));
        Assert.Contains(await Client.GetCertificatesAsync(), c => c.Id == certificate.Id);
        // Read back over the raw pipe to see what the agent stored, not what the save call
        // returned.
        var stored = await agent.Http.GetFromJsonAsync<ManagedCertificate>($"api/certificates/{certificate.Id}", AgentClient.JsonOptions);
        Assert.Equal(["saved.elvofen.test"], stored!.Domains);
        // Nothing was issued yet, so there is nothing to deploy.
        await Assert.ThrowsAsync<AgentApiException>(() => Client.DeployAsync(certificate.Id));

        await Client.DeleteCertificateAsync(certificate.Id);
        // Once deleted, the certificate endpoint answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await agent.Http.GetAsync($"api/certificates/{certificate.Id}")).StatusCode);
    }

    [Fact]
    public async Task The_free_plan_refuses_the_26th_certificate_but_edits_go_on()
    {
        // Counts certificates that already exist, then fills up to FreePlan.CertificatesPerServer;
        // every one is recorded for cleanup.
        for (var count = (await Client.GetCertificatesAsync()).Count; count < FreePlan.CertificatesPerServer; count++)
            await SaveAsync(New($"fill-{count}"));

        // One more new certificate is refused with a message naming the 25-certificate limit.
        var refused = await Assert.ThrowsAsync<AgentApiException>(() => Client.SaveCertificateAsync(New("26th")));
        Assert.Contains("25 certificates", refused.Message);
        // Reusing the id of the last saved certificate makes this an edit, which the limit does
        // not block.
        var edited = New("edited", c => c.Id = _saved[^1]);
        Assert.Equal("edited", (await Client.SaveCertificateAsync(edited)).Name);
    }

    [Fact]
    public async Task Issues_over_http01_through_the_built_in_listener_and_deploys_pem_files_and_a_powershell_script()
    {
        var pem = Path.Combine(agent.Work, "site1-pem");
        var ran = Path.Combine(agent.Work, "site1-powershell.txt");
        // The script writes the ELVOFEN_THUMBPRINT variable the agent sets for deployment tasks
        // into the file named by -Out.
        var script = agent.Write("deploy.ps1", "param([string]$Out) Set-Content -Path $Out -Value $env:ELVOFEN_THUMBPRINT");

        var issued = await IssueAsync(New("site1",
            tasks: [Step(DeploymentTaskKind.ExportPem, pem), Step(DeploymentTaskKind.PowerShell, script, $"-Out {ran}")]));

        // ExportPem writes cert.pem and privkey.pem into the folder; loading the pair must give
        // the issued thumbprint.
        using var exported = X509Certificate2.CreateFromPemFile(Path.Combine(pem, "cert.pem"), Path.Combine(pem, "privkey.pem"));
        Assert.Equal(issued.Thumbprint, exported.Thumbprint);
        Assert.Equal(issued.Thumbprint, File.ReadAllText(ran).Trim());
        Assert.All(issued.DeploymentTasks, t => Assert.Equal(DeploymentTaskOutcome.Succeeded, t.LastOutcome));
        // A successful issue schedules the next renewal in the future.
        Assert.True(issued.NextRenewalDue > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task Issues_over_http01_through_a_webroot_and_exports_a_pfx()
    {
        // In webroot mode the agent writes token files here, and ServeWebroot serves them on
        // pebble's http-01 port only for the length of the using block.
        var webroot = Directory.CreateDirectory(Path.Combine(agent.Work, "webroot")).FullName;
        var pfx = Path.Combine(agent.Work, "site2.pfx");

        ManagedCertificate issued;
        using (AgentFixture.ServeWebroot(webroot))
        {
            issued = await IssueAsync(New("site2", c =>
            {
                c.HttpChallengeMode = HttpChallengeMode.Webroot;
                c.WebrootPath = webroot;
            }, [Step(DeploymentTaskKind.ExportPfx, pfx)]));
        }

        // The PFX is loaded with no password.
        using var exported = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
        Assert.Equal(issued.Thumbprint, exported.Thumbprint);
        // The token files are gone again.
        Assert.Equal(["web.config"], Directory.GetFiles(Path.Combine(webroot, ".well-known", "acme-challenge")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Issues_a_wildcard_over_dns01_through_the_script_credential_and_runs_a_program()
    {
        var ran = Path.Combine(agent.Work, "site3-program.txt");

        var issued = await IssueAsync(New("site3", c =>
        {
            // The wildcard needs dns-01; both names are answered through the fixture credential's
            // scripts, which post to challtestsrv.
            c.Domains = ["site3.elvofen.test", "*.site3.elvofen.test"];
            c.ChallengeType = ChallengeType.Dns01;
            c.DnsCredentialId = agent.Credential.Id;
        }, [Step(DeploymentTaskKind.RunProgram, "/bin/sh", $"-c \"echo $ELVOFEN_THUMBPRINT > {ran}\"")]));

        Assert.Equal(issued.Thumbprint, File.ReadAllText(ran).Trim());
    }

    [Fact]
    public async Task Deploy_again_runs_the_tasks_for_the_stored_certificate_and_the_log_shows_it_first()
    {
        // The program appends with '>>', so the issue and the redeploy each add one line.
        var ran = Path.Combine(agent.Work, "site4-runs.txt");
        var issued = await IssueAsync(New("site4",
            tasks: [Step(DeploymentTaskKind.RunProgram, "/bin/sh", $"-c \"echo $ELVOFEN_THUMBPRINT >> {ran}\"")]));

        // Deploy runs the stored certificate's tasks again without issuing a new one, hence the
        // same thumbprint twice.
        var again = await Client.DeployAsync(issued.Id);

        Assert.True(again.Success, again.Error);
        Assert.Equal([issued.Thumbprint!, issued.Thumbprint!], File.ReadAllLines(ran));
        // The redeploy must move the task's LastRunAt past the time recorded at issue.
        Assert.True(again.Certificate!.DeploymentTasks[0].LastRunAt > issued.DeploymentTasks[0].LastRunAt);
        var log = await Client.GetLogAsync(issued.Id);
        // The log comes newest first, with ties on timestamp ordered by descending Id.
        Assert.Equal(log.OrderByDescending(e => e.Timestamp).ThenByDescending(e => e.Id), log);
        // The redeploy entry must come before the 'Certificate issued' entry, that is, be newer.
        Assert.Contains(log.TakeWhile(e => !e.Message.StartsWith("Certificate issued")), e => e.Message.StartsWith("Running the deployment tasks again"));
        // The take parameter caps how many entries are returned.
        Assert.Equal(2, (await Client.GetLogAsync(issued.Id, take: 2)).Count);
    }

    [Fact]
    public async Task An_iis_bindings_task_binds_the_certificate_on_the_site()
    {
        // The test machine is expected to have exactly the one default IIS site, id 1.
        var site = Assert.Single((await Client.GetIisSitesAsync()).Sites);
        Assert.Equal((1L, "Default Web Site"), (site.Id, site.Name));

        // AddOrUpdateSiteBindings on site 1 has to add a binding for site5.elvofen.test, which no
        // site has yet.
        var issued = await IssueAsync(New("site5",
            tasks: [new() { Kind = DeploymentTaskKind.IisBindings, IisMode = IisDeploymentMode.AddOrUpdateSiteBindings, IisSiteId = 1 }]));

        var sites = await Client.GetIisSitesAsync();
        var binding = Assert.Single(sites.Sites[0].Bindings, b => b.Host == "site5.elvofen.test");
        // The added binding is https on port 443 with the issued certificate.
        Assert.Equal(("https", 443, issued.Thumbprint), (binding.Protocol, binding.Port, binding.CertificateThumbprint));
    }

    [Fact]
    public async Task Management_enrolls_with_the_token_reports_and_disconnects()
    {
        // A wrong enrollment token is refused.
        await Assert.ThrowsAsync<AgentApiException>(() => Client.EnrollAsync(new("not the token")));

        var enrolled = await Client.EnrollAsync(new(AgentFixture.EnrollmentToken));
        Assert.True(enrolled.IsEnrolled);
        Assert.Equal(("Stand-in organization", "Free", 25), (enrolled.OrganizationName, enrolled.Plan, enrolled.CertificateLimit));

        var reported = await Client.ReportNowAsync();
        Assert.Null(reported.LastError);
        // Reporting now must succeed and move the report time no earlier than enrollment's.
        Assert.True(reported.LastReportAt >= enrolled.LastReportAt);

        await Client.UnenrollAsync();
        // After unenrolling, the status reads not enrolled.
        Assert.False((await Client.GetManagementStatusAsync()).IsEnrolled);
    }

    [Fact]
    public async Task Updates_list_the_releases_newer_than_the_agent()
    {
        var checkedNow = await Client.CheckForUpdateAsync();

        Assert.True(checkedNow.IsUpdateAvailable);
        // Only releases newer than the agent are listed, newest first, and the newest is the
        // latest version.
        Assert.Equal(["1.2.0", "1.1.0"], checkedNow.NewReleases.Select(r => r.Version));
        Assert.Equal("1.2.0", checkedNow.LatestVersion);
        // The stored status keeps a check time at least as recent as this check.
        Assert.True((await Client.GetUpdateStatusAsync()).CheckedAt >= checkedNow.CheckedAt);
    }

    private ManagedCertificate New(string name, Action<ManagedCertificate>? setup = null, List<DeploymentTask>? tasks = null)
    {
        var certificate = new ManagedCertificate
        {
            Name = name,
            Domains = [$"{name}.elvofen.test"],
            AcmeAccountId = agent.Account.Id,
            DeploymentTasks = tasks ?? [],
        };
        // Setup runs after the defaults, so a test can override domains, account, challenge or
        // tasks.
        setup?.Invoke(certificate);
        return certificate;
    }

    private static DeploymentTask Step(DeploymentTaskKind kind, string path, string? arguments = null) =>
        new() { Kind = kind, Path = path, Arguments = arguments };

    private async Task<ManagedCertificate> SaveAsync(ManagedCertificate certificate)
    {
        // The agent's returned copy carries the id that gets recorded for cleanup.
        var saved = await Client.SaveCertificateAsync(certificate);
        _saved.Add(saved.Id);
        return saved;
    }

    private async Task<ManagedCertificate> IssueAsync(ManagedCertificate certificate)
    {
        await SaveAsync(certificate);
        // Renewing a certificate that was never issued performs the first issuance; on failure the
        // agent's error becomes the assertion message.
        var result = await Client.RenewAsync(certificate.Id);
        Assert.True(result.Success, result.Error);
        return result.Certificate!;
    }
}
