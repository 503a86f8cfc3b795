// Stands in for the management portal's agent endpoints (Elvofen.Core's ManagementRoutes), the ones
// the agent's ManagementService and UpdateChecker call: enroll with the token this stand-in was
// started with, report, unenroll, and the releases newer than a version, read from releases.json.
// Every organization here is on the free plan. State lives in memory only.
//   dotnet ManagementPortal.dll --urls http://127.0.0.1:5090 --token <enrollment token>
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Elvofen.Core.Api;
using Elvofen.Core.Management;

const string Organization = "Stand-in organization";

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
var app = builder.Build();

var token = app.Configuration["token"] ?? throw new InvalidOperationException("Start with --token <enrollment token>.");
var releases = JsonSerializer.Deserialize<List<AgentRelease>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "releases.json")), AgentClient.JsonOptions) ?? [];
// Each enrolled agent's id and secret.
var agents = new ConcurrentDictionary<Guid, string>();

app.MapPost(ManagementRoutes.Enroll, (EnrollRequest request) =>
{
    if (request.EnrollmentToken != token)
        return Results.Unauthorized();
    var id = Guid.NewGuid();
    var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    agents[id] = secret;
    app.Logger.LogInformation("Enrolled {Machine} as agent {Id}", request.MachineName, id);
    return Results.Ok(new EnrollResponse(id, secret, Organization));
});

app.MapPost(ManagementRoutes.Report, (HttpRequest http, AgentReport report) =>
{
    if (Authenticate(http) is not { } id)
        return Results.Unauthorized();
    app.Logger.LogInformation("Agent {Id} reported {Count} certificate(s)", id, report.Certificates.Count);
    return Results.Ok(new AgentReportResponse(600, Organization, "Free", FreePlan.CertificatesPerServer));
});

app.MapPost(ManagementRoutes.Unenroll, (HttpRequest http) =>
    Authenticate(http) is { } id && agents.TryRemove(id, out _) ? Results.NoContent() : Results.Unauthorized());

app.MapGet(ManagementRoutes.Releases, (string? after) =>
{
    var since = Version.TryParse(after, out var v) ? v : new Version(0, 0);
    return releases.Where(r => Version.Parse(r.Version) > since).OrderBy(r => Version.Parse(r.Version));
});

app.Run();

// The agent id whose "ElvofenAgent id:secret" header matches what it was given on enrollment.
Guid? Authenticate(HttpRequest http)
{
    if (!AuthenticationHeaderValue.TryParse(http.Headers.Authorization, out var header)
        || header.Scheme != ManagementRoutes.AuthScheme || header.Parameter?.Split(':', 2) is not [var id, var secret]
        || !Guid.TryParse(id, out var agentId) || !agents.TryGetValue(agentId, out var known) || known != secret)
        return null;
    return agentId;
}
