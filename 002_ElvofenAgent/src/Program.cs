/*
 * Hosts the agent as a Windows service web app. It reads the Agent options, prepares the data
 * directory, and binds Kestrel to a named pipe on Windows or a Unix socket elsewhere. It then
 * registers data protection, the SQLite context, and the ACME, DNS, IIS, renewal, management and
 * update services. The data directory must exist before the keyring and agent.db beneath it are
 * used, and the database is migrated before the API is mapped and requests are served.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Serialization;
using Elvofen.Acme;
using Elvofen.Agent;
using Elvofen.Agent.Api;
using Elvofen.Agent.Data;
using Elvofen.Agent.Challenges;
using Elvofen.Agent.Dns;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Management;
using Elvofen.Agent.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    // Resolve config and content-root from the executable, not the process working
    // directory — under a service the CWD is unpredictable.
    ContentRootPath = AppContext.BaseDirectory,
});

builder.Host.UseWindowsService(o => o.ServiceName = "Elvofen Agent");

// Bound once here for startup-time values such as the data directory; a missing section yields the
// defaults, while the Configure call also makes the options injectable.
var options = builder.Configuration.GetSection(AgentOptions.Section).Get<AgentOptions>()
              ?? new AgentOptions();
builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection(AgentOptions.Section));

var dataDirectory = options.ResolveDataDirectory();
// Must run before data protection and SQLite touch the keys folder and agent.db, both of which
// live inside this directory.
DataDirectory.Prepare(dataDirectory);

// Named pipe as the only way to listen. Administrators and SYSTEM can attach; in
// development the current user can as well.
if (OperatingSystem.IsWindows())
{
    builder.WebHost.UseNamedPipes(o =>
    {
        // Turned off so that the explicit PipeSecurity below decides who may connect.
        o.CurrentUserOnly = false;
        o.PipeSecurity = CreatePipeSecurity(builder.Environment.IsDevelopment());
    });

    builder.WebHost.ConfigureKestrel(k => k.ListenNamedPipe("elvofen-agent"));
}
else
{
    // Elsewhere NamedPipeClientStream reaches the pipe name through this Unix socket; a socket
    // file left by an earlier run would block the bind.
    var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_elvofen-agent");
    File.Delete(socket);
    builder.WebHost.ConfigureKestrel(k => k.ListenUnixSocket(socket));
}

// Enums are read and written as their names in JSON rather than as numbers.
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
builder.Services.AddProblemDetails();

// The data protection keyring is encrypted with this machine's DPAPI, which only Windows has.
var dataProtection = builder.Services.AddDataProtection()
    .SetApplicationName("Elvofen.Agent")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(dataDirectory, "keys")));
// On other platforms the keyring is written to the keys folder without DPAPI protection.
if (OperatingSystem.IsWindows())
    dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);

var databasePath = Path.Combine(dataDirectory, "agent.db");
// Both the context and its options are scoped, matching scoped consumers such as
// CredentialService, AccountService and SecretProtector.
builder.Services.AddDbContext<AgentDbContext>(o => o.UseSqlite($"Data Source={databasePath}"),
    contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);

builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<IAcmeService, CertesAcmeService>();
builder.Services.AddHttpClient();
builder.Services.AddSingleton<IisService>();
builder.Services.AddSingleton<DnsPropagationChecker>();
builder.Services.AddSingleton<IDnsProviderType, CloudflareDnsProviderType>();
builder.Services.AddSingleton<IDnsProviderType, AzureDnsProviderType>();
builder.Services.AddSingleton<IDnsProviderType, ScriptDnsProviderType>();
builder.Services.AddSingleton<DnsProviderRegistry>();
builder.Services.AddScoped<CredentialService>();
builder.Services.AddSingleton<HttpChallengeListener>();
builder.Services.AddSingleton<ChallengeResponderFactory>();
builder.Services.AddSingleton<CertificateDeployer>();
builder.Services.AddSingleton<RenewalService>();
builder.Services.AddScoped<SecretProtector>();
builder.Services.AddScoped<AccountService>();
builder.Services.AddHostedService<RenewalScheduler>();
builder.Services.AddSingleton<ManagementSignal>();
builder.Services.AddSingleton<ManagementService>();
builder.Services.AddHostedService<ManagementReporter>();
builder.Services.AddSingleton<UpdateChecker>();
builder.Services.AddHostedService<UpdateCheckWorker>();

var app = builder.Build();

// Migration finishes before the pipeline is configured and requests are accepted; passing default
// means it cannot be cancelled.
await AgentDatabaseMigrator.MigrateAsync(app.Services, databasePath, app.Logger, default);

// Unhandled exceptions are turned into problem details responses, using the AddProblemDetails
// registration above.
app.UseExceptionHandler();

app.MapAgentApi();

app.Logger.LogInformation("Elvofen Agent listening on pipe {Pipe}; data directory {Dir}",
    "elvofen-agent", dataDirectory);

await app.RunAsync();

// Grants full control to Administrators and SYSTEM; in development it also grants full control to
// the user SID of the current Windows identity.
static PipeSecurity CreatePipeSecurity(bool includeCurrentUser)
{
    var security = new PipeSecurity();
    security.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
        PipeAccessRights.FullControl, AccessControlType.Allow));
    security.AddAccessRule(new PipeAccessRule(
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
        PipeAccessRights.FullControl, AccessControlType.Allow));
    if (includeCurrentUser)
    {
        security.AddAccessRule(new PipeAccessRule(
            WindowsIdentity.GetCurrent().User!,
            PipeAccessRights.FullControl, AccessControlType.Allow));
    }
    return security;
}
