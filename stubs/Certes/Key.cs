// Stands in for the Certes library's keys: ES256, ES384 and RS256 keys kept as PEM, signing JWS and ACME key authorizations.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Certes;

public enum KeyAlgorithm { RS256, ES256, ES384 }

public interface IKey
{
    /// <summary>The private key as PKCS#8 PEM.</summary>
    string ToPem();

    /// <summary>The dns-01 TXT value: base64url SHA-256 of the key authorization for the token.</summary>
    string DnsTxt(string token);
}

public static class KeyFactory
{
    public static IKey NewKey(KeyAlgorithm algorithm, int keySize = 2048) => new Key(algorithm switch
    {
        KeyAlgorithm.ES256 => ECDsa.Create(ECCurve.NamedCurves.nistP256),
        KeyAlgorithm.ES384 => ECDsa.Create(ECCurve.NamedCurves.nistP384),
        _ => RSA.Create(keySize),
    });

    public static IKey FromPem(string pem)
    {
        AsymmetricAlgorithm key = ECDsa.Create();
        try
        {
            key.ImportFromPem(pem);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            key.Dispose();
            key = RSA.Create();
            key.ImportFromPem(pem);
        }
        return new Key(key);
    }
}

internal sealed class Key(AsymmetricAlgorithm algorithm) : IKey
{
    internal AsymmetricAlgorithm Algorithm { get; } = algorithm;

    internal string Alg => Algorithm is RSA ? "RS256" : Algorithm.KeySize == 384 ? "ES384" : "ES256";

    /// <summary>The public JWK, its members in the order RFC 7638 hashes them.</summary>
    internal Dictionary<string, string> Jwk
    {
        get
        {
            if (Algorithm is RSA rsa)
            {
                var p = rsa.ExportParameters(false);
                return new() { ["e"] = B64(p.Exponent!), ["kty"] = "RSA", ["n"] = B64(p.Modulus!) };
            }
            var q = ((ECDsa)Algorithm).ExportParameters(false).Q;
            return new() { ["crv"] = $"P-{Algorithm.KeySize}", ["kty"] = "EC", ["x"] = B64(q.X!), ["y"] = B64(q.Y!) };
        }
    }

    internal string KeyAuthz(string token) => $"{token}.{B64(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(Jwk)))}";

    internal byte[] Sign(byte[] data) => Algorithm is RSA rsa
        ? rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        : ((ECDsa)Algorithm).SignData(data, Alg == "ES384" ? HashAlgorithmName.SHA384 : HashAlgorithmName.SHA256);

    public string ToPem() => Algorithm.ExportPkcs8PrivateKeyPem();

    public string DnsTxt(string token) => B64(SHA256.HashData(Encoding.UTF8.GetBytes(KeyAuthz(token))));

    internal static string B64(ReadOnlySpan<byte> data) => Base64Url.EncodeToString(data);
}
