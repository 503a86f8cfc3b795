namespace Elvofen.Core.Models;

/// <summary>
/// The Exchange services Elvofen knows how to bind a certificate to.
/// </summary>
public static class ExchangeServiceNames
{
    /// <summary>
    /// The two that cover nearly every on-prem Exchange build: HTTPS for OWA,
    /// ECP, and EWS, and SMTP for relay.
    /// </summary>
    public const string Default = "IIS,SMTP";

    /// <summary>
    /// This order fixes the order Parse returns, and so the order of the PowerShell arguments.
    /// </summary>
    public static readonly IReadOnlyList<string> All = ["IIS", "SMTP", "IMAP", "POP"];

    /// <summary>
    /// Turns the <c>ExchangeServices</c> setting — comma, semicolon or space
    /// separated — into an ordered list, rejecting anything Elvofen can't enable
    /// rather than passing it to PowerShell blind.
    /// </summary>
    public static List<string> Parse(string? value)
    {
        // Null, empty or all-separator input gives no names, and Parse then returns an empty list
        // rather than Default.
        var names = (value ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Only the first unrecognised name is reported; matching ignores case, so "smtp" is
        // accepted.
        if (names.FirstOrDefault(n => !All.Contains(n, StringComparer.OrdinalIgnoreCase)) is { } unknown)
            throw new ArgumentException($"\"{unknown}\" isn't an Exchange service Elvofen can enable. Use {string.Join(", ", All)}.");

        // Dedupe and order by All so "SMTP,IIS" and "IIS,SMTP" produce the
        // same PowerShell invocation.
        return
        [
            .. All.Where(s => names.Contains(s, StringComparer.OrdinalIgnoreCase)),
        ];
    }
}
