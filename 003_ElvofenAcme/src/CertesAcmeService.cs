/*
 * Implements the ACME client on top of Certes: it reads directory metadata, registers accounts,
 * runs certificate orders and fetches renewal windows. Each public method builds its own
 * AcmeContext from the directory URL, and from the account key PEM where an account is needed, so
 * nothing is kept between calls except the two polling constants. Registration creates the account
 * key and returns it as PEM, and later order and renewal calls pass that PEM back in. An order
 * runs in this sequence: validate the request, create the order, prepare and validate the
 * challenges, then finalize with a new certificate key and package the result as PEM and PKCS#12.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Elvofen.Core.Api;
using Elvofen.Core.Models;
using Elvofen.Core.Renewal;

namespace Elvofen.Acme;

/// <summary>ACME client backed by Certes: orders, challenge completion and certificate issuance.</summary>
public sealed class CertesAcmeService : IAcmeService
{
    /// <summary>Delay between polls of a challenge during one validation attempt.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    /// <summary>Maximum number of polls before giving up on one validation attempt (3 minutes).</summary>
    private const int MaxPolls = 90;

    /// <inheritdoc />
    public async Task<CertificateAuthorityInfo> GetDirectoryInfoAsync(
        string directoryUrl, CancellationToken ct = default)
    {
        // No account key is given, so only the directory is read; a missing Meta section gives no
        // terms URL, no external account requirement and an empty profile list.
        var context = new AcmeContext(new Uri(directoryUrl));
        var directory = await context.GetDirectory().ConfigureAwait(false);
        return new CertificateAuthorityInfo(
            directoryUrl,
            directory.Meta?.TermsOfService?.ToString(),
            directory.Meta?.ExternalAccountRequired ?? false,
            directory.Meta?.Profiles?.Keys.ToList() ?? []);
    }

    /// <inheritdoc />
    public async Task<AccountRegistration> RegisterAccountAsync(
        string directoryUrl, string email, bool agreeToTermsOfService, string? eabKeyId, string? eabHmacKey,
        CancellationToken ct = default)
    {
        // The check runs before any key is generated or the CA is contacted.
        if (!agreeToTermsOfService)
        {
            throw new InvalidOperationException(
                "You must agree to the CA's terms of service to register an account.");
        }

        // Every registration creates a new ES256 account key. It is only kept if the caller stores
        // the PEM returned below.
        var accountKey = KeyFactory.NewKey(KeyAlgorithm.ES256);
        var context = new AcmeContext(new Uri(directoryUrl), accountKey);

        // External account binding is used only when both the key id and the HMAC key are
        // non-blank. If just one of them is supplied, the account is registered without binding.
        var hasEab = !string.IsNullOrWhiteSpace(eabKeyId) && !string.IsNullOrWhiteSpace(eabHmacKey);
        // A blank email gives an empty contact list. Otherwise the address is trimmed and sent as
        // a single mailto: contact.
        var contacts = !string.IsNullOrWhiteSpace(email)
            ? new List<string> { $"mailto:{email.Trim()}" }
            : new List<string>();

        var account = await context.NewAccount(
            contacts,
            true,
            hasEab ? eabKeyId : null,
            hasEab ? eabHmacKey : null,
            hasEab ? "HS256" : null).ConfigureAwait(false);

        // The account URL and the key PEM together identify the account for later calls.
        return new AccountRegistration(account.Location.ToString(), accountKey.ToPem());
    }

    /// <inheritdoc />
    public async Task<IssuedCertificate> RequestCertificateAsync(
        CertificateOrderRequest request, IChallengeResponder responder, AcmeLog log,
        CancellationToken ct = default)
    {
        // Bad requests are rejected before any network traffic.
        ValidateRequest(request, responder);
        var context = new AcmeContext(new Uri(request.DirectoryUrl), KeyFactory.FromPem(request.AccountKeyPem));
        var domains = request.Domains.ToList();

        log(LogLevelKind.Info, $"Creating order for {string.Join(", ", domains)} at {request.DirectoryUrl}");
        var order = await CreateOrderAsync(context, request, domains, log).ConfigureAwait(false);

        // Order creation does not take the token, so cancellation is first observed here.
        ct.ThrowIfCancellationRequested();
        await CompleteAuthorizationsAsync(context, order, responder, log, ct).ConfigureAwait(false);

        log(LogLevelKind.Info, $"All identifiers validated. Finalizing the order with a new {request.KeyType} key.");
        // Each order gets a fresh certificate key, separate from the account key.
        var certificateKey = CreateKey(request.KeyType);
        // If no domain is 64 characters or shorter, CommonName stays null. For example, with a
        // 70-character name first and "example.org" second, the common name is example.org.
        var csr = new CsrInfo
        {
            // The common name is limited to 64 characters; the first domain that fits is used.
            CommonName = domains.FirstOrDefault(d => d.Length <= 64),
        };
        var certificateChain = await order.Generate(csr, certificateKey, request.PreferredChain, 60).ConfigureAwait(false);

        var issued = BuildIssuedCertificate(certificateChain, certificateKey);
        log(LogLevelKind.Info, $"Certificate issued: thumbprint {issued.Thumbprint}, valid {issued.NotBefore:u} to {issued.NotAfter:u}");
        return issued;
    }

    /// <inheritdoc />
    public async Task<RenewalWindow?> GetRenewalWindowAsync(
        string directoryUrl, string accountKeyPem, string ariCertificateId, CancellationToken ct = default)
    {
        var context = new AcmeContext(new Uri(directoryUrl), KeyFactory.FromPem(accountKeyPem));
        var directory = await context.GetDirectory().ConfigureAwait(false);
        // A directory without a renewalInfo endpoint means the CA does not offer ARI, so there is
        // no window to report.
        if (directory.RenewalInfo is null)
        {
            return null;
        }

        var info = await context.GetRenewalInfo(ariCertificateId).ConfigureAwait(false);
        // A missing response or suggested window also yields null.
        var window = info?.SuggestedWindow;
        return window is null
            ? null
            : new RenewalWindow(
                window.Start,
                window.End,
                info!.RetryAfter is { } retryAfter ? DateTimeOffset.UtcNow + retryAfter : null);
    }

    private static void ValidateRequest(CertificateOrderRequest request, IChallengeResponder responder)
    {
        if (request.Domains.Count == 0)
        {
            throw new ArgumentException("At least one domain is required.", nameof(request));
        }

        // Wildcards are detected by an ordinal "*." prefix. Any other responder type is refused
        // when one is present.
        if (responder.Type != ChallengeType.Dns01 && request.Domains.Any(d => d.StartsWith("*.", StringComparison.Ordinal)))
        {
            throw new InvalidOperationException(
                "Wildcard domains can only be validated with the dns-01 challenge.");
        }
    }

    /// <summary>Create the order, using an ACME profile / replacement order when requested.</summary>
    private static async Task<IOrderContext> CreateOrderAsync(AcmeContext context, CertificateOrderRequest request, List<string> domains, AcmeLog log)
    {
        var replaces = request.ReplacesCertificateId;
        // A replacement id is kept only if the directory advertises renewal info; otherwise the
        // order is created as an ordinary new order.
        if (replaces is not null)
        {
            var directory = await context.GetDirectory().ConfigureAwait(false);
            if (directory.RenewalInfo is null)
            {
                replaces = null; // the CA does not support replacement orders (RFC 9773)
            }
        }

        try
        {
            return await NewOrderAsync(context, domains, request.Profile, replaces).ConfigureAwait(false);
        }
        catch (AcmeRequestException ex) when (replaces is not null)
        {
            log(LogLevelKind.Warning, $"The CA rejected the replacement order ({ex.Error?.Detail ?? ex.Message}). Retrying as a new order.");
            return await NewOrderAsync(context, domains, request.Profile, null).ConfigureAwait(false);
        }
    }

    private static Task<IOrderContext> NewOrderAsync(AcmeContext context, List<string> domains, string? profile, string? replaces)
    {
        // A non-blank profile takes precedence and still carries the replacement id. A blank
        // profile is treated as absent.
        if (!string.IsNullOrWhiteSpace(profile))
        {
            return context.NewOrderWithProfile(domains, profile, replaces: replaces);
        }

        return replaces is not null
            ? context.NewReplacementOrder(domains, replaces)
            : context.NewOrder(domains);
    }

    /// <summary>
    /// Make every authorization of the order valid: fetch the challenge, let the responder install it,
    /// have the CA verify it, wait for the authorization to become valid, then clean the challenge up.
    /// The challenges of all authorizations are installed before any of them is validated.
    /// </summary>
    private static async Task CompleteAuthorizationsAsync(AcmeContext context, IOrderContext order, IChallengeResponder responder, AcmeLog log, CancellationToken ct)
    {
        // Only challenges whose PrepareAsync returned are recorded, so the finally block cleans up
        // exactly those. A challenge whose preparation threw is not cleaned.
        var pending = new List<(IAuthorizationContext Auth, IChallengeContext Challenge, PendingChallenge Info)>();

        try
        {
            var authorizations = await order.Authorizations().ConfigureAwait(false);
            foreach (var authorization in authorizations)
            {
                var resource = await authorization.Resource().ConfigureAwait(false);
                var domain = resource.Identifier.Value;
                // Authorizations the CA already holds as valid need no challenge and are never
                // added to the pending list.
                if (resource.Status == AuthorizationStatus.Valid)
                {
                    log(LogLevelKind.Info, $"{domain}: already authorized");
                    continue;
                }

                // An unrecognised responder type maps to null, as does a challenge type the CA did
                // not offer. Both cases end in the exception below.
                IChallengeContext? challenge = responder.Type switch
                {
                    ChallengeType.Http01 => await authorization.Http().ConfigureAwait(false),
                    ChallengeType.Dns01 => await authorization.Dns().ConfigureAwait(false),
                    ChallengeType.TlsAlpn01 => await authorization.TlsAlpn().ConfigureAwait(false),
                    _ => null,
                };
                var challengeContext = challenge ??
                    throw new InvalidOperationException($"The CA offered no {responder.Type} challenge for {domain}.");

                // The responder gets the token, the key authorization and the DNS TXT value
                // derived from the account key. It can use whichever its challenge type needs.
                var info = new PendingChallenge(responder.Type, domain, resource.Wildcard ?? false,
                    challengeContext.Token, challengeContext.KeyAuthz, context.AccountKey.DnsTxt(challengeContext.Token));

                log(LogLevelKind.Info, $"{domain}: preparing {responder.Type} challenge");
                await responder.PrepareAsync(info, ct).ConfigureAwait(false);
                pending.Add((authorization, challengeContext, info));
            }

            // The readiness wait runs once for the whole batch, after every challenge has been
            // installed.
            if (pending.Count > 0)
            {
                await responder.WaitUntilReadyAsync(pending.Select(p => p.Info).ToList(), log, ct).ConfigureAwait(false);
            }

            // Validation is sequential: each authorization is polled to a final state before the
            // next is submitted.
            foreach (var (authorization, challenge, info) in pending)
            {
                ct.ThrowIfCancellationRequested();
                log(LogLevelKind.Info, $"{info.Domain}: asking the CA to validate");
                await challenge.Validate().ConfigureAwait(false);
                await WaitForAuthorizationAsync(authorization, challenge, info.Domain, log, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Cleanup ignores cancellation so a cancelled order still removes its challenges. A
            // failed cleanup is only logged, so the other challenges are still cleaned and any
            // original exception is not replaced.
            foreach (var (_, _, info) in pending)
            {
                try
                {
                    await responder.CleanupAsync(info, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    log(LogLevelKind.Warning, $"{info.Domain}: challenge cleanup failed: {ex.Message}");
                }
            }
        }
    }

    /// <summary>Poll the authorization until it becomes valid, fails, or we give up.</summary>
    private static async Task WaitForAuthorizationAsync(
        IAuthorizationContext authorization, IChallengeContext challenge, string domain, AcmeLog log, CancellationToken ct)
    {
        // With 90 polls and a 2-second delay, the wait lasts about three minutes plus request time
        // before the timeout exception.
        for (var attempt = 0; attempt < MaxPolls; attempt++)
        {
            var resource = await authorization.Resource().ConfigureAwait(false);
            switch (resource.Status)
            {
                case AuthorizationStatus.Valid:
                    log(LogLevelKind.Info, $"{domain}: validated");
                    return;
                case AuthorizationStatus.Pending:
                    // Cancelling the token during the delay throws TaskCanceledException instead
                    // of waiting out the interval.
                    await Task.Delay(PollInterval, ct).ConfigureAwait(false);
                    break;
                // Any status other than valid or pending is treated as a failure.
                default:
                    // The CA's challenge error is preferred. Without one, the detail falls back to
                    // the status name, for example "authorization status Invalid".
                    var detail = (await challenge.Resource().ConfigureAwait(false)).Error?.Detail ?? $"authorization status {resource.Status}";
                    throw new AcmeValidationException(domain, detail);
            }
        }

        throw new AcmeValidationException(domain, "Timed out waiting for the CA to validate the challenge.");
    }

    /// <summary>
    /// All RSA sizes sign with RS256 and differ only in modulus size. An undefined enum value
    /// throws.
    /// </summary>
    private static IKey CreateKey(CertificateKeyType keyType) => keyType switch
    {
        CertificateKeyType.EcdsaP256 => KeyFactory.NewKey(KeyAlgorithm.ES256),
        CertificateKeyType.EcdsaP384 => KeyFactory.NewKey(KeyAlgorithm.ES384),
        CertificateKeyType.Rsa2048 => KeyFactory.NewKey(KeyAlgorithm.RS256, 2048),
        CertificateKeyType.Rsa3072 => KeyFactory.NewKey(KeyAlgorithm.RS256, 3072),
        CertificateKeyType.Rsa4096 => KeyFactory.NewKey(KeyAlgorithm.RS256, 4096),
        _ => throw new ArgumentOutOfRangeException(nameof(keyType), keyType, null),
    };

    internal static IssuedCertificate BuildIssuedCertificate(CertificateChain chain, IKey certificateKey)
    {
        var certificatePem = chain.Certificate.ToPem();
        var chainBuilder = new StringBuilder();
        // Issuer PEMs are concatenated in the order Certes returns them.
        foreach (var issuer in chain.Issuers)
        {
            chainBuilder.Append(issuer.ToPem());
        }

        var privateKeyPem = certificateKey.ToPem();

        // The leaf is paired with its private key so the PKCS#12 export includes the key.
        using var leaf = X509Certificate2.CreateFromPem(certificatePem, privateKeyPem);

        // Export as PKCS#12 with the private key and the whole chain.
        var collection = new X509Certificate2Collection { leaf };
        foreach (var issuer in chain.Issuers)
        {
            // Issuers are reloaded from DER as separate certificate objects for the collection.
            collection.Add(X509CertificateLoader.LoadCertificate(issuer.ToDer()));
        }

        // A null export is turned into an exception, so the result always carries a PFX.
        var pfx = collection.Export(X509ContentType.Pfx)
            ?? throw new InvalidOperationException("Exporting the certificate to PKCS#12 failed.");

        // The loaded issuer certificates are no longer needed.
        for (var i = 1; i < collection.Count; i++)
        {
            collection[i].Dispose();
        }

        return new IssuedCertificate
        {
            Pfx = pfx,
            CertificatePem = certificatePem,
            ChainPem = chainBuilder.ToString(),
            PrivateKeyPem = privateKeyPem,
            Thumbprint = leaf.Thumbprint!,
            NotBefore = new DateTimeOffset(leaf.NotBefore.ToUniversalTime(), TimeSpan.Zero),
            NotAfter = new DateTimeOffset(leaf.NotAfter.ToUniversalTime(), TimeSpan.Zero),
            AriCertificateId = TryGetAriId(chain),
        };
    }

    /// <summary>
    /// Any failure to compute the ARI certificate id gives null instead of failing an issuance that
    /// has already succeeded.
    /// </summary>
    private static string? TryGetAriId(CertificateChain chain)
    {
        try
        {
            return chain.GetRenewalInfoCertificateId();
        }
        catch
        {
            return null;
        }
    }
}
