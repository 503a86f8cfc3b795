using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Elvofen.Acme;
using Microsoft.AspNetCore.DataProtection;

namespace Elvofen.Agent.Services;

internal sealed class DeploymentFailedException : Exception
{
    public DeploymentFailedException(string message) : base(message) { }
}

/// <summary>Wraps and unwraps managed secrets with ASP.NET Core Data Protection.</summary>
public sealed class SecretProtector(IDataProtectionProvider provider)
{
    /// <summary>
    /// Changing this purpose string makes every secret protected under it unreadable.
    /// </summary>
    private readonly IDataProtector _protector = provider.CreateProtector("Elvofen.Agent.Secrets.v1");

    public string Protect(string plaintext) => _protector.Protect(plaintext);
    public string Unprotect(string protectedText) => _protector.Unprotect(protectedText);
}

/// <summary>A SQL Server instance on this machine, read from the registry.</summary>
internal sealed record SqlServerInstance(string Name, string Id)
{
    public const string DefaultInstance = "MSSQLSERVER";

    /// <summary>The version-independent branch SQL Server keeps the instance list in.</summary>
    private const string Root = @"SOFTWARE\Microsoft\Microsoft SQL Server";

    /// <summary>The name of the Windows service that runs the instance.</summary>
    public string ServiceName => ServiceNameOf(Name);

    public static string ServiceNameOf(string instance) =>
        instance.Equals(DefaultInstance, StringComparison.OrdinalIgnoreCase) ? DefaultInstance : $"MSSQL${instance}";

    /// <summary>What the user meant by the value they typed: the instance name, without the `COMPUTER\` some paste from connection strings, or the default instance when nothing is left.</summary>
    public static string Normalize(string instance)
    {
        var value = instance?.Trim() ?? "";
        var slash = value.LastIndexOf('\\');
        // Only the part after the last backslash is kept, so "HOST\SQLEXPRESS" becomes
        // "SQLEXPRESS" and "HOST\" becomes the default instance.
        if (slash >= 0) value = value[(slash + 1)..];
        return value.Length > 0 ? value : DefaultInstance;
    }

    /// <summary>Opens the machine-wide registry under the 64-bit view.</summary>
    private static Microsoft.Win32.RegistryKey LocalMachine() =>
        Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

    /// <summary>The instances installed on this machine, with the id the rest of the registry keys them by.</summary>
    public static System.Collections.Generic.List<SqlServerInstance> All()
    {
        using var hklm = LocalMachine();
        using var names = hklm.OpenSubKey($@"{Root}\Instance Names\SQL");
        if (names is null) return [];
        // Value names with no string id are dropped, since their registry keys can't be found
        // without it.
        return names.GetValueNames().Select(n => new SqlServerInstance(n, names.GetValue(n) as string ?? "")).Where(i => i.Id.Length > 0).ToList();
    }

    /// <summary>Finds an instance by name, failing with a message that lists what is there.</summary>
    public static SqlServerInstance Find(string instance)
    {
        var name = Normalize(instance);
        var all = All();
        // An empty list is reported on its own, rather than as a missing name with nothing to
        // list.
        if (all.Count == 0) throw new InvalidOperationException("SQL Server isn't installed on this machine.");
        return all.FirstOrDefault(i => i.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"There's no SQL Server instance named {name} on this machine. Instances here: {string.Join(", ", all.Select(i => i.Name))}.");
    }

    /// <summary>The account the SQL Server service logs on as, or null when the service wasn't found.</summary>
    public string? ServiceAccount()
    {
        using var hklm = LocalMachine();
        using var service = hklm.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
        return service?.GetValue("ObjectName") as string;
    }

    /// <summary>The thumbprint SQL Server is configured to present in encryption, or null when the instance isn't using a certificate.</summary>
    public string? Certificate
    {
        get
        {
            using var hklm = LocalMachine();
            using var netLib = hklm.OpenSubKey(NetLibKey);
            var thumbprint = netLib?.GetValue("Certificate") as string;
            // An empty value is reported as null, the same as a missing key or value, so callers
            // see one "no certificate" state.
            return string.IsNullOrEmpty(thumbprint) ? null : thumbprint;
        }
    }

    public void SetCertificate(string thumbprint)
    {
        using var hklm = LocalMachine();
        using var netLib = hklm.OpenSubKey(NetLibKey, writable: true)
                            ?? throw new InvalidOperationException($"The network settings of SQL Server {Name} are missing from the registry.");
        // The thumbprint is stored in lower case, so a value read back through Certificate can
        // differ in case from what was passed in.
        netLib.SetValue("Certificate", thumbprint.ToLowerInvariant(), Microsoft.Win32.RegistryValueKind.String);
    }

    /// <summary>The network library the instance listens on. SQL Server reads the certificate from here, next to the protocols.</summary>
    private string NetLibKey => $@"{Root}\{Id}\MSSQLServer\SuperSocketNetLib";
}

internal static class StoredCertificate
{
    /// <summary>The certificate in a stored PFX file, with its chain and private key as PEM.</summary>
    public static IssuedCertificate Load(byte[] pfx)
    {
        // EphemeralKeySet keeps the private keys in memory only, so loading the file leaves no key
        // behind on disk; Exportable is needed for the PKCS#8 export further down.
        var certificates = X509CertificateLoader.LoadPkcs12Collection(pfx, null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        try
        {
            // The leaf is the first certificate that carries a private key, whatever its position
            // in the file; every other certificate goes into the chain in file order.
            var leaf = certificates.FirstOrDefault(c => c.HasPrivateKey) ?? throw new InvalidOperationException("The stored certificate file has no private key.");
            var chain = new System.Text.StringBuilder();
            foreach (var certificate in certificates.Where(c => c != leaf)) chain.Append(certificate.ExportCertificatePem()).Append('\n');
            // ECDSA is tried before RSA, and any other key type fails here rather than producing
            // an empty key.
            using var key = leaf.GetECDsaPrivateKey() ?? (System.Security.Cryptography.AsymmetricAlgorithm?)leaf.GetRSAPrivateKey()
                            ?? throw new InvalidOperationException("Unsupported key type.");
            var keyPem = key.ExportPkcs8PrivateKeyPem();
            return new IssuedCertificate
            {
                Pfx = pfx,
                CertificatePem = leaf.ExportCertificatePem() + "\n",
                ChainPem = chain.ToString(),
                PrivateKeyPem = keyPem + "\n",
                Thumbprint = leaf.Thumbprint,
                NotBefore = leaf.NotBefore.ToUniversalTime(),
                NotAfter = leaf.NotAfter.ToUniversalTime(),
            };
        }
        finally
        {
            // Every certificate in the collection is disposed, the leaf included, so nothing read
            // from it may be used after return; the result holds only strings, dates and the
            // original bytes.
            foreach (var certificate in certificates) certificate.Dispose();
        }
    }
}
