using Elvofen.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;

namespace Elvofen.Agent.Data;

/// <summary>
/// Converts certificates saved before deployment tasks existed (DeploymentTasks is null on
/// their rows) into deployment tasks built from their legacy flat deployment columns, then
/// saves them back. Idempotent: converted rows keep DeploymentTasks non-null and are skipped
/// on later startups.
/// </summary>
internal static class LegacyDeploymentUpgrade
{
    public static async Task<int> RunAsync(AgentDbContext db, ILogger logger, CancellationToken ct)
    {
        // Raw SQL is used because the mapped DeploymentTasks value cannot tell a NULL column from
        // an empty list. Only NULL rows are legacy, so rows already converted, even to an empty
        // list, are skipped.
        List<Guid> ids = await db.Database.SqlQueryRaw<Guid>(
            @"SELECT ""Id"" AS ""Value"" FROM ""Certificates"" WHERE ""DeploymentTasks"" IS NULL").ToListAsync(ct);

        foreach (Guid id in ids)
        {
            ManagedCertificate cert = await db.Certificates.SingleAsync(c => c.Id == id, ct);
            EntityEntry<ManagedCertificate> entry = db.Entry(cert);

            cert.DeploymentTasks = FromLegacy(
                Legacy<bool>("DeployToWindowsStore"),
                Legacy<string>("WindowsStoreName"),
                Enum.TryParse(Legacy<string>("IisDeploymentMode"), out IisDeploymentMode iis) ? iis : IisDeploymentMode.None,
                cert.IisSiteId,
                Legacy<int>("HttpsPort"),
                Legacy<bool>("RemoveSupersededCertificate"),
                Legacy<string?>("PfxExportPath"),
                Legacy<string?>("PemExportDirectory"));

            // The legacy columns are read as shadow properties through the change tracker. A NULL
            // column yields default(T), so a missing flag reads as false and a missing port as 0.
            T? Legacy<T>(string column) => entry.Property<T?>(column).CurrentValue;
        }
        if (ids.Count > 0)
        {
            // This is one save for all rows, so a failure leaves every row NULL and the whole
            // conversion is retried on the next startup.
            await db.SaveChangesAsync(ct);
            logger.LogInformation("Converted the deployment settings of {Count} certificate(s) into deployment tasks", ids.Count);
        }
        return ids.Count;
    }

    /// <summary>
    /// The task list implied by a certificate's legacy flat deployment settings.
    /// Store first, then bindings, then exports.
    /// </summary>
    internal static List<DeploymentTask> FromLegacy(bool deployToStore, string? storeName, IisDeploymentMode iisMode,
        long? iisSiteId, int httpsPort, bool removeSuperseded, string? pfxPath, string? pemDirectory)
    {
        // A blank store name means the personal store "My". The store and binding tasks share this
        // name.
        string store = string.IsNullOrWhiteSpace(storeName) ? "My" : storeName;
        var tasks = new List<DeploymentTask>();
        if (deployToStore)
        {
            tasks.Add(new DeploymentTask
            {
                Kind = DeploymentTaskKind.CertificateStore,
                StoreName = store,
                RemoveSuperseded = removeSuperseded,
            });
            // A binding is only created when the store task is, because the binding points at the
            // certificate in that store.
            if (iisMode != IisDeploymentMode.None)
            {
                tasks.Add(new DeploymentTask
                {
                    Kind = DeploymentTaskKind.IisBindings,
                    StoreName = store,
                    IisMode = iisMode,
                    IisSiteId = iisSiteId,
                    // Blank or out of range meant 443
                    HttpsPort = httpsPort is >= 1 and <= 65535 ? httpsPort : 443,
                });
            }
        }
        if (!string.IsNullOrWhiteSpace(pfxPath))
            tasks.Add(new DeploymentTask { Kind = DeploymentTaskKind.ExportPfx, Path = pfxPath });
        if (!string.IsNullOrWhiteSpace(pemDirectory))
            tasks.Add(new DeploymentTask { Kind = DeploymentTaskKind.ExportPem, Path = pemDirectory });

        return tasks;
    }
}
