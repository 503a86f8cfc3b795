// Stands in for IIS's Microsoft.Web.Administration: a site's bindings, read from and written to applicationHost.config.
using System.Collections;
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

[Flags]
public enum SslFlags { None = 0, Sni = 1 }

/// <summary>The &lt;binding&gt; elements of a site's &lt;bindings&gt;.</summary>
public sealed class BindingCollection(XElement site) : IEnumerable<Binding>
{
    public IEnumerator<Binding> GetEnumerator() =>
        (site.Element("bindings")?.Elements("binding") ?? []).Select(e => new Binding(e)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Adds an https binding for the certificate with this hash in the given LocalMachine store.</summary>
    public Binding Add(string bindingInformation, byte[] certificateHash, string certificateStoreName, SslFlags sslFlags)
    {
        var bindings = site.Element("bindings");
        if (bindings is null)
        {
            bindings = new XElement("bindings");
            site.Add(bindings);
        }

        var element = new XElement("binding",
            new XAttribute("protocol", "https"),
            new XAttribute("bindingInformation", bindingInformation),
            new XAttribute("certificateHash", Convert.ToHexString(certificateHash)),
            new XAttribute("certificateStoreName", certificateStoreName),
            new XAttribute("sslFlags", ((int)sslFlags).ToString(CultureInfo.InvariantCulture)));
        bindings.Add(element);
        return new Binding(element);
    }

    public void Remove(Binding binding) => binding.Element.Remove();
}

/// <summary>A &lt;binding&gt; element.</summary>
public sealed class Binding
{
    internal Binding(XElement element) => Element = element;

    internal XElement Element { get; }

    public string Protocol => (string?)Element.Attribute("protocol") ?? "";

    /// <summary>"ip:port:host", for example "*:443:www.example.com".</summary>
    public string BindingInformation => (string?)Element.Attribute("bindingInformation") ?? "";

    /// <summary>The host part of <see cref="BindingInformation"/>, empty when the binding has none.</summary>
    public string Host => BindingInformation.Split(':') is { Length: > 2 } parts ? parts[2] : "";

    /// <summary>The certificate's SHA-1 hash, empty when the binding has no certificate.</summary>
    public byte[] CertificateHash => Element.Attribute("certificateHash") is { Value.Length: > 0 } hash ? Convert.FromHexString(hash.Value) : [];

    /// <summary>Written as a number; names such as "Sni" are read as well.</summary>
    public SslFlags SslFlags => Enum.TryParse((string?)Element.Attribute("sslFlags"), true, out SslFlags flags) ? flags : SslFlags.None;
}
