/*
 * Turns raw certificate identifiers into deduplicated lowercase ASCII names or canonical IP text,
 * and tests whether a certificate name matches a host. Normalize trims each entry and passes it to
 * NormalizeOne. NormalizeOne tries IP parsing first, then strips a leading "*.", converts the rest
 * through IdnMapping, and validates it before putting the wildcard back.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Elvofen.Core.Models;

/// <summary>
/// Normalization and validation for certificate identifiers. Internationalized names are
/// folded to punycode (ACE) because Let's Encrypt validates and orders only on the ASCII
/// form. IP addresses are kept in their canonical text form.
/// </summary>
public static partial class DomainNames
{
    /// <summary>
    /// Needs at least two dot-separated labels of 1 to 63 lowercase letters, digits or hyphens,
    /// none starting or ending with a hyphen, so single-label names fail.
    /// </summary>
    [GeneratedRegex(
        @"^(?!-)[a-z0-9-]{1,63}(?<!-)(\.(?!-)[a-z0-9-]{1,63}(?<!-))+$")]
    private static partial Regex HostnameRegex();

    private static readonly IdnMapping Idn = new();

    public static List<string> Normalize(IEnumerable<string> domains)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in domains)
        {
            // Dropping the trailing dot makes "example.com." and "example.com" collapse to one
            // entry.
            var trimmed = raw.Trim().TrimEnd('.');
            if (trimmed.Length == 0)
            {
                continue;
            }

            var normalized = NormalizeOne(trimmed);
            if (seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        // The limit is checked after deduplication, so repeated names don't count toward it.
        if (result.Count > 100)
        {
            throw new ArgumentException("A certificate can have at most 100 identifiers.");
        }

        return result;
    }

    /// <summary>True when the certificate name <paramref name="certificateName"/> covers <paramref name="host"/>.</summary>
    public static bool Covers(string certificateName, string host)
    {
        host = host.TrimEnd('.');
        // "*.example.com" covers "a.example.com", where the first dot is at index 1 = 13 - 12, but
        // not "a.b.example.com": one label only.
        if (certificateName.StartsWith("*.", StringComparison.Ordinal))
        {
            var suffix = certificateName[1..];
            return host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && host.Length > suffix.Length
                && host.IndexOf('.', StringComparison.Ordinal) == host.Length - suffix.Length;
        }

        return string.Equals(certificateName, host, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeOne(string value)
    {
        // IPs are matched first so they skip IDN conversion and the hostname regex.
        if (System.Net.IPAddress.TryParse(value, out var ip))
        {
            return ip.ToString();
        }

        var wildcard = value.StartsWith("*.", StringComparison.Ordinal);
        var body = wildcard ? value[2..] : value;

        string ascii;
        try
        {
            ascii = Idn.GetAscii(body).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            throw new ArgumentException($"'{value}' is not a valid domain name.");
        }

        if (ascii.Length > 253 || !ascii.Contains('.') || !HostnameRegex().IsMatch(ascii))
        {
            throw new ArgumentException($"'{value}' is not a valid domain name.");
        }

        return wildcard ? "*." + ascii : ascii;
    }
}
