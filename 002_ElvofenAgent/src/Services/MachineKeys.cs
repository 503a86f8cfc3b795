using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Elvofen.Agent.Services;

/// <summary>Where Cryptography Next Generation keeps a certificate's private key.</summary>
internal static class MachineKeys
{
    /// <summary>
    /// Under ProgramData; CNG keys live in Keys, legacy CryptoAPI machine keys in RSA\MachineKeys.
    /// </summary>
    private static readonly string Crypto = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Crypto");

    /// The file the operating system keeps <paramref name="certificate"/>'s private key in, or null
    /// when the key is stored by a provider we don't know the location of.
    public static string? FileOf(X509Certificate2 certificate)
    {
        if (!certificate.HasPrivateKey)
            return null;

        string name;
        // A key whose provider can't report its name yields no file instead of failing the caller.
        try { name = UniqueName(certificate); }
        catch (CryptographicException) { return null; }

        if (string.IsNullOrEmpty(name))
            return null;

        // Returns the first location that exists, or null when the key is in neither folder.
        return new[]
            {
                Path.Combine(Crypto, "Keys", name),
                Path.Combine(Crypto, "RSA", "MachineKeys", name)
            }
            .FirstOrDefault(File.Exists);
    }

    private static string? UniqueName(X509Certificate2 certificate)
    {
        // RSA is tried first; the key object is disposed before trying ECDSA.
        using (var rsa = certificate.GetRSAPrivateKey())
        {
            if (rsa is RSACng cng)
            {
                using var key = cng.Key;
                return key.UniqueName;
            }

            if (rsa is RSACryptoServiceProvider csp)
                return csp.CspKeyContainerInfo.UniqueKeyContainerName;
        }

        using var ecdsa = certificate.GetECDsaPrivateKey();
        if (ecdsa is ECDsaCng ecdsaCng)
        {
            using var key = ecdsaCng.Key;
            return key.UniqueName;
        }

        // Other key types, and ECDSA through a non-CNG provider, have no known file.
        return null;
    }

    /// Gives the given accounts read access to a machine key file, leaving whoever had access before as they were.
    public static void GrantRead(string keyFile, IEnumerable<SecurityIdentifier> accounts)
    {
        var file = new FileInfo(keyFile);
        // Rules are added to the existing ACL, so earlier entries stay; read-modify-write means a
        // concurrent change between these calls can be lost.
        var security = file.GetAccessControl();

        foreach (var account in accounts)
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.Read, AccessControlType.Allow));

        file.SetAccessControl(security);
    }

    /// Removes the private key file the operating system keeps for <paramref name="certificate"/>.
    public static void Delete(X509Certificate2 certificate)
    {
        var file = FileOf(certificate);
        if (file is not null)
            File.Delete(file);
    }

    /// The accounts a list of accounts resolves to, each with the name it was given.
    public static List<(string Name, SecurityIdentifier Sid)> ResolveAccounts(string? accounts)
    {
        var resolved = new List<(string Name, SecurityIdentifier Sid)>();

        foreach (var name in SplitAccounts(accounts))
        {
            var sid = Resolve(name);

            // Two names for the same account, such as "NetworkService" and its SID, keep only the
            // first name.
            if (!resolved.Any(r => r.Sid == sid))
                resolved.Add((name, sid));
        }

        return resolved;
    }

    /// The entries of an account list, trimmed and with empty entries removed.
    public static IEnumerable<string> SplitAccounts(string? accounts) =>
        (accounts ?? "").Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// NETWORK SERVICE, LOCAL SERVICE, a local or domain account, or a "DOMAIN\account" name.
    public static SecurityIdentifier Resolve(string name)
    {
        // Strips the 13-character "NT AUTHORITY\" prefix so "NT AUTHORITY\NetworkService" matches
        // the same well-known SID.
        var local = name.StartsWith(@"NT AUTHORITY\", StringComparison.OrdinalIgnoreCase) ? name[13..] : name;

        if (local.Equals("NetworkService", StringComparison.OrdinalIgnoreCase))
            return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
        if (local.Equals("LocalService", StringComparison.OrdinalIgnoreCase))
            return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

        try
        {
            // Accepts a SID string directly; a malformed one fails below as an unknown account.
            if (name.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                return new SecurityIdentifier(name);

            // ".\name" becomes "MACHINE\name", since translation needs the real machine name.
            var account = new NTAccount(name.StartsWith(@".\", StringComparison.Ordinal) ? Environment.MachineName + name[1..] : name);
            return (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException)
        {
            throw new ArgumentException($"Windows doesn't know the account \"{name}\" on this machine.", e);
        }
    }

    public static bool IsLocalSystem(string account) =>
        account.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase) ||
        account.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase) ||
        account.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);
}
