/*
 * Seeds an IIS configuration file with two sites, runs an IIS bindings deployment for a new
 * certificate against site 1, and checks the outcome through IisService and the raw XML. The
 * constructor rewrites the file before each test and Dispose deletes it, so every test starts from
 * the same two sites.
 */
using System.Xml.Linq;
using Elvofen.Agent.Iis;
using Elvofen.Core.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elvofen.Tests.Agent;

/// <summary>
/// Every test that touches IIS's configuration file, which sits at a fixed path under the
/// working directory, runs in this one collection.
/// </summary>
[CollectionDefinition("IIS", DisableParallelization = true)]
public sealed class IisCollection;

/// <summary>
/// All classes in the "IIS" collection run one after another, since they write and delete the same
/// file.
/// </summary>
[Collection("IIS")]
public sealed class IisDeploymentTests : IDisposable
{
    /// <summary>
    /// When the System folder path is empty, this path is relative and resolves under the working
    /// directory.
    /// </summary>
    private static readonly string Config = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");

    /// <summary>
    /// Thumbprint on the seeded https binding of site 1, passed to Deployment.Context as the
    /// certificate being replaced.
    /// </summary>
    private const string Previous = "AA11BB22CC33DD44EE55FF6677889900AABBCCDD";

    public IisDeploymentTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Config))!);
        // Site 1's https binding has sslFlags 1 (SNI) and its physical path holds an environment
        // variable; site 2 has autostart off and a binding with another hash, so the test can show
        // that site is left alone.
        new XDocument(new XElement("configuration", new XElement("system.applicationHost", new XElement("sites",
            new XElement("site", new XAttribute("name", "Default Web Site"), new XAttribute("id", "1"),
                new XElement("application", new XAttribute("path", "/"),
                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", "%ELVOFEN_TEST_WWWROOT%/site"))),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:80:www.example.com")),
                    new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", "*:443:www.example.com"),
                        new XAttribute("certificateHash", Previous), new XAttribute("certificateStoreName", "My"), new XAttribute("sslFlags", "1")))),
            new XElement("site", new XAttribute("name", "Other"), new XAttribute("id", "2"), new XAttribute("serverAutoStart", "false"),
                new XElement("bindings",
                    new XElement("binding", new XAttribute("protocol", "https"), new XAttribute("bindingInformation", "*:443:other.example.com"),
                        new XAttribute("certificateHash", "0011"), new XAttribute("sslFlags", "0")))))))).Save(Config);
    }

    public void Dispose() => File.Delete(Config);

    [Fact]
    public async Task Iis_bindings_task_updates_the_previous_certificate_and_adds_bindings_on_the_certificates_site()
    {
        Environment.SetEnvironmentVariable("ELVOFEN_TEST_WWWROOT", "/srv");
        var issued = Deployment.Issue("www.example.com", "shop.example.com");
        var certificate = new ManagedCertificate
        {
            Domains = ["www.example.com", "shop.example.com"],
            IisSiteId = 1,
            DeploymentTasks = [new() { Kind = DeploymentTaskKind.IisBindings, StoreName = "WebHosting", IisMode = IisDeploymentMode.AddOrUpdateSiteBindings }],
        };
        var (context, log) = Deployment.Context(certificate, issued, Previous);

        var result = await Deployment.Deployer().DeployAsync(context, default);

        Assert.True(result.Succeeded, result.Error);
        // shop.example.com is the only domain without a binding, so it is the one added.
        Assert.Contains(log, l => l.Contains("Added https binding *:443:shop.example.com (SNI) to 'Default Web Site'"));
        var sites = new IisService(NullLogger<IisService>.Instance).GetSites();
        var site = Assert.Single(sites, s => s.Id == 1);
        // The variable, set to /srv above, is expanded when the sites are read.
        Assert.Equal("/srv/site", site.PhysicalPath);
        Assert.Equal("Stopped", sites.Single(s => s.Id == 2).State);
        // The www https binding now carries the new thumbprint, and the http binding keeps none.
        // Ordinal order sorts shop before www, and ":443" before ":80".
        Assert.Equal(
            new (string, string?, bool)[] { ("*:443:shop.example.com", issued.Thumbprint, true), ("*:443:www.example.com", issued.Thumbprint, true), ("*:80:www.example.com", null, false) },
            site.Bindings.Select(b => (b.BindingInformation, b.CertificateThumbprint, b.Sni)).OrderBy(b => b.BindingInformation, StringComparer.Ordinal));
        // The seeded store "My" must give way to the task's StoreName on every binding that holds
        // the new hash.
        Assert.All(XDocument.Load(Config).Descendants("binding").Where(b => (string?)b.Attribute("certificateHash") == issued.Thumbprint),
            b => Assert.Equal("WebHosting", (string?)b.Attribute("certificateStoreName")));
        Assert.Equal("0011", sites.Single(s => s.Id == 2).Bindings.Single().CertificateThumbprint);
    }
}
