using Elvofen.Core.Models;

namespace Elvofen.Core.Renewal;

/// <summary>
/// One renewal window: when to attempt, and (where the CA gave us one) when to stop.
/// </summary>
/// <remarks>
/// Populated from ACME Renewal Information (RFC 9773), which is how a CA tells its
/// clients to spread renewals across a window instead of everyone hitting 30 days
/// early. All timestamps are UTC.
/// </remarks>
public sealed record RenewalWindow(
    DateTimeOffset Start,
    DateTimeOffset End,
    DateTimeOffset? RetryAfter = null);

public static class RenewalPlanner
{
    /// <summary>
    /// Renew once this much of the lifetime remains when there is no ARI window to
    /// follow and the certificate carries no lifetime preference. Overridden per
    /// certificate by <see cref="ManagedCertificate.RenewWhenRemainingLifetimePercent"/>.
    /// </summary>
    public const int DefaultRemainingLifetimePercent = 33;

    /// <summary>
    /// When the next renewal should be attempted.
    /// </summary>
    /// <remarks>
    /// An ARI window wins over everything and a point in it is re-drawn uniformly on
    /// every attempt, spreading load across clients. Failing that, a
    /// <see cref="RenewalMode.LifetimePercentage"/> certificate uses its own
    /// threshold, and anything else falls back to
    /// <see cref="DefaultRemainingLifetimePercent"/>.
    /// </remarks>
    public static DateTimeOffset CalculateNextRenewal(
        ManagedCertificate certificate, RenewalWindow? ariWindow = null, Random? random = null)
    {
        // A certificate with either bound missing has no lifetime to measure, so it is due
        // immediately.
        if (certificate.NotBefore is not { } notBefore || certificate.NotAfter is not { } notAfter)
            return DateTimeOffset.UtcNow; // Not issued yet.

        // The ARI window is only honoured in Ari mode, and an empty or inverted window
        // is ignored so the percentage rule takes over.
        if (certificate.RenewalMode == RenewalMode.Ari
            && ariWindow is { End: var ariEnd, Start: var ariStart } && ariEnd > ariStart)
        {
            var span = ariEnd - ariStart;
            // NextDouble is in [0, 1), so the drawn time is never later than the window's end; a
            // two-day window yields anywhere from Start up to just before End.
            var offset = TimeSpan.FromTicks((long)((random ?? Random.Shared).NextDouble() * span.Ticks));
            return ariStart + offset;
        }

        // The clamp keeps a stored value of 0 or 100 from scheduling renewal at expiry or at
        // issue; anything outside 1 to 90 is pulled to the nearest bound.
        var remainingPercent = certificate.RenewalMode == RenewalMode.LifetimePercentage
            ? Math.Clamp(certificate.RenewWhenRemainingLifetimePercent, 1, 90)
            : DefaultRemainingLifetimePercent;
        var lifetime = notAfter - notBefore;
        // For a 90-day certificate at 33%, 29.7 days are subtracted, so renewal falls about 60
        // days after NotBefore.
        return notAfter - TimeSpan.FromTicks(lifetime.Ticks * remainingPercent / 100);
    }

    /// <summary>
    /// How long to wait before trying again after <paramref name="consecutiveFailures"/>
    /// failures in a row: 30 minutes, doubling up to 12 hours.
    /// </summary>
    /// <remarks>
    /// ACME's own advice is to back off rather than retry in a tight loop. Once the
    /// expiry is within a day the delay is capped at an hour — a certificate about
    /// to lapse shouldn't wait half a day to find out it's failing.
    /// </remarks>
    public static TimeSpan RetryDelay(int consecutiveFailures, DateTimeOffset? notAfter, DateTimeOffset now)
    {
        // Failures 0 and 1 both give 30 minutes; the fifth gives 480 minutes, and the sixth onward
        // stays at 720.
        var delay = TimeSpan.FromMinutes(Math.Min(
            30 * Math.Pow(2, Math.Max(0, consecutiveFailures - 1)),
            TimeSpan.FromHours(12).TotalMinutes));
        // This also applies once the certificate has already expired, since the remaining time is
        // then negative.
        if (notAfter is { } expiry && expiry - now < TimeSpan.FromDays(1) && delay > TimeSpan.FromHours(1))
            delay = TimeSpan.FromHours(1);
        return delay;
    }
}
