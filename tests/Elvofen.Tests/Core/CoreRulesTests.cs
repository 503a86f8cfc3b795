/*
 * Pins down the core rules through fixed inputs. It covers how domain names are normalized,
 * limited and matched against wildcards, and when the renewal planner schedules the next renewal
 * and how long it waits between retries. It also covers how Exchange service lists parse, the
 * priority of health states, and that a CA without staging refuses a staging directory.
 */
using Elvofen.Core.Models;
using Elvofen.Core.Renewal;

namespace Elvofen.Tests.Core;

public class DomainNamesTests
{
    [Fact]
    public void Normalize_maps_idn_wildcards_and_ip_literals_and_dedupes()
    {
        // Each name is trimmed and lowercased, an IDN becomes its ASCII form, a trailing dot is
        // dropped and an IPv6 literal is shortened. "EXAMPLE.com" repeats "example.com." and the
        // empty entry is dropped.
        var result = DomainNames.Normalize([" Bücher.Example ", "*.Example.COM", "example.com.", "EXAMPLE.com", "::0001", ""]);

        Assert.Equal(["xn--bcher-kva.example", "*.example.com", "example.com", "::1"], result);
    }

    /// <summary>
    /// A single label, a leading hyphen, an empty label and an underscore are each refused.
    /// </summary>
    [Theory]
    [InlineData("localhost")]
    [InlineData("-bad.example.com")]
    [InlineData("a..example.com")]
    [InlineData("under_score.example.com")]
    public void Normalize_rejects_invalid_names(string name) =>
        Assert.Throws<ArgumentException>(() => DomainNames.Normalize([name]));

    [Fact]
    public void Normalize_counts_the_limit_after_dedupe()
    {
        var names = Enumerable.Range(0, 100).Select(i => $"h{i}.example.com").ToList();

        // 200 entries with 100 distinct names pass, while 101 distinct names throw.
        Assert.Equal(100, DomainNames.Normalize([.. names, .. names]).Count);
        Assert.Throws<ArgumentException>(() => DomainNames.Normalize([.. names, "one-more.example.com"]));
    }

    /// <summary>
    /// A wildcard stands for exactly one label and never for the bare parent. Matching ignores case
    /// and a trailing dot on the host.
    /// </summary>
    [Theory]
    [InlineData("*.example.com", "a.example.com", true)]
    [InlineData("*.example.com", "A.Example.com.", true)]
    [InlineData("*.example.com", "a.b.example.com", false)]
    [InlineData("*.example.com", "example.com", false)]
    [InlineData("example.com", "EXAMPLE.COM", true)]
    [InlineData("example.com", "www.example.com", false)]
    public void Covers_matches_one_label_under_a_wildcard(string certificateName, string host, bool expected) =>
        Assert.Equal(expected, DomainNames.Covers(certificateName, host));
}

public class RenewalPlannerTests
{
    private static readonly DateTimeOffset Issued = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static ManagedCertificate Certificate(RenewalMode mode, int percent = 33) => new()
    {
        NotBefore = Issued,
        NotAfter = Issued.AddDays(90),
        RenewalMode = mode,
        RenewWhenRemainingLifetimePercent = percent,
    };

    [Fact]
    public void The_ari_window_is_followed_only_in_ari_mode()
    {
        var window = new RenewalWindow(Issued.AddDays(40), Issued.AddDays(42));

        // A seeded Random keeps the pick inside the window repeatable.
        var ari = RenewalPlanner.CalculateNextRenewal(Certificate(RenewalMode.Ari), window, new Random(1));
        var percentage = RenewalPlanner.CalculateNextRenewal(Certificate(RenewalMode.LifetimePercentage, 50), window);

        Assert.InRange(ari, window.Start, window.End);
        // With 50 % remaining of a 90-day lifetime, renewal falls on day 45 and the window is
        // ignored.
        Assert.Equal(Issued.AddDays(45), percentage);
    }

    /// <summary>
    /// Due time is NotBefore plus lifetime times (1 − percent/100). For example, 90 × 0.67 = 60.3
    /// days, which is 86832 minutes, so Ari mode without a window ignores the given 50.
    /// </summary>
    [Theory]
    [InlineData(RenewalMode.Ari, 50, 86832)]                 // no window: the default 33 %, day 60.3
    [InlineData(RenewalMode.LifetimePercentage, 0, 128304)]  // clamped to 1 %, day 89.1
    [InlineData(RenewalMode.LifetimePercentage, 100, 12960)] // clamped to 90 %, day 9
    public void Without_a_window_the_remaining_lifetime_percentage_decides(RenewalMode mode, int percent, int minutes) =>
        Assert.Equal(Issued.AddMinutes(minutes), RenewalPlanner.CalculateNextRenewal(Certificate(mode, percent), null));

    /// <summary>
    /// The cases fit a delay that starts at 30 minutes and doubles per failure after the first (3
    /// failures: 30 × 2 × 2 = 120), capped at 720 minutes.
    /// </summary>
    [Theory]
    [InlineData(0, 30)]
    [InlineData(1, 30)]
    [InlineData(3, 120)]
    [InlineData(6, 720)]
    [InlineData(20, 720)]
    public void Retries_back_off_up_to_twelve_hours(int failures, int minutes)
    {
        var now = Issued;
        Assert.Equal(TimeSpan.FromMinutes(minutes), RenewalPlanner.RetryDelay(failures, now.AddDays(30), now));
    }

    [Fact]
    public void Retries_are_capped_at_an_hour_within_a_day_of_expiry()
    {
        var now = Issued;
        Assert.Equal(TimeSpan.FromHours(1), RenewalPlanner.RetryDelay(5, now.AddHours(20), now));
        // Thirty minutes is already under the one-hour cap, so a past expiry leaves it unchanged.
        Assert.Equal(TimeSpan.FromMinutes(30), RenewalPlanner.RetryDelay(1, now.AddHours(-1), now));
    }
}

public class CoreModelTests
{
    [Fact]
    public void Exchange_services_parse_in_a_fixed_order_and_refuse_unknown_names()
    {
        // Separators may be ';', ',' or spaces, names ignore case, and duplicates collapse to one.
        Assert.Equal(["IIS", "SMTP", "POP"], ExchangeServiceNames.Parse("pop; SMTP iis,smtp"));
        Assert.Empty(ExchangeServiceNames.Parse(" ,; "));
        var error = Assert.Throws<ArgumentException>(() => ExchangeServiceNames.Parse("IIS,UM"));
        Assert.Contains("\"UM\"", error.Message);
    }

    /// <summary>
    /// A missing NotAfter with no result means never requested. Expiry outranks a failed renewal, a
    /// failure outranks a due date, and a due date in the past gives RenewalDue.
    /// </summary>
    [Theory]
    [InlineData(null, null, null, CertificateHealth.NotRequested)]
    [InlineData(null, false, null, CertificateHealth.Error)]
    [InlineData(-1, false, null, CertificateHealth.Expired)]
    [InlineData(10, false, null, CertificateHealth.Error)]
    [InlineData(10, true, -1, CertificateHealth.RenewalDue)]
    [InlineData(10, true, 5, CertificateHealth.Ok)]
    public void Health_checks_run_in_priority_order(int? expiresInDays, bool? lastSucceeded, int? dueInDays, CertificateHealth expected)
    {
        var now = DateTimeOffset.UtcNow;
        var certificate = new ManagedCertificate
        {
            NotAfter = expiresInDays is { } e ? now.AddDays(e) : null,
            LastRenewalSucceeded = lastSucceeded,
            NextRenewalDue = dueInDays is { } d ? now.AddDays(d) : null,
        };

        Assert.Equal(expected, certificate.GetHealth(now));
    }

    [Fact]
    public void A_ca_without_staging_refuses_a_staging_directory()
    {
        var zeroSsl = KnownCertificateAuthorities.Find("ZEROSSL")!;

        Assert.Equal(zeroSsl.ProductionDirectory, zeroSsl.GetDirectory(staging: false));
        Assert.Throws<InvalidOperationException>(() => zeroSsl.GetDirectory(staging: true));
    }
}
