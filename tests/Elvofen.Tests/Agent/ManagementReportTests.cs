/*
 * Drives ManagementService's report against a fake portal. Before enrollment nothing is sent. Once
 * an agent id and a protected secret are stored, a report sends unconfirmed log entries, saves the
 * portal's answer into the status and returns the next report interval. A later refusal is kept as
 * the last error. The class serves as its own IHttpClientFactory, and each test gets a fresh
 * SQLite file that Dispose removes.
 */
using System.Net;
using Elvofen.Agent;
using Elvofen.Agent.Data;
using Elvofen.Agent.Management;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Elvofen.Tests.Agent;

public sealed class ManagementReportTests : IDisposable, IHttpClientFactory
{
    /// <summary>
    /// A new Guid per instance gives each test its own database file.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"elvofen-report-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _services;
    private readonly ManagementService _management;
    /// <summary>
    /// The fake handler reads this on every request, so reassigning it changes the portal's next
    /// reply. The body's 120 seconds becomes the interval ReportAsync returns.
    /// </summary>
    private (HttpStatusCode Status, string Body) _answer = (HttpStatusCode.OK, """{"nextReportSeconds":120,"organizationName":"Org","plan":"Free","certificateLimit":25}""");
    private readonly FakeApi _portal;

    public ManagementReportTests()
    {
        // Pooling=false leaves no open connection holding the file, so Dispose can delete it.
        _services = new ServiceCollection()
            .AddDbContext<AgentDbContext>(o => o.UseSqlite($"Data Source={_database};Pooling=false"))
            .AddSingleton<IDataProtectionProvider>(new EphemeralDataProtectionProvider())
            .AddScoped<SecretProtector>()
            .BuildServiceProvider();
        _portal = new FakeApi((_, _) => _answer);
        // In the Development environment reports go to DevelopmentPortalUrl, as the request
        // assertion below checks.
        _management = new ManagementService(_services.GetRequiredService<IServiceScopeFactory>(), this, new ManagementSignal(), TimeProvider.System,
            new HostingEnvironment { EnvironmentName = "Development" }, Options.Create(new AgentOptions { DevelopmentPortalUrl = "http://127.0.0.1:5999/" }),
            NullLogger<ManagementService>.Instance);
    }

    /// <summary>
    /// disposeHandler false keeps the shared fake alive and recording after each client is
    /// disposed.
    /// </summary>
    HttpClient IHttpClientFactory.CreateClient(string name) => new(_portal, disposeHandler: false);

    public void Dispose()
    {
        _services.Dispose();
        File.Delete(_database);
    }

    [Fact]
    public async Task Reports_when_enrolled_saving_the_portals_answer_and_keeping_a_failure_in_the_status()
    {
        using (var scope = _services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            await db.Database.EnsureCreatedAsync();
            var certificate = new ManagedCertificate { Name = "Site", Domains = ["a.example.com"] };
            db.Certificates.Add(certificate);
            db.Log.AddRange(new RenewalLogEntry { ManagedCertificateId = certificate.Id, Message = "one" }, new RenewalLogEntry { ManagedCertificateId = certificate.Id, Message = "two" });
            await db.SaveChangesAsync();
        }

        // No agent id or secret is stored yet, so the report is skipped without any request.
        Assert.Null(await _management.ReportAsync(default));
        Assert.Empty(_portal.Requests);

        var agentId = Guid.NewGuid();
        using (var scope = _services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AgentDbContext>();
            // LastReportedLogId 1 marks the first entry, "one", as already confirmed, so only
            // "two" should be sent.
            db.Settings.AddRange(
                new AgentSetting { Key = AgentSettingKeys.AgentId, Value = agentId.ToString() },
                new AgentSetting { Key = AgentSettingKeys.ProtectedSecret, Value = scope.ServiceProvider.GetRequiredService<SecretProtector>().Protect("s3") },
                new AgentSetting { Key = AgentSettingKeys.LastError, Value = "earlier" },
                new AgentSetting { Key = AgentSettingKeys.LastReportedLogId, Value = "1" });
            await db.SaveChangesAsync();
        }

        Assert.Equal(TimeSpan.FromSeconds(120), await _management.ReportAsync(default));

        var request = Assert.Single(_portal.Requests);
        // The secret goes out unprotected, after the agent id, in the ElvofenAgent authorization.
        Assert.StartsWith($"POST http://127.0.0.1:5999/api/agent/v1/report ElvofenAgent {agentId}:s3 ", request);
        Assert.Contains("\"message\":\"two\"", request);
        Assert.DoesNotContain("\"message\":\"one\"", request);
        var status = await _management.GetStatusAsync(default);
        // The null LastError shows that a successful report cleared the stored "earlier".
        Assert.Equal(("Org", "Free", 25, (string?)null), (status.OrganizationName, status.Plan, status.CertificateLimit, status.LastError));
        Assert.True(status.LastReportAt > DateTimeOffset.UtcNow.AddMinutes(-1));

        // Everything is confirmed now, so the next report carries no log; a refusal is kept.
        _answer = (HttpStatusCode.Unauthorized, "");
        Assert.Null(await _management.ReportAsync(default));
        Assert.DoesNotContain("\"message\":", _portal.Requests[1]);
        Assert.Equal("The portal returned 401 Unauthorized.", (await _management.GetStatusAsync(default)).LastError);
    }
}
