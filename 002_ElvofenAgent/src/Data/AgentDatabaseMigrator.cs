using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Elvofen.Agent.Data;

/// <summary>
/// Migrates the agent database at startup with a backup in front of it: the database file is
/// copied (including any in-flight WAL pages) before a migration that has anything pending is
/// applied, and the copy is restored if that migration throws.
/// </summary>
internal static class AgentDatabaseMigrator
{
    // A few generations is enough to step back several versions; more than that is just disk.
    private const int BackupsToKeep = 5;

    public static async Task MigrateAsync(
        IServiceProvider services, string databasePath, ILogger logger, CancellationToken ct = default)
    {
        // A context lives in a scope per phase, never for the whole method, so no connection
        // stays open across the backup and a possible restore.
        List<string> pending;
        // Applied migrations this binary doesn't know, i.e. ones recorded by a newer build.
        List<string> unknown;

        await using (var scope = services.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            var applied = (await db.Database.GetAppliedMigrationsAsync(ct)).ToList();
            pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
            unknown = applied.Except(db.Database.GetMigrations()).ToList();

            // No applied migrations means a fresh file, so migrating without a backup loses
            // nothing.
            if (applied.Count == 0)
            {
                // First run: there is no prior schema to lose.
                await db.Database.MigrateAsync(ct);
                await LegacyDeploymentUpgrade.RunAsync(db, logger, ct);
                logger.LogInformation("Created the agent database ({Count} migrations)", pending.Count);
                return;
            }
        }

        // The database already exists and its schema may differ from what this binary ships.
        // A newer agent may have moved ahead — applying this binary's migrations could fail
        // partway and leave the schema somewhere between the two, so run as-is.
        if (unknown.Count > 0)
        {
            logger.LogWarning(
                "The agent database was upgraded by a newer version ({Migrations}); running without " +
                "schema changes.", string.Join(", ", unknown));
            return;
        }

        // Nothing pending: a normal startup. Don't copy the file every time.
        if (pending.Count == 0)
            return;

        // The backup name carries the first pending migration, marking the schema it was taken
        // before.
        var backupPath = Backup(databasePath, pending[0]);
        logger.LogInformation(
            "Backed up the agent database to {Backup} before applying {Count} migration(s): {Migrations}",
            backupPath, pending.Count, string.Join(", ", pending));

        try
        {
            await using var scope = services.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            await db.Database.MigrateAsync(ct);
            await LegacyDeploymentUpgrade.RunAsync(db, logger, ct);
            logger.LogInformation("Agent database upgraded.");
        }
        catch (Exception ex)
        {
            logger.LogCritical(ex,
                "Upgrading the agent database failed. Restoring the backup {Backup}.", backupPath);
            // Restore runs only after the scope above is disposed, so this method holds no
            // connection on the file while it is replaced.
            Restore(backupPath, databasePath);
            // Rethrown so startup fails instead of running on the restored older schema with newer
            // code.
            throw;
        }

        // Pruning runs only after a successful upgrade, so a failed one never deletes the copy
        // just restored.
        PruneBackups(databasePath);
    }

    private static string BackupDirectory(string databasePath) =>
        Path.Combine(Path.GetDirectoryName(databasePath)!, "backups");

    /// <summary>
    /// A consistent copy of <paramref name="databasePath"/>, including pages still sitting in
    /// its write-ahead log — a raw file copy of a live WAL database would miss every write
    /// since the last checkpoint.
    /// </summary>
    internal static string Backup(string databasePath, string beforeMigration)
    {
        var directory = Directory.CreateDirectory(BackupDirectory(databasePath));
        // Second resolution: two backups in the same second before the same migration would share
        // a name.
        var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        var backupPath = Path.Combine(
            directory.FullName, $"{Path.GetFileNameWithoutExtension(databasePath)}-{stamp}-before-{beforeMigration}.db");

        // Read-only and unpooled, so the backup neither writes the live file nor leaves a pooled
        // handle open on it.
        using var source = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString());
        using var copy = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = backupPath,
            Pooling = false
        }.ToString());

        source.Open();
        copy.Open();
        // The SQLite online backup API copies through the WAL, giving the consistent copy a raw
        // file copy wouldn't.
        source.BackupDatabase(copy);
        return backupPath;
    }

    /// <summary>Copies a backup back over the live database after deleting its stale journal files.</summary>
    internal static void Restore(string backupPath, string databasePath)
    {
        // Pooled connections would keep handles on the file and its journals, blocking the deletes
        // and the copy.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A leftover -wal from the failed migration would be replayed onto the restored file, so
        // the journals go first.
        foreach (var extension in new[] { "-wal", "-shm", "-journal" })
            File.Delete(databasePath + extension);
        File.Copy(backupPath, databasePath, overwrite: true);
    }

    /// <summary>Keeps the newest <see cref="BackupsToKeep"/> backups by creation time and deletes the rest.</summary>
    private static void PruneBackups(string databasePath)
    {
        var directory = BackupDirectory(databasePath);
        if (!Directory.Exists(directory))
            return;

        // Any *.db in the folder counts, including files not made by Backup.
        var backups = new DirectoryInfo(directory).GetFiles("*.db")
            .OrderByDescending(f => f.CreationTimeUtc)
            .ToList();
        foreach (var stale in backups.Skip(BackupsToKeep))
        {
            try { stale.Delete(); }
            catch (IOException) { /* best effort; a still-open backup isn't a failure */ }
        }
    }
}
