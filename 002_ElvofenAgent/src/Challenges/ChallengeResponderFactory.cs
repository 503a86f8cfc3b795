/*
 * Picks the IChallengeResponder for a managed certificate from its challenge type and settings.
 * http-01 gets either a responder that writes files into a web root or one built on the single
 * injected HttpChallengeListener, so every built-in responder shares one listener. dns-01 builds a
 * DNS provider from the certificate's stored credential and pairs it with the propagation checker.
 * tls-alpn-01 and unknown types throw instead of returning a responder.
 */
namespace Elvofen.Agent.Challenges;

using Elvofen.Acme;
using Elvofen.Agent.Dns;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;

public sealed class ChallengeResponderFactory
{
    private readonly HttpChallengeListener _httpListener;
    private readonly IisService _iis;
    private readonly DnsPropagationChecker _propagation;

    public ChallengeResponderFactory(HttpChallengeListener httpListener, IisService iis, DnsPropagationChecker propagation)
    {
        _httpListener = httpListener;
        _iis = iis;
        _propagation = propagation;
    }

    public async Task<IChallengeResponder> CreateAsync(ManagedCertificate certificate, CredentialService credentials, CancellationToken ct)
    {
        switch (certificate.ChallengeType)
        {
            case ChallengeType.Http01:
                // Any mode other than Webroot falls through to the built-in listener.
                if (certificate.HttpChallengeMode == HttpChallengeMode.Webroot)
                {
                    return new WebrootHttpChallengeResponder(ResolveWebroot(certificate));
                }
                return new BuiltInHttpChallengeResponder(_httpListener);

            case ChallengeType.Dns01:
                // A certificate without a credential fails when its responder is created, with a
                // message pointing at where to add one.
                if (certificate.DnsCredentialId is null)
                {
                    throw new InvalidOperationException("dns-01 needs a DNS credential. Add one on the DNS credentials tab.");
                }
                IDnsProvider provider = await credentials.CreateProviderAsync(certificate.DnsCredentialId.Value, ct);
                return new DnsChallengeResponder(provider, _propagation);

            case ChallengeType.TlsAlpn01:
                throw new NotSupportedException("tls-alpn-01 isn't implemented yet.");

            default:
                throw new ArgumentOutOfRangeException(nameof(certificate));
        }
    }

    /// <summary>
    /// Resolves the web root in priority order. A non-blank WebrootPath wins, with environment
    /// variables such as %SystemDrive% expanded. Otherwise the physical path of the linked IIS site
    /// is used.
    /// </summary>
    private string ResolveWebroot(ManagedCertificate certificate)
    {
        if (!string.IsNullOrWhiteSpace(certificate.WebrootPath))
        {
            return Environment.ExpandEnvironmentVariables(certificate.WebrootPath!);
        }
        if (certificate.IisSiteId is { } siteId)
        {
            string? physicalPath = _iis.GetPhysicalPath(siteId);
            // A site whose physical path comes back null or empty falls through to the exception,
            // as if no site were set.
            if (!string.IsNullOrEmpty(physicalPath))
            {
                return physicalPath;
            }
        }
        throw new InvalidOperationException("Webroot mode needs a webroot path or an IIS site.");
    }
}
