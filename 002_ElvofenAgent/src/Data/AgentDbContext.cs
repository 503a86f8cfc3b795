using Elvofen.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Elvofen.Agent.Data;

/// <summary>
/// All agent state in one SQLite file: managed certificates (with their deployment tasks),
/// ACME accounts, the renewal log, DNS credentials and settings.
/// </summary>
public sealed class AgentDbContext : DbContext
{
    public AgentDbContext(DbContextOptions<AgentDbContext> options) : base(options) { }

    public DbSet<ManagedCertificate> Certificates => Set<ManagedCertificate>();
    public DbSet<AcmeAccount> Accounts => Set<AcmeAccount>();
    public DbSet<RenewalLogEntry> Log => Set<RenewalLogEntry>();
    public DbSet<DnsCredential> DnsCredentials => Set<DnsCredential>();
    public DbSet<AgentSetting> Settings => Set<AgentSetting>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ManagedCertificate>(e =>
        {
            e.HasKey(x => x.Id);
            // List<string> is mapped as a primitive collection (a JSON array in a TEXT column).
            e.PrimitiveCollection(x => x.Domains);
            e.Property(x => x.KeyType).HasConversion<string>();
            e.Property(x => x.ChallengeType).HasConversion<string>();
            e.Property(x => x.HttpChallengeMode).HasConversion<string>();
            e.Property(x => x.RenewalMode).HasConversion<string>();
            // Deployment tasks live as a JSON column on the certificate row, not in their own
            // table.
            e.OwnsMany(x => x.DeploymentTasks, t =>
            {
                t.ToJson();
                t.Property(x => x.Kind).HasConversion<string>();
                t.Property(x => x.IisMode).HasConversion<string>();
                t.Property(x => x.LastOutcome).HasConversion<string>();
                // Sensitive: never persisted.
                t.Ignore(x => x.PfxPassword);
            });
            // Shadow columns with no CLR property; code reaches them only through the change
            // tracker or EF.Property.
            e.Property<bool>("DeployToWindowsStore");
            e.Property<string>("WindowsStoreName").IsRequired();
            e.Property<string>("IisDeploymentMode").IsRequired();
            e.Property<int>("HttpsPort");
            e.Property<bool>("RemoveSupersededCertificate");
            e.Property<string?>("PfxExportPath");
            e.Property<string?>("PemExportDirectory");
        });

        modelBuilder.Entity<DnsCredential>(e => e.HasKey(x => x.Id));

        modelBuilder.Entity<AgentSetting>(e => e.HasKey(x => x.Key));

        modelBuilder.Entity<AcmeAccount>(e =>
        {
            e.HasKey(x => x.Id);
            // DisplayName is not mapped, so it has no column and must be derivable from stored
            // fields.
            e.Ignore(x => x.DisplayName);
        });

        modelBuilder.Entity<RenewalLogEntry>(e =>
        {
            e.HasKey(x => x.Id);
            // Log listings are this shape: one certificate's entries, or all of them, by time.
            e.HasIndex(x => new { x.ManagedCertificateId, x.Timestamp });
            e.Property(x => x.Level).HasConversion<string>();
        });
    }

    /// <summary>
    /// Fills in the required shadow columns of newly added certificates before saving.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        // Only the async overload fills these; SaveChanges without this path leaves them unset and
        // would violate NOT NULL.
        foreach (var entry in ChangeTracker.Entries<ManagedCertificate>().Where(e => e.State == EntityState.Added))
        {
            // These columns are NOT NULL, so new rows get the defaults when left unset.
            entry.Property<string?>("WindowsStoreName").CurrentValue ??= "My";
            entry.Property<string?>("IisDeploymentMode").CurrentValue ??= "None";
        }
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Persist DateTimeOffsets as UTC ticks so queries compare chronologically;
        // a string representation orders lexically, which breaks instants recorded with
        // different UTC offsets.
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToUtcTicksConverter>();
        // The nullable form is configured separately; Properties<DateTimeOffset> doesn't cover
        // DateTimeOffset?.
        configurationBuilder.Properties<DateTimeOffset?>().HaveConversion<DateTimeOffsetToUtcTicksConverter>();
    }
}

/// <summary>A stored key/value setting.</summary>
public sealed class AgentSetting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
