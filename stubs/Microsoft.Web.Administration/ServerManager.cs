// Stands in for IIS's Microsoft.Web.Administration: ServerManager over the applicationHost.config file.
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

/// <summary>
/// IIS's configuration as read from applicationHost.config. Changes stay in memory until
/// <see cref="CommitChanges"/> writes the whole file back.
/// </summary>
public sealed class ServerManager : IDisposable
{
    /// <summary>Where IIS keeps its configuration; on Linux SpecialFolder.System is empty, so this is relative to the working directory.</summary>
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");

    private readonly XDocument _document;

    public ServerManager()
    {
        _document = XDocument.Load(ConfigPath);
        var sites = _document.Root?.Element("system.applicationHost")?.Element("sites");
        Sites = new SiteCollection(sites?.Elements("site").Select(e => new Site(e)).ToList() ?? []);
    }

    public SiteCollection Sites { get; }

    public void CommitChanges() => _document.Save(ConfigPath);

    public void Dispose()
    {
    }
}
