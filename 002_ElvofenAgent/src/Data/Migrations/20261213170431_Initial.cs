/*
 * Creates the agent's SQLite schema in Up and removes it in Down: five tables for ACME accounts,
 * managed certificates, DNS credentials, per-certificate log entries and key/value settings, plus
 * one index on the log. Guids are stored as TEXT, while booleans, counts and time columns are
 * INTEGER, so each time column holds a single whole number, a shape that fits a DateTimeOffset
 * kept as UTC ticks. No table declares a foreign key. A certificate's account, its DNS credential
 * and a log entry's certificate are plain Guid columns that the database doesn't check.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Elvofen.Agent.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column here is NOT NULL, so each insert must supply the directory, URI, email,
            // key text and creation time together; IsStaging is kept as an INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "Accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CertificateAuthorityId = table.Column<string>(type: "TEXT", nullable: false),
                    DirectoryUrl = table.Column<string>(type: "TEXT", nullable: false),
                    IsStaging = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccountUri = table.Column<string>(type: "TEXT", nullable: false),
                    Email = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedAccountKey = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is unique; no other column of the account carries a unique
                    // constraint.
                    table.PrimaryKey("PK_Accounts", x => x.Id);
                });

            // Domains and DeploymentTasks are single TEXT columns, so each list is held as one
            // serialized value. The certificate's dates, thumbprints and last-run fields are
            // nullable, so a row can exist before any of them is filled in.
            migrationBuilder.CreateTable(
                name: "Certificates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Domains = table.Column<string>(type: "TEXT", nullable: false),
                    AcmeAccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Profile = table.Column<string>(type: "TEXT", nullable: true),
                    PreferredChain = table.Column<string>(type: "TEXT", nullable: true),
                    KeyType = table.Column<string>(type: "TEXT", nullable: false),
                    ChallengeType = table.Column<string>(type: "TEXT", nullable: false),
                    HttpChallengeMode = table.Column<string>(type: "TEXT", nullable: false),
                    WebrootPath = table.Column<string>(type: "TEXT", nullable: true),
                    DnsCredentialId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IisSiteId = table.Column<long>(type: "INTEGER", nullable: true),
                    AutoRenew = table.Column<bool>(type: "INTEGER", nullable: false),
                    RenewWhenRemainingLifetimePercent = table.Column<int>(type: "INTEGER", nullable: false),
                    RenewalMode = table.Column<string>(type: "TEXT", nullable: false),
                    Thumbprint = table.Column<string>(type: "TEXT", nullable: true),
                    PreviousThumbprint = table.Column<string>(type: "TEXT", nullable: true),
                    NotBefore = table.Column<long>(type: "INTEGER", nullable: true),
                    NotAfter = table.Column<long>(type: "INTEGER", nullable: true),
                    AriCertificateId = table.Column<string>(type: "TEXT", nullable: true),
                    NextRenewalDue = table.Column<long>(type: "INTEGER", nullable: true),
                    LastRenewalAttempt = table.Column<long>(type: "INTEGER", nullable: true),
                    LastAriCheck = table.Column<long>(type: "INTEGER", nullable: true),
                    LastRenewalSucceeded = table.Column<bool>(type: "INTEGER", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", nullable: true),
                    LastDeploymentSucceeded = table.Column<bool>(type: "INTEGER", nullable: true),
                    ConsecutiveFailures = table.Column<int>(type: "INTEGER", nullable: false),
                    DeployToWindowsStore = table.Column<bool>(type: "INTEGER", nullable: false),
                    HttpsPort = table.Column<int>(type: "INTEGER", nullable: false),
                    IisDeploymentMode = table.Column<string>(type: "TEXT", nullable: false),
                    PemExportDirectory = table.Column<string>(type: "TEXT", nullable: true),
                    PfxExportPath = table.Column<string>(type: "TEXT", nullable: true),
                    RemoveSupersededCertificate = table.Column<bool>(type: "INTEGER", nullable: false),
                    WindowsStoreName = table.Column<string>(type: "TEXT", nullable: false),
                    DeploymentTasks = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the Guid alone; Name has no unique constraint, so two
                    // certificates may share a name.
                    table.PrimaryKey("PK_Certificates", x => x.Id);
                });

            // ProtectedValues is nullable, so a credential row can exist with no stored values
            // beyond its name and provider.
            migrationBuilder.CreateTable(
                name: "DnsCredentials",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderId = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedValues = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // As with the other tables, only the Guid Id is the key.
                    table.PrimaryKey("PK_DnsCredentials", x => x.Id);
                });

            // With SQLite's AUTOINCREMENT, ids only grow and are never reused, even after rows are
            // deleted. A reader can therefore keep the highest id it has handled as a mark. For
            // example, after entries 101 to 140 the mark is 140, and the next read takes ids above
            // 140 without meeting an old number again.
            migrationBuilder.CreateTable(
                name: "Log",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ManagedCertificateId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Timestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    Level = table.Column<string>(type: "TEXT", nullable: false),
                    Message = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The autoincrementing Id alone is the key; entries are tied to a certificate
                    // only through ManagedCertificateId.
                    table.PrimaryKey("PK_Log", x => x.Id);
                });

            // Key is the primary key, so each setting name appears at most once; Value is
            // nullable, so a key can be present with no value.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the text name, compared as SQLite compares TEXT.
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // The certificate id comes first, so one certificate's entries sit together in
            // Timestamp order. This serves lookups for a certificate ordered or ranged by time,
            // but not searches by Timestamp alone.
            migrationBuilder.CreateIndex(
                name: "IX_Log_ManagedCertificateId_Timestamp",
                table: "Log",
                columns: new[] { "ManagedCertificateId", "Timestamp" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every table Up created, and all their rows with them; since no table
            // references another, the order carries no constraint.
            migrationBuilder.DropTable(
                name: "Accounts");

            migrationBuilder.DropTable(
                name: "Certificates");

            migrationBuilder.DropTable(
                name: "DnsCredentials");

            migrationBuilder.DropTable(
                name: "Log");

            // Dropping Log also removes its index, so no separate DropIndex is needed.
            migrationBuilder.DropTable(
                name: "Settings");
        }
    }
}
