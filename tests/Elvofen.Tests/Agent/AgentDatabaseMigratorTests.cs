/*
 * Runs AgentDatabaseMigrator and LegacyDeploymentUpgrade against real SQLite files in a temporary
 * folder. Each test instance creates that folder and Dispose deletes it. One test checks that a
 * backup keeps rows still held only in the write-ahead log, and that Restore puts them back over a
 * changed database. The other migrates a fresh database, inserts a row in the old flat-column
 * shape, and checks that the upgrade turns it into tasks exactly once.
 */
using Elvofen.Agent.Data;
using Elvofen.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elvofen.Tests.Agent;

public sealed class AgentDatabaseMigratorTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and database.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("elvofen-db-").FullName;

    private string Database => Path.Combine(_folder, "agent.db");

    public void Dispose()
    {
        // Pooled connections from the migration test would keep the files open, and deleting the
        // folder could then fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void Backup_holds_the_pages_still_in_the_write_ahead_log_and_Restore_puts_them_back()
    {
        string backup;
        // Without pooling, disposing the connection actually closes the file.
        using (var live = new SqliteConnection($"Data Source={Database};Pooling=False"))
        {
            live.Open();
            // With automatic checkpoints off, the inserted row stays in the -wal file instead of
            // agent.db, as the next assert confirms.
            Execute(live, "PRAGMA journal_mode=WAL; PRAGMA wal_autocheckpoint=0; CREATE TABLE t(v TEXT); INSERT INTO t VALUES ('kept');");
            Assert.True(new FileInfo(Database + "-wal").Length > 0);

            // The backup is taken while the row exists only in the log, so a backup that copied
            // just agent.db would lose it.
            backup = AgentDatabaseMigrator.Backup(Database, "Next");
            // After this delete the live table is empty, so reading 'kept' later can only come
            // from the restore.
            Execute(live, "DELETE FROM t;");
        }
        Assert.EndsWith("-before-Next.db", backup);

        AgentDatabaseMigrator.Restore(backup, Database);

        using var restored = new SqliteConnection($"Data Source={Database};Pooling=False");
        restored.Open();
        using var read = restored.CreateCommand();
        read.CommandText = "SELECT v FROM t";
        Assert.Equal("kept", read.ExecuteScalar());
    }

    [Fact]
    public async Task A_new_database_is_created_and_certificates_saved_before_deployment_tasks_become_tasks()
    {
        await using var services = new ServiceCollection()
            .AddDbContext<AgentDbContext>(o => o.UseSqlite($"Data Source={Database}"))
            .BuildServiceProvider();
        await AgentDatabaseMigrator.MigrateAsync(services, Database, NullLogger.Instance);
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();

        // A row as an earlier build saved it: flat deployment columns and no task list.
        var id = Guid.NewGuid();
        // The interpolated values become SQL parameters, not text pasted into the statement.
        await db.Database.ExecuteSqlAsync($"""
            INSERT INTO "Certificates" ("Id", "Name", "Domains", "KeyType", "ChallengeType", "HttpChallengeMode", "AutoRenew",
                "RenewWhenRemainingLifetimePercent", "RenewalMode", "ConsecutiveFailures", "DeployToWindowsStore", "WindowsStoreName",
                "IisDeploymentMode", "HttpsPort", "RemoveSupersededCertificate", "PfxExportPath")
            VALUES ({id}, {"old"}, {"[\"old.example.com\"]"}, {"Rsa2048"}, {"Http01"}, {"BuiltInListener"}, {true},
                {33}, {"LifetimePercentage"}, {0}, {true}, {"WebHosting"},
                {"AddOrUpdateSiteBindings"}, {8443}, {false}, {"/srv/old.pfx"})
            """);

        // The first run converts the one legacy row, and the second finds nothing to convert.
        Assert.Equal(1, await LegacyDeploymentUpgrade.RunAsync(db, NullLogger.Instance, default));
        Assert.Equal(0, await LegacyDeploymentUpgrade.RunAsync(db, NullLogger.Instance, default));

        var tasks = (await db.Certificates.AsNoTracking().SingleAsync(c => c.Id == id)).DeploymentTasks;
        Assert.Equal([DeploymentTaskKind.CertificateStore, DeploymentTaskKind.IisBindings, DeploymentTaskKind.ExportPfx], tasks.Select(t => t.Kind));
        Assert.Equal(("WebHosting", false), (tasks[0].StoreName, tasks[0].RemoveSuperseded));
        Assert.Equal(8443, tasks[1].HttpsPort);
        Assert.Equal("/srv/old.pfx", tasks[2].Path);
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
