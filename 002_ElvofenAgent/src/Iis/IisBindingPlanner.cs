/*
 * Plans, without touching IIS, which HTTPS bindings should switch to a new certificate and which
 * bindings to add. A first pass queues updates for bindings still on the previous certificate, and
 * for in-scope bindings whose host matches a domain. In AddOrUpdateSiteBindings mode, a second
 * pass adds bindings to the selected site for plain hostnames that no site binds on the HTTPS port
 * yet.
 */
using Elvofen.Core.Models;

namespace Elvofen.Agent.Iis;

public static class IisBindingPlanner
{
    /// <summary>
    /// The binding changes for one certificate, nothing else.
    /// </summary>
    public static IisBindingPlan Plan(
        IReadOnlyList<IisSite> sites,
        IReadOnlyList<string> domains,
        IisDeploymentMode mode,
        long? siteId,
        int httpsPort,
        string newThumbprint,
        string? previousThumbprint,
        bool updateAllMatchingSites = false)
    {
        var actions = new List<IisBindingAction>();
        var warnings = new List<string>();

        // None skips both passes, so even bindings on the previous certificate stay as they are.
        if (mode == IisDeploymentMode.None)
            return new IisBindingPlan(actions, warnings);

        foreach (var site in sites)
        {
            // In AddOrUpdateSiteBindings only the selected site counts unless
            // updateAllMatchingSites is set; UpdateMatchingBindings takes every site; any other
            // mode puts no site in scope.
            var inScope = mode == IisDeploymentMode.AddOrUpdateSiteBindings
                ? site.Id == siteId || updateAllMatchingSites
                : mode == IisDeploymentMode.UpdateMatchingBindings;
            foreach (var binding in site.Bindings.Where(b => b.IsHttps))
            {
                if (SameThumbprint(binding.CertificateThumbprint, newThumbprint))
                    continue; // already deployed, idempotent

                // Replacing the previous certificate ignores scope and hostname, so it reaches
                // matching bindings on any site.
                if (previousThumbprint is not null && SameThumbprint(binding.CertificateThumbprint, previousThumbprint))
                {
                    actions.Add(new UpdateBindingAction(site.Id, site.Name, binding.BindingInformation, "used the previous certificate"));
                    continue;
                }

                // Bindings with an empty host never match by hostname.
                if (inScope && binding.Host.Length > 0 && domains.Any(d => DomainNames.Covers(d, binding.Host)))
                    actions.Add(new UpdateBindingAction(site.Id, site.Name, binding.BindingInformation, $"hostname {binding.Host} matches"));
            }
        }

        if (mode == IisDeploymentMode.AddOrUpdateSiteBindings)
        {
            var target = sites.FirstOrDefault(s => s.Id == siteId);
            if (target is null)
            {
                warnings.Add("No IIS site is selected on the task or the certificate (or it no longer exists), so no new bindings were added.");
            }
            else
            {
                // Wildcard names and IP literals get no new binding; with port 443 and
                // shop.example the binding string is *:443:shop.example.
                foreach (var domain in domains.Where(d => !d.StartsWith("*.", StringComparison.Ordinal) && !System.Net.IPAddress.TryParse(d, out _)))
                {
                    var existing = sites
                        .SelectMany(s => s.Bindings.Where(b => b.IsHttps && b.Port == httpsPort && string.Equals(b.Host, domain, StringComparison.OrdinalIgnoreCase)).Select(b => (Site: s, Binding: b)))
                        .FirstOrDefault();
                    // No match leaves the default tuple with a null Site; a host already bound on
                    // the target itself adds nothing here.
                    if (existing.Site is null)
                        actions.Add(new AddBindingAction(target.Id, target.Name, $"*:{httpsPort}:{domain}", domain));
                    else if (existing.Site.Id != target.Id)
                        warnings.Add($"{domain}:{httpsPort} is already bound on site '{existing.Site.Name}', so no binding was added to '{target.Name}'.");
                }
            }
        }

        return new IisBindingPlan(actions, warnings);
    }

    // Case may vary between tools that write thumbprints.
    private static bool SameThumbprint(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
