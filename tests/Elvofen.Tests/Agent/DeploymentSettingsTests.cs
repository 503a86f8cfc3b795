/*
 * Tests DeploymentTaskSettings.Merge, which combines the tasks a client sends with the stored
 * ones, and LegacyDeploymentUpgrade.FromLegacy, which turns flat legacy settings into tasks. The
 * local Merge helper protects a password by prefixing "protected:", so stored values are easy to
 * recognise in the asserts.
 */
using Elvofen.Agent.Data;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;

namespace Elvofen.Tests.Agent;

public class DeploymentSettingsTests
{
    private static List<DeploymentTask> Merge(IReadOnlyList<DeploymentTask> existing, params DeploymentTask[] input) =>
        DeploymentTaskSettings.Merge(existing, input, p => "protected:" + p);

    [Fact]
    public void Merge_protects_keeps_and_removes_passwords_and_keeps_run_history()
    {
        var ran = DateTimeOffset.UtcNow;
        DeploymentTask Stored(DeploymentTaskKind kind) => new()
        {
            Kind = kind, Path = "x", ProtectedPfxPassword = "protected:old",
            LastRunAt = ran, LastOutcome = DeploymentTaskOutcome.FailedIgnored, LastMessage = "earlier",
        };
        var kept = Stored(DeploymentTaskKind.ExportPfx);
        var removed = Stored(DeploymentTaskKind.IisCentralStore);
        var changed = Stored(DeploymentTaskKind.ExportPfx);
        var switched = Stored(DeploymentTaskKind.ExportPem);

        // Traced per input: kept sends a null password and keeps the stored one; removed sends ""
        // and is cleared; changed sends "new", which is protected, and its HasPfxPassword false is
        // overridden; switched is a PEM task, so its password is dropped; the new task gets
        // "fresh". Kept's client-sent Succeeded is discarded.
        var merged = Merge([kept, removed, changed, switched],
            new() { Id = kept.Id, Kind = DeploymentTaskKind.ExportPfx, Path = "x", PfxPassword = null, LastOutcome = DeploymentTaskOutcome.Succeeded },
            new() { Id = removed.Id, Kind = DeploymentTaskKind.IisCentralStore, PfxPassword = "" },
            new() { Id = changed.Id, Kind = DeploymentTaskKind.ExportPfx, Path = "x", PfxPassword = "new", HasPfxPassword = false },
            new() { Id = switched.Id, Kind = DeploymentTaskKind.ExportPem, Path = "x", PfxPassword = "ignored" },
            new() { Kind = DeploymentTaskKind.ExportPfx, Path = "y", PfxPassword = "fresh" });

        Assert.Equal(["protected:old", null, "protected:new", null, "protected:fresh"], merged.Select(t => t.ProtectedPfxPassword));
        Assert.Equal([true, false, true, false, true], merged.Select(t => t.HasPfxPassword));
        // History comes from the stored task, never from the client; a new task has none.
        Assert.All(merged.Take(4), t => Assert.Equal((ran, DeploymentTaskOutcome.FailedIgnored, "earlier"), (t.LastRunAt!.Value, t.LastOutcome!.Value, t.LastMessage!)));
        Assert.Null(merged[4].LastOutcome);
    }

    [Fact]
    public void Merge_keeps_only_the_fields_of_each_tasks_kind()
    {
        // Settings that belong to other kinds are dropped. "smtp iis;SMTP" is split on space and
        // semicolon, uppercased and de-duplicated, giving "IIS,SMTP".
        var merged = Merge([],
            new() { Kind = DeploymentTaskKind.Exchange, ExchangeServices = "smtp iis;SMTP", PrivateKeyAccounts = "NetworkService", SqlInstance = "DB" },
            new() { Kind = DeploymentTaskKind.SqlServer, SqlInstance = @"HOST\SQLEXPRESS", ExchangeServices = "IIS" },
            new() { Kind = DeploymentTaskKind.SqlServer, SqlInstance = @"HOST\" },
            new() { Kind = DeploymentTaskKind.RestartService, ServiceName = "  W3SVC ", TimeoutSeconds = 1 });

        Assert.Equal(("IIS,SMTP", null, null), (merged[0].ExchangeServices, merged[0].PrivateKeyAccounts, merged[0].SqlInstance));
        // Only the instance name after the backslash is kept, and "HOST\" with nothing after it
        // leaves null.
        Assert.Equal(("SQLEXPRESS", null), (merged[1].SqlInstance, merged[1].ExchangeServices));
        Assert.Null(merged[2].SqlInstance);
        // The service name is trimmed, and a timeout of 1 is raised to 5.
        Assert.Equal(("W3SVC", 5), (merged[3].ServiceName, merged[3].TimeoutSeconds));
    }

    [Fact]
    public void Merge_rejects_too_many_tasks_duplicate_ids_and_missing_settings()
    {
        var id = Guid.NewGuid();
        // One task more than MaxTasks, which the message gives as 50.
        var many = Enumerable.Range(0, DeploymentTaskSettings.MaxTasks + 1).Select(_ => new DeploymentTask { Kind = DeploymentTaskKind.ExportPem, Path = "p" }).ToArray();

        Assert.Contains("at most 50", Assert.Throws<ArgumentException>(() => Merge([], many)).Message);
        Assert.Contains("same id", Assert.Throws<ArgumentException>(() => Merge([],
            new() { Id = id, Kind = DeploymentTaskKind.ExportPem, Path = "p" }, new() { Id = id, Kind = DeploymentTaskKind.ExportPem, Path = "q" })).Message);
        // Task numbers in messages count from 1 and show the kind's display name.
        Assert.Equal("Deployment task 2 (Run program): a path is required.", Assert.Throws<ArgumentException>(() => Merge([],
            new() { Kind = DeploymentTaskKind.ExportPem, Path = "p" }, new() { Kind = DeploymentTaskKind.RunProgram })).Message);
        // OWA isn't one of the accepted Exchange services, so its name is quoted in the error.
        Assert.StartsWith("Deployment task 1 (Exchange Server): \"OWA\" isn't", Assert.Throws<ArgumentException>(() => Merge([],
            new DeploymentTask { Kind = DeploymentTaskKind.Exchange, ExchangeServices = "IIS,OWA" })).Message);
    }

    [Fact]
    public void Legacy_settings_become_store_bindings_and_export_tasks()
    {
        // Traced: the store is on with a blank name, which becomes "My"; site 3 is used; port 0
        // becomes 443; removal of superseded certificates stays off; and both export paths yield
        // one task each.
        var tasks = LegacyDeploymentUpgrade.FromLegacy(true, " ", IisDeploymentMode.UpdateMatchingBindings, 3, 0, false, @"C:\out.pfx", @"C:\pem");

        Assert.Equal(
            [DeploymentTaskKind.CertificateStore, DeploymentTaskKind.IisBindings, DeploymentTaskKind.ExportPfx, DeploymentTaskKind.ExportPem],
            tasks.Select(t => t.Kind));
        Assert.Equal(("My", false), (tasks[0].StoreName, tasks[0].RemoveSuperseded));
        Assert.Equal(("My", IisDeploymentMode.UpdateMatchingBindings, 3L, 443), (tasks[1].StoreName, tasks[1].IisMode, tasks[1].IisSiteId!.Value, tasks[1].HttpsPort));
        Assert.Equal([@"C:\out.pfx", @"C:\pem"], tasks.Skip(2).Select(t => t.Path));

        // Without the store there's no certificate for a binding to point at.
        Assert.Empty(LegacyDeploymentUpgrade.FromLegacy(false, "My", IisDeploymentMode.AddOrUpdateSiteBindings, 1, 443, true, null, " "));
    }
}
