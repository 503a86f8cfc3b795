using Elvofen.Agent.Iis;
using Elvofen.Core.Models;

namespace Elvofen.Tests.Agent;

public class IisBindingPlannerTests
{
    /// <summary>
    /// Thumbprints passed as the new and the previous certificate.
    /// </summary>
    private const string New = "NEW0";
    private const string Old = "OLD0";

    private static IisBinding Https(string host, string? thumbprint, int port = 443) =>
        new("https", $"*:{port}:{host}", host, port, "*", thumbprint, true);

    private static readonly IisSite Target = new(1, "Target", "Started", "", [Https("www.example.com", "OTHER")]);
    private static readonly IisSite Elsewhere = new(2, "Elsewhere", "Started", "",
        [Https("old.example.org", Old), Https("api.example.com", "OTHER"), Https("taken.example.com", "OTHER"), Https("done.example.com", New)]);

    private static IisBindingPlan Plan(IisDeploymentMode mode, long? siteId = 1, bool allSites = false, params string[] domains) =>
        IisBindingPlanner.Plan([Target, Elsewhere], domains, mode, siteId, 443, New, Old, allSites);

    private static List<string> Changes(IisBindingPlan plan) => plan.Actions.Select(a => a switch
    {
        UpdateBindingAction u => $"update {a.SiteId} {u.BindingInformation}",
        AddBindingAction add => $"add {a.SiteId} {add.BindingInformation}",
        _ => "?",
    }).ToList();

    [Fact]
    public void Site_mode_updates_the_previous_certificate_anywhere_matches_names_on_its_site_and_adds_the_rest()
    {
        // www is updated on Target, shop is added there, and old.example.org is updated because it
        // holds the previous thumbprint; *.example.net matches nothing.
        var plan = Plan(IisDeploymentMode.AddOrUpdateSiteBindings, domains: ["www.example.com", "api.example.com", "shop.example.com", "*.example.net", "done.example.com"]);

        // api and done are bound only on Elsewhere, so each gets a warning instead of an action.
        Assert.Equal(["update 1 *:443:www.example.com", "update 2 *:443:old.example.org", "add 1 *:443:shop.example.com"], Changes(plan));
        // api is bound on another site, outside the selected site's scope.
        Assert.Equal(
            ["api.example.com:443 is already bound on site 'Elsewhere', so no binding was added to 'Target'.",
             "done.example.com:443 is already bound on site 'Elsewhere', so no binding was added to 'Target'."],
            plan.Warnings);
    }

    [Theory]
    [InlineData(IisDeploymentMode.UpdateMatchingBindings, false, "update 1 *:443:www.example.com|update 2 *:443:old.example.org|update 2 *:443:api.example.com|update 2 *:443:taken.example.com")]
    [InlineData(IisDeploymentMode.AddOrUpdateSiteBindings, true, "update 1 *:443:www.example.com|update 2 *:443:old.example.org|update 2 *:443:api.example.com|update 2 *:443:taken.example.com")]
    public void Hostname_matches_reach_other_sites_when_in_scope(IisDeploymentMode mode, bool allSites, string expected)
    {
        // The wildcard matches www, api and taken; done already holds the new certificate, so it
        // gets no update.
        var plan = Plan(mode, allSites: allSites, domains: ["*.example.com"]);

        Assert.Equal(expected.Split('|'), Changes(plan));
        Assert.Empty(plan.Warnings);
    }

    [Fact]
    public void A_missing_site_adds_nothing_and_warns()
    {
        // Site 9 doesn't exist, so nothing is added; the previous-certificate binding is still
        // updated.
        var plan = Plan(IisDeploymentMode.AddOrUpdateSiteBindings, siteId: 9, domains: ["new.example.com"]);

        Assert.Equal(["update 2 *:443:old.example.org"], Changes(plan));
        Assert.Contains("No IIS site is selected", Assert.Single(plan.Warnings));
    }

    [Fact]
    public void None_mode_plans_nothing()
    {
        // None mode yields no actions and no warnings, even for a matching name.
        var plan = Plan(IisDeploymentMode.None, domains: ["www.example.com"]);

        Assert.Empty(plan.Actions);
        Assert.Empty(plan.Warnings);
    }
}
