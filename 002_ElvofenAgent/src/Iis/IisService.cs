/*
 * Reads and changes IIS site bindings through ServerManager. GetSites turns each Site into an
 * IisSite model, sorted by name without regard to case, and GetPhysicalPath and
 * GetThumbprintsInUse are built on it. Apply carries out a plan's update and add actions with one
 * certificate and commits them together. Every ServerManager is created and disposed inside the
 * shared gate lock, so reads and writes through one instance never overlap. When
 * applicationHost.config is missing, GetSites returns an empty list.
 */
using System.IO;
using Elvofen.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Web.Administration;

namespace Elvofen.Agent.Iis;

/// <summary>
/// Manages HTTPS bindings in IIS (applicationHost.config) via Microsoft.Web.Administration.
/// Certificate selection is per-binding by thumbprint.
/// </summary>
public sealed class IisService
{
    private static readonly string ApplicationHostConfig = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "inetsrv", "config", "applicationHost.config");

    private readonly ILogger<IisService> log;
    /// <summary>
    /// Serialises every ServerManager session opened by this instance.
    /// </summary>
    private readonly Lock gate = new();

    public IisService(ILogger<IisService> logger)
    {
        log = logger;
    }

    public bool IsAvailable => File.Exists(ApplicationHostConfig);

    public IReadOnlyList<IisSite> GetSites()
    {
        if (!IsAvailable) return [];
        lock (gate)
        {
            using var manager = new ServerManager();
            return manager.Sites.Select(ToModel).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Expanded physical path of the site's root application.</summary>
    public string? GetPhysicalPath(long siteId) => GetSites().FirstOrDefault(s => s.Id == siteId)?.PhysicalPath;

    public IReadOnlyList<string> Apply(IisBindingPlan plan, string thumbprint, string storeName)
    {
        if (plan.Actions.Count == 0) return [];
        // Turns hex text into bytes, so "A1B2" becomes {0xA1, 0xB2}. Odd-length or non-hex text
        // throws here, before IIS is touched.
        var hash = Convert.FromHexString(thumbprint);
        var applied = new List<string>();

        lock (gate)
        {
            using var manager = new ServerManager();
            foreach (IisBindingAction action in plan.Actions)
            {
                var site = manager.Sites.FirstOrDefault(s => s.Id == action.SiteId);
                // Actions whose site no longer exists are skipped and do not appear in the
                // returned list.
                if (site is null) continue;

                if (action is UpdateBindingAction update)
                {
                    var existing = site.Bindings.FirstOrDefault(b =>
                        b.Protocol == "https" && string.Equals(b.BindingInformation, update.BindingInformation, StringComparison.OrdinalIgnoreCase));
                    if (existing is null) continue;
                    // Keeps the old binding's SslFlags, such as SNI, so that replacing the binding
                    // only swaps the certificate.
                    var flags = existing.SslFlags;
                    site.Bindings.Remove(existing);
                    site.Bindings.Add(update.BindingInformation, hash, storeName, flags);
                    applied.Add($"Updated https binding {update.BindingInformation} on '{site.Name}' ({update.Reason})");
                }
                else if (action is AddBindingAction add)
                {
                    // New bindings are always created with SNI enabled.
                    site.Bindings.Add(add.BindingInformation, hash, storeName, SslFlags.Sni);
                    applied.Add($"Added https binding {add.BindingInformation} (SNI) to '{site.Name}'");
                }
            }

            // A single commit after the loop writes every change at once. Edits made to a disposed
            // manager without this call are not saved.
            manager.CommitChanges();
        }

        // Logging happens after the lock is released.
        foreach (var change in applied) log.LogInformation("{Change}", change);
        return applied;
    }

    public HashSet<string> GetThumbprintsInUse() => GetSites()
        .SelectMany(s => s.Bindings)
        .Where(b => b.CertificateThumbprint is not null)
        .Select(b => b.CertificateThumbprint!)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static IisSite ToModel(Site site)
    {
        string state;
        // Any exception while reading State is reported as "Unknown".
        try { state = site.State.ToString(); } catch { state = "Unknown"; }

        string? physicalPath = null;
        try
        {
            // Uses the root application's root virtual directory and expands variables like
            // %SystemDrive%. Any failure leaves the path null.
            var raw = site.Applications["/"]?.VirtualDirectories["/"]?.PhysicalPath;
            physicalPath = raw is null ? null : Environment.ExpandEnvironmentVariables(raw);
        }
        catch
        {
        }

        var bindings = site.Bindings.Select(b =>
        {
            var info = b.BindingInformation ?? "";
            // For "*:443:shop" the parts are "*", "443", "shop", giving port 443. A missing or
            // non-numeric port gives 0.
            var parts = info.Split(':');
            var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 0;

            string? thumbprint = null;
            var sslFlags = false;
            if (b.Protocol == "https")
            {
                var hash = b.CertificateHash;
                // A null or empty certificate hash gives a null thumbprint. Non-https bindings
                // never get a thumbprint or the SNI flag.
                thumbprint = hash is { Length: > 0 } ? Convert.ToHexString(hash) : null;
                sslFlags = b.SslFlags.HasFlag(SslFlags.Sni);
            }

            return new IisBinding(b.Protocol, info, b.Host ?? "", port, parts.Length > 0 ? parts[0] : "*",
                thumbprint, sslFlags);
        }).ToList();

        return new IisSite(site.Id, site.Name, state, physicalPath, bindings);
    }
}
