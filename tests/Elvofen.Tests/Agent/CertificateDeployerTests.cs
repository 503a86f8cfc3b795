/*
 * Tests CertificateDeployer's run over a certificate's deployment tasks. The Deployment helper
 * issues a self-signed ECDSA certificate and loads it through StoredCertificate. It also builds a
 * DeploymentContext whose password unprotector strips a "protected:" prefix and whose log collects
 * "level: message" lines. The tests write into a temporary folder that Dispose removes. They cover
 * task order and failure handling, the result when nothing is enabled, PEM and PFX exports with
 * path expansion and passwords, and running an external program that receives the certificate in
 * environment variables.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Elvofen.Acme;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elvofen.Tests.Agent;

/// <summary>A self-signed certificate as the agent stores it, and a deployer with a log.</summary>
internal static class Deployment
{
    /// <summary>
    /// The first domain becomes the CN and every domain becomes a SAN. An empty array would throw
    /// on domains[0]. The certificate is valid from a day ago to 90 days ahead.
    /// </summary>
    public static IssuedCertificate Issue(params string[] domains)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + domains[0], key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var domain in domains) names.AddDnsName(domain);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(90));
        return StoredCertificate.Load(certificate.Export(X509ContentType.Pfx));
    }

    public static (DeploymentContext Context, List<string> Log) Context(ManagedCertificate certificate, IssuedCertificate issued, string? previous = null)
    {
        var log = new List<string>();
        // The unprotector turns "protected:s3cret" into "s3cret", and each log entry is stored as,
        // for example, "Warning: Ignored failed ...".
        return (new DeploymentContext(certificate, issued, previous, null, p => p.Replace("protected:", ""),
            (level, message) => log.Add($"{level}: {message}")), log);
    }

    /// <summary>
    /// Uses the real IisService with a null logger and the system clock.
    /// </summary>
    public static CertificateDeployer Deployer() => new(new IisService(NullLogger<IisService>.Instance), TimeProvider.System);
}

public sealed class CertificateDeployerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("elvofen-deploy").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task Runs_enabled_tasks_in_order_continuing_or_stopping_on_failure_and_records_each_run()
    {
        // A regular file used as a parent folder makes any write beneath it fail, which gives a
        // dependable failure on any OS.
        var blocker = Path.Combine(_dir, "a-file");
        File.WriteAllText(blocker, "");
        var failing = Path.Combine(blocker, "x.pfx"); // a file can't be a folder
        var pem = new DeploymentTask { Kind = DeploymentTaskKind.ExportPem, Path = Path.Combine(_dir, "pem") };
        var ignored = new DeploymentTask { Kind = DeploymentTaskKind.ExportPfx, Path = failing, ContinueOnError = true, Name = "Ignored" };
        var disabled = new DeploymentTask { Kind = DeploymentTaskKind.ExportPfx, Path = Path.Combine(_dir, "off.pfx"), Enabled = false };
        var pfx = new DeploymentTask { Kind = DeploymentTaskKind.ExportPfx, Path = Path.Combine(_dir, "site.pfx") };
        var stopper = new DeploymentTask { Kind = DeploymentTaskKind.ExportPfx, Path = failing, Name = "Stopper" };
        var skipped = new DeploymentTask { Kind = DeploymentTaskKind.ExportPem, Path = Path.Combine(_dir, "later") };
        // In order: pem succeeds, ignored fails but continues, disabled is passed over, pfx
        // succeeds, stopper fails and halts the run, and skipped never runs.
        var certificate = new ManagedCertificate { Domains = ["www.example.com"], DeploymentTasks = [pem, ignored, disabled, pfx, stopper, skipped] };
        var (context, log) = Deployment.Context(certificate, Deployment.Issue("www.example.com"));

        var result = await Deployment.Deployer().DeployAsync(context, default);

        Assert.False(result.Succeeded);
        Assert.Equal(1, result.IgnoredFailures);
        // Only the ignored task counts toward IgnoredFailures, and the error names the task that
        // stopped the run.
        Assert.StartsWith("The task 'Stopper' failed: ", result.Error);
        // A disabled task keeps a null outcome, while an enabled task after the stopper is marked
        // Skipped.
        Assert.Equal(
            new DeploymentTaskOutcome?[] { DeploymentTaskOutcome.Succeeded, DeploymentTaskOutcome.FailedIgnored, null, DeploymentTaskOutcome.Succeeded, DeploymentTaskOutcome.Failed, DeploymentTaskOutcome.Skipped },
            certificate.DeploymentTasks.Select(t => t.LastOutcome));
        // Every enabled task gets a run time, the skipped one included; the disabled one gets
        // none.
        Assert.All(certificate.DeploymentTasks.Where(t => t.Enabled), t => Assert.NotNull(t.LastRunAt));
        Assert.Null(disabled.LastRunAt);
        Assert.True(File.Exists(pfx.Path));
        Assert.False(File.Exists(disabled.Path));
        // The skipped PEM task never created its folder.
        Assert.False(Directory.Exists(skipped.Path));
        Assert.Contains(log, l => l.StartsWith("Warning: Ignored failed"));
        Assert.Contains(log, l => l.StartsWith("Error: Stopper failed"));
    }

    [Fact]
    public async Task No_enabled_tasks_deploys_nothing()
    {
        var certificate = new ManagedCertificate { DeploymentTasks = [new() { Kind = DeploymentTaskKind.ExportPem, Path = _dir, Enabled = false }] };

        var result = await Deployment.Deployer().DeployAsync(Deployment.Context(certificate, Deployment.Issue("a.example.com")).Context, default);

        // Same, not Equal: with no enabled task the deployer returns the shared Nothing instance.
        Assert.Same(DeploymentResult.Nothing, result);
    }

    [Fact]
    public async Task Export_pem_writes_certificate_chain_fullchain_and_key()
    {
        // A marker issuer in ChainPem makes chain.pem distinguishable from cert.pem in the
        // asserts.
        var issued = Deployment.Issue("a.example.com") with { ChainPem = "-----BEGIN CERTIFICATE-----\nISSUER\n-----END CERTIFICATE-----\n" };
        var certificate = new ManagedCertificate { DeploymentTasks = [new() { Kind = DeploymentTaskKind.ExportPem, Path = Path.Combine(_dir, "pem") }] };

        Assert.True((await Deployment.Deployer().DeployAsync(Deployment.Context(certificate, issued).Context, default)).Succeeded);

        string Read(string name) => File.ReadAllText(Path.Combine(_dir, "pem", name));
        Assert.Equal(issued.CertificatePem, Read("cert.pem"));
        Assert.Equal(issued.ChainPem, Read("chain.pem"));
        // fullchain.pem is the certificate followed directly by the chain, with nothing between
        // them.
        Assert.Equal(issued.CertificatePem + issued.ChainPem, Read("fullchain.pem"));
        Assert.Equal(issued.PrivateKeyPem, Read("privkey.pem"));
    }

    [Fact]
    public async Task Export_pfx_expands_the_path_and_protects_the_file_with_the_stored_password()
    {
        // The variable lets the first task's %ELVOFEN_TEST_EXPORT% path be checked for expansion
        // into the temporary folder.
        Environment.SetEnvironmentVariable("ELVOFEN_TEST_EXPORT", _dir);
        var issued = Deployment.Issue("a.example.com");
        var certificate = new ManagedCertificate
        {
            DeploymentTasks =
            [
                new() { Kind = DeploymentTaskKind.ExportPfx, Path = Path.Combine("%ELVOFEN_TEST_EXPORT%", "open.pfx") },
                new() { Kind = DeploymentTaskKind.ExportPfx, Path = Path.Combine(_dir, "locked.pfx"), ProtectedPfxPassword = "protected:s3cret" },
            ]
        };

        Assert.True((await Deployment.Deployer().DeployAsync(Deployment.Context(certificate, issued).Context, default)).Succeeded);

        // Without a password, the exported file is byte for byte the stored PFX.
        Assert.Equal(issued.Pfx, File.ReadAllBytes(Path.Combine(_dir, "open.pfx")));
        var locked = File.ReadAllBytes(Path.Combine(_dir, "locked.pfx"));
        // The file opens with the unprotected password and still carries the private key.
        using var opened = X509CertificateLoader.LoadPkcs12(locked, "s3cret", X509KeyStorageFlags.EphemeralKeySet);
        Assert.Equal(issued.Thumbprint, opened.Thumbprint);
        Assert.True(opened.HasPrivateKey);
        // Opening the protected file without a password must fail.
        Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12(locked, null));
    }

    [Fact]
    public async Task Run_program_passes_the_certificate_in_variables_and_needs_exit_code_zero()
    {
        var output = Path.Combine(_dir, "vars.txt");
        // The first task writes the three variables to a file. The second writes to stderr and
        // exits with code 3, which must fail the deployment.
        var certificate = new ManagedCertificate
        {
            Name = "Site",
            Domains = ["a.example.com", "b.example.com"],
            DeploymentTasks =
            [
                new() { Kind = DeploymentTaskKind.RunProgram, Path = "/bin/sh", Arguments = $"-c \"echo $ELVOFEN_THUMBPRINT $ELVOFEN_DOMAINS $ELVOFEN_PREVIOUS_THUMBPRINT > '{output}'\"" },
                new() { Kind = DeploymentTaskKind.RunProgram, Path = "/bin/sh", Arguments = "-c \"echo broken >&2; exit 3\"" },
            ]
        };
        var issued = Deployment.Issue("a.example.com");

        var result = await Deployment.Deployer().DeployAsync(Deployment.Context(certificate, issued, previous: "OLD").Context, default);

        // The domains are joined by commas, and the previous thumbprint comes from the context.
        Assert.Equal($"{issued.Thumbprint} a.example.com,b.example.com OLD", File.ReadAllText(output).Trim());
        Assert.False(result.Succeeded);
        // The error carries both the exit code and the program's stderr text.
        Assert.Contains("exited with code 3. broken", result.Error);
    }
}
