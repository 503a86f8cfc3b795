/*
 * Runs RenewalScheduler in this process, wired with the same service registrations the test lists,
 * against pebble. It uses a temporary data folder and SQLite file that are migrated before use.
 * Two certificates are stored on a pebble account: one whose renewal time has passed and one not
 * due for 20 days. After one scheduler pass, only the due certificate must be renewed and the
 * other left untouched. A fresh scope is used so the checks read what the scheduler saved.
 */
using Elvofen.Acme;
using Elvofen.Agent;
using Elvofen.Agent.Challenges;
using Elvofen.Agent.Data;
using Elvofen.Agent.Dns;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Management;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Elvofen.Tests.Agent.EndToEnd;

/// <summary>
/// The scheduler in this process, built as Program.cs builds it, against pebble; in the running
/// agent's collection because both answer http-01 on pebble's port.
/// </summary>
[Collection(AgentCollection.Name)]
public sealed class RenewalSchedulerTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance holds the database and the agent's data.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("elvofen-scheduler-").FullName;

    public void Dispose()
    {
        // Releases pooled SQLite connections that would keep agent.db open, so the folder can be
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public async Task RunOnce_renews_what_is_due_and_leaves_the_rest()
    {
        var database = Path.Combine(_data, "agent.db");
        var services = new ServiceCollection()
            .AddLogging()
            .Configure<AgentOptions>(o =>
            {
                o.DataDirectory = _data;
                // The scheduler's own http-01 listener serves tokens on pebble's port 5002, the
                // same port the running agent uses.
                o.HttpChallengePrefix = "http://+:5002/.well-known/acme-challenge/";
            })
            .AddDbContext<AgentDbContext>(o => o.UseSqlite($"Data Source={database}"))
            .AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider())
            .AddSingleton(TimeProvider.System)
            .AddSingleton<IAcmeService, CertesAcmeService>()
            .AddSingleton<IisService>()
            .AddSingleton<DnsPropagationChecker>()
            .AddSingleton<DnsProviderRegistry>()
            .AddScoped<CredentialService>()
            .AddSingleton<HttpChallengeListener>()
            .AddSingleton<ChallengeResponderFactory>()
            .AddSingleton<CertificateDeployer>()
            .AddSingleton<RenewalService>()
            .AddScoped<SecretProtector>()
            .AddScoped<AccountService>()
            .AddSingleton<ManagementSignal>()
            .AddSingleton<RenewalScheduler>();
        await using var provider = services.BuildServiceProvider();
        // The schema has to exist before any scope uses the context.
        await AgentDatabaseMigrator.MigrateAsync(provider, database, NullLogger.Instance);

        var now = DateTimeOffset.UtcNow;
        ManagedCertificate due, later;
        await using (var scope = provider.CreateAsyncScope())
        {
            var account = await scope.ServiceProvider.GetRequiredService<AccountService>()
                .CreateAsync(new("custom", false, "", true, AgentFixture.PebbleDirectory), default);
            // 'due' expires in 2 days and was due a minute ago; 'later' has 60 days left and isn't
            // due for 20 days.
            due = new() { Name = "due", Domains = ["due.elvofen.test"], AcmeAccountId = account.Id, NotAfter = now.AddDays(2), NextRenewalDue = now.AddMinutes(-1) };
            later = new() { Name = "later", Domains = ["later.elvofen.test"], AcmeAccountId = account.Id, NotAfter = now.AddDays(60), NextRenewalDue = now.AddDays(20) };
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            db.Certificates.AddRange(due, later);
            await db.SaveChangesAsync();
        }

        // A single pass, with no background loop.
        await provider.GetRequiredService<RenewalScheduler>().RunOnceAsync(default);

        // A new scope gives a new context, so the reads come from the database rather than tracked
        // entities.
        await using (var scope = provider.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            var renewed = await db.Certificates.SingleAsync(c => c.Id == due.Id);
            Assert.True(renewed.LastRenewalSucceeded, renewed.LastError);
            Assert.NotNull(renewed.Thumbprint);
            // The new certificate must run past 30 days, well beyond the 2 days seeded.
            Assert.True(renewed.NotAfter > now.AddDays(30));
            Assert.True(renewed.NextRenewalDue > now);
            // The certificate that wasn't due was never attempted.
            Assert.Null((await db.Certificates.SingleAsync(c => c.Id == later.Id)).LastRenewalAttempt);
        }
    }
}
