// Stands in for the Certes library's account, order, authorization and challenge contexts (RFC 8555).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Certes.Acme.Resource;

namespace Certes.Acme;

public interface IAccountContext
{
    Uri Location { get; }
}

public interface IOrderContext
{
    Task<IEnumerable<IAuthorizationContext>> Authorizations();

    /// <summary>
    /// Finalize with a CSR for the order's identifiers, poll the order up to <paramref name="retryCount"/> times,
    /// and download the chain, or the alternate chain whose top issuer's common name is <paramref name="preferredChain"/>.
    /// </summary>
    Task<CertificateChain> Generate(CsrInfo csr, IKey key, string? preferredChain = null, int retryCount = 1);
}

/// <summary>
/// Http, Dns and TlsAlpn are members of this interface in the stub, whereas in Certes they are
/// extension methods that pick from the authorization's Challenges list, which this stub does not
/// expose.
/// </summary>
public interface IAuthorizationContext
{
    Task<Authorization> Resource();

    Task<IChallengeContext?> Http();

    Task<IChallengeContext?> Dns();

    Task<IChallengeContext?> TlsAlpn();
}

public interface IChallengeContext
{
    string Token { get; }

    string KeyAuthz { get; }

    Task<Challenge> Validate();

    Task<Challenge> Resource();
}

internal sealed record AccountContext(Uri Location) : IAccountContext;

internal sealed class OrderContext(AcmeContext context, Uri location) : IOrderContext
{
    public async Task<IEnumerable<IAuthorizationContext>> Authorizations() =>
        (await context.Post<Order>(location, null).ConfigureAwait(false)).Authorizations
            .Select(url => (IAuthorizationContext)new AuthorizationContext(context, url)).ToList();

    public async Task<CertificateChain> Generate(CsrInfo csr, IKey key, string? preferredChain = null, int retryCount = 1)
    {
        var order = await context.Post<Order>(location, null).ConfigureAwait(false);
        var retryAfter = TimeSpan.FromSeconds(1);
        if (order.Status == "ready")
        {
            using var response = await context.Post(order.Finalize, new { csr = Key.B64(Csr(csr, (Key)key, order.Identifiers)) })
                .ConfigureAwait(false);
            order = await AcmeContext.Parse<Order>(response).ConfigureAwait(false);
            retryAfter = AcmeContext.RetryAfter(response) ?? retryAfter;
        }

        for (var attempt = 0; order.Status != "valid"; attempt++)
        {
            if (order.Status != "processing" || attempt >= retryCount)
            {
                throw new AcmeRequestException($"The order is {order.Status}.", order.Error);
            }
            await Task.Delay(retryAfter).ConfigureAwait(false);
            using var response = await context.Post(location, null).ConfigureAwait(false);
            order = await AcmeContext.Parse<Order>(response).ConfigureAwait(false);
            retryAfter = AcmeContext.RetryAfter(response) ?? retryAfter;
        }

        var (chain, alternates) = await Download(order.Certificate!).ConfigureAwait(false);
        if (preferredChain is not null && TopIssuer(chain) != preferredChain)
        {
            foreach (var url in alternates)
            {
                var (alternate, _) = await Download(url).ConfigureAwait(false);
                if (TopIssuer(alternate) == preferredChain)
                {
                    chain = alternate;
                    break;
                }
            }
        }
        return new CertificateChain(chain[0], chain.Skip(1).ToList());
    }

    private static byte[] Csr(CsrInfo info, Key key, List<Identifier> identifiers)
    {
        var subject = new X500DistinguishedNameBuilder();
        if (info.CommonName is not null)
        {
            subject.AddCommonName(info.CommonName);
        }
        var names = new SubjectAlternativeNameBuilder();
        foreach (var identifier in identifiers)
        {
            if (identifier.Type == "ip")
            {
                names.AddIpAddress(System.Net.IPAddress.Parse(identifier.Value));
            }
            else
            {
                names.AddDnsName(identifier.Value);
            }
        }
        var request = key.Algorithm is RSA rsa
            ? new CertificateRequest(subject.Build(), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(subject.Build(), (ECDsa)key.Algorithm, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSigningRequest();
    }

    /// <summary>The PEM chain at <paramref name="url"/> and its alternates (Link rel="alternate").</summary>
    private async Task<(List<CertificateContent> Chain, List<Uri> Alternates)> Download(Uri url)
    {
        using var response = await context.Post(url, null).ConfigureAwait(false);
        var pem = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var alternates = response.Headers.TryGetValues("Link", out var links)
            ? links.Select(link => Regex.Match(link, "^\\s*<([^>]+)>.*rel=\"?alternate\"?"))
                .Where(m => m.Success).Select(m => new Uri(url, m.Groups[1].Value)).ToList()
            : [];
        var chain = new List<CertificateContent>();
        for (var rest = pem; PemEncoding.TryFind(rest, out var fields); rest = rest[fields.Location.End..])
        {
            chain.Add(new CertificateContent(Convert.FromBase64String(rest[fields.Base64Data])));
        }
        return (chain, alternates);
    }

    private static string TopIssuer(List<CertificateContent> chain)
    {
        using var top = X509CertificateLoader.LoadCertificate(chain[^1].ToDer());
        return top.GetNameInfo(X509NameType.SimpleName, forIssuer: true);
    }
}

internal sealed class AuthorizationContext(AcmeContext context, Uri location) : IAuthorizationContext
{
    public Task<Authorization> Resource() => context.Post<Authorization>(location, null);

    public Task<IChallengeContext?> Http() => Challenge("http-01");

    public Task<IChallengeContext?> Dns() => Challenge("dns-01");

    public Task<IChallengeContext?> TlsAlpn() => Challenge("tls-alpn-01");

    private async Task<IChallengeContext?> Challenge(string type) =>
        (await Resource().ConfigureAwait(false)).Challenges.FirstOrDefault(c => c.Type == type) is { } challenge
            ? new ChallengeContext(context, challenge.Url, challenge.Token)
            : null;
}

internal sealed class ChallengeContext(AcmeContext context, Uri location, string token) : IChallengeContext
{
    public string Token => token;

    public string KeyAuthz => ((Key)context.AccountKey).KeyAuthz(token);

    public Task<Challenge> Validate() => context.Post<Challenge>(location, new { });

    public Task<Challenge> Resource() => context.Post<Challenge>(location, null);
}
