// Stands in for IIS's Microsoft.Web.Administration: sites and their root applications, read from applicationHost.config.
using System.Collections;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public enum ObjectState { Started = 1, Stopped = 3 }

public sealed class SiteCollection(IReadOnlyList<Site> sites) : IEnumerable<Site>
{
    public IEnumerator<Site> GetEnumerator() => sites.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A &lt;site&gt; element.</summary>
public sealed class Site
{
    private readonly XElement _element;

    internal Site(XElement element)
    {
        _element = element;
        Bindings = new BindingCollection(element);
    }

    public long Id => long.Parse((string?)_element.Attribute("id") ?? "0", CultureInfo.InvariantCulture);

    public string Name => (string?)_element.Attribute("name") ?? "";

    /// <summary>
    /// The configuration holds no run state; a site set not to start with the server counts as
    /// stopped, every other one as started.
    /// </summary>
    public ObjectState State => string.Equals((string?)_element.Attribute("serverAutoStart"), "false", StringComparison.OrdinalIgnoreCase)
        ? ObjectState.Stopped
        : ObjectState.Started;

    public ApplicationCollection Applications => new(_element);

    public BindingCollection Bindings { get; }
}

public sealed class ApplicationCollection(XElement site)
{
    /// <summary>The application at this path, or null when the site has none there.</summary>
    public Application? this[string path] =>
        site.Elements("application").Where(a => (string?)a.Attribute("path") == path).Select(a => new Application(a)).FirstOrDefault();
}

/// <summary>An &lt;application&gt; element.</summary>
public sealed class Application(XElement element)
{
    public VirtualDirectoryCollection VirtualDirectories => new(element);
}

public sealed class VirtualDirectoryCollection(XElement application)
{
    /// <summary>The virtual directory at this path, or null when the application has none there.</summary>
    public VirtualDirectory? this[string path] =>
        application.Elements("virtualDirectory").Where(v => (string?)v.Attribute("path") == path).Select(v => new VirtualDirectory(v)).FirstOrDefault();
}

/// <summary>A &lt;virtualDirectory&gt; element.</summary>
public sealed class VirtualDirectory(XElement element)
{
    /// <summary>As written in the file, environment variables unexpanded.</summary>
    public string? PhysicalPath => (string?)element.Attribute("physicalPath");
}
