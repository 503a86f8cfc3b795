// Stands in for the Certes library's ACME context: RFC 8555 over HTTPS, every request a JWS signed with the account key.
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Certes.Acme;
using Certes.Acme.Resource;
using Directory = Certes.Acme.Resource.Directory;

namespace Certes;

/// <summary>Talks to one ACME directory as the account of <see cref="AccountKey"/>.</summary>
public sealed class AcmeContext(Uri directoryUri, IKey? accountKey = null)
{
    /// <summary>
    /// All contexts share this one client, whereas the Certes constructor also takes an
    /// IAcmeHttpClient to send through, and this stub has no parameter for one.
    /// </summary>
    private static readonly HttpClient Http = new();

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private Directory? _directory;
    private string? _nonce;
    private Uri? _account;

    public IKey AccountKey { get; } = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.ES256);

    public async Task<Directory> GetDirectory()
    {
        if (_directory is null)
        {
            using var response = await Http.GetAsync(directoryUri).ConfigureAwait(false);
            _directory = await Parse<Directory>(response).ConfigureAwait(false);
        }
        return _directory;
    }

    public async Task<IAccountContext> NewAccount(
        IList<string> contact, bool termsOfServiceAgreed, string? eabKeyId = null, string? eabKey = null, string? eabKeyAlg = null)
    {
        var url = (await GetDirectory().ConfigureAwait(false)).NewAccount;
        // External Account Binding: the account's public key, signed with the CA-issued MAC key.
        var binding = eabKeyId is null || eabKey is null
            ? null
            : Jws(new { alg = eabKeyAlg ?? "HS256", kid = eabKeyId, url },
                JsonSerializer.Serialize(((Key)AccountKey).Jwk),
                data => HMACSHA256.HashData(Base64Url.DecodeFromChars(eabKey), data));
        using var response = await Post(url, new { contact, termsOfServiceAgreed, externalAccountBinding = binding }, jwk: true)
            .ConfigureAwait(false);
        _account = response.Headers.Location!;
        return new AccountContext(_account);
    }

    public async Task<IOrderContext> NewOrder(IList<string> identifiers, string? profile = null, string? replaces = null)
    {
        var ids = identifiers.Select(i => new Identifier(IPAddress.TryParse(i, out _) ? "ip" : "dns", i));
        using var response = await Post((await GetDirectory().ConfigureAwait(false)).NewOrder,
            new { identifiers = ids, profile, replaces }).ConfigureAwait(false);
        return new OrderContext(this, response.Headers.Location!);
    }

    public Task<IOrderContext> NewReplacementOrder(IList<string> identifiers, string replaces) =>
        NewOrder(identifiers, null, replaces);

    public Task<IOrderContext> NewOrderWithProfile(IList<string> identifiers, string profile, string? replaces = null) =>
        NewOrder(identifiers, profile, replaces);

    /// <summary>ARI (RFC 9773): the CA's suggested renewal window for a certificate id.</summary>
    public async Task<RenewalInfo> GetRenewalInfo(string certificateId)
    {
        var url = (await GetDirectory().ConfigureAwait(false)).RenewalInfo!.ToString().TrimEnd('/');
        using var response = await Http.GetAsync($"{url}/{certificateId}").ConfigureAwait(false);
        return await Parse<RenewalInfo>(response).ConfigureAwait(false) with { RetryAfter = RetryAfter(response) };
    }

    /// <summary>POST a JWS (payload null: POST-as-GET), signed with the jwk or the account URL as kid.</summary>
    internal async Task<HttpResponseMessage> Post(Uri url, object? payload, bool jwk = false)
    {
        var key = (Key)AccountKey;
        var body = payload is null ? "" : JsonSerializer.Serialize(payload, Json);
        // This gives up after five attempts, whereas Certes retries a bad nonce as many times as
        // the badNonceRetryCount its constructor takes, once by default.
        for (var attempt = 1; ; attempt++)
        {
            var kid = jwk ? null : await AccountUrl().ConfigureAwait(false);
            var header = new { alg = key.Alg, nonce = await Nonce().ConfigureAwait(false), url, jwk = jwk ? key.Jwk : null, kid };
            using var content = new StringContent(JsonSerializer.Serialize(Jws(header, body, key.Sign), Json));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            var response = await Http.PostAsync(url, content).ConfigureAwait(false);
            if (response.Headers.TryGetValues("Replay-Nonce", out var nonces))
            {
                _nonce = nonces.First();
            }
            var failure = await Failure(response).ConfigureAwait(false);
            if (failure is null)
            {
                return response;
            }
            response.Dispose();
            // A rejected nonce is retried with the fresh one the error answer carried.
            if (failure.Error?.Type != "urn:ietf:params:acme:error:badNonce" || attempt == 5)
            {
                throw failure;
            }
        }
    }

    internal async Task<T> Post<T>(Uri url, object? payload)
    {
        using var response = await Post(url, payload).ConfigureAwait(false);
        return await Parse<T>(response).ConfigureAwait(false);
    }

    internal static async Task<T> Parse<T>(HttpResponseMessage response)
    {
        if (await Failure(response).ConfigureAwait(false) is { } failure)
        {
            throw failure;
        }
        return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Json)!;
    }

    internal static TimeSpan? RetryAfter(HttpResponseMessage response) =>
        response.Headers.RetryAfter is { } retry ? retry.Delta ?? retry.Date - DateTimeOffset.UtcNow : null;

    private static async Task<AcmeRequestException?> Failure(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return null;
        }
        var error = response.Content.Headers.ContentType?.MediaType == "application/problem+json"
            ? JsonSerializer.Deserialize<AcmeError>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), Json)
            : null;
        return new AcmeRequestException(
            error?.Detail ?? $"{response.RequestMessage?.RequestUri} answered {(int)response.StatusCode} {response.ReasonPhrase}", error);
    }

    private static object Jws(object header, string payload, Func<byte[], byte[]> sign)
    {
        var protectedHeader = Key.B64(JsonSerializer.SerializeToUtf8Bytes(header, Json));
        var encodedPayload = Key.B64(Encoding.UTF8.GetBytes(payload));
        var signature = sign(Encoding.ASCII.GetBytes($"{protectedHeader}.{encodedPayload}"));
        return new { @protected = protectedHeader, payload = encodedPayload, signature = Key.B64(signature) };
    }

    private async Task<string> Nonce()
    {
        if (_nonce is null)
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, (await GetDirectory().ConfigureAwait(false)).NewNonce);
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            _nonce = response.Headers.GetValues("Replay-Nonce").First();
        }
        var nonce = _nonce;
        _nonce = null;
        return nonce;
    }

    /// <summary>The account URL, looked up by key (onlyReturnExisting) when this context did not create it.</summary>
    private async Task<Uri> AccountUrl()
    {
        if (_account is null)
        {
            using var response = await Post((await GetDirectory().ConfigureAwait(false)).NewAccount,
                new { onlyReturnExisting = true }, jwk: true).ConfigureAwait(false);
            _account = response.Headers.Location!;
        }
        return _account;
    }
}

/// <summary>
/// This stub's CsrInfo holds only a common name, whereas the Certes class also carries country,
/// state, locality, organization and unit fields for the CSR subject.
/// </summary>
public sealed class CsrInfo
{
    public string? CommonName { get; set; }
}

public sealed class CertificateContent(byte[] der)
{
    public byte[] ToDer() => der;

    public string ToPem() => PemEncoding.WriteString("CERTIFICATE", der) + "\n";
}

public sealed class CertificateChain(CertificateContent certificate, IList<CertificateContent> issuers)
{
    public CertificateContent Certificate { get; } = certificate;

    public IList<CertificateContent> Issuers { get; } = issuers;

    /// <summary>The ARI certificate id (RFC 9773): the leaf's authority key identifier and serial number, base64url.</summary>
    public string GetRenewalInfoCertificateId()
    {
        using var leaf = X509CertificateLoader.LoadCertificate(Certificate.ToDer());
        var keyId = leaf.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().Single().KeyIdentifier!.Value;
        return $"{Key.B64(keyId.Span)}.{Key.B64(leaf.SerialNumberBytes.Span)}";
    }
}

public sealed class AcmeRequestException(string message, AcmeError? error) : Exception(message)
{
    /// <summary>The CA's problem document, when it answered with one.</summary>
    public AcmeError? Error { get; } = error;
}
