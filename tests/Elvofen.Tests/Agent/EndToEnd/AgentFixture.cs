using System.IO.Pipes;
using System.Net;
using Elvofen.Core.Api;
using Elvofen.Core.Models;

namespace Elvofen.Tests.Agent.EndToEnd;

/// <summary>
/// The tests that share the agent README's start command starts (scripts/test.sh starts it), or
/// pebble's http-01 port with it, run here one after another.
/// </summary>
[CollectionDefinition(Name)]
public sealed class AgentCollection : ICollectionFixture<AgentFixture>
{
    public const string Name = "Running agent";
}

/// <summary>
/// The running agent on its pipe, with a pebble account and a script DNS credential for the
/// tests to use, and a folder of their own for the files deployments write.
/// </summary>
public sealed class AgentFixture : IAsyncLifetime
{
    public const string PebbleDirectory = "https://localhost:14000/dir";

    /// <summary>What scripts/start.sh starts the portal stand-in with.</summary>
    public const string EnrollmentToken = "elvofen-dev-token";

    public AgentClient Client { get; } = new();

    /// <summary>For the calls AgentClient doesn't make, over the same pipe.</summary>
    public HttpClient Http { get; } = new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var pipe = new NamedPipeClientStream(".", AgentEndpoint.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ct);
            return pipe;
        }
    }) { BaseAddress = new Uri("http://elvofen-agent/") };

    public string Work { get; } = Directory.CreateTempSubdirectory("elvofen-e2e-").FullName;

    public AcmeAccount Account { get; private set; } = null!;

    /// <summary>Sets and clears TXT records at pebble-challtestsrv through its management API.</summary>
    public DnsCredential Credential { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The agent may still be starting.
        for (var deadline = DateTime.UtcNow.AddMinutes(1); ;)
        {
            try { await Client.GetInfoAsync(); break; }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline) { await Task.Delay(1000); }
        }
        Account = await Client.CreateAccountAsync(new("custom", false, "", true, PebbleDirectory));
        Credential = await CreateScriptCredentialAsync("challtestsrv");
    }

    public async Task DisposeAsync()
    {
        await Client.DeleteCredentialAsync(Credential.Id);
        await Client.DeleteAccountAsync(Account.Id);
        Client.Dispose();
        Http.Dispose();
        Directory.Delete(Work, recursive: true);
    }

    public string Write(string name, string content)
    {
        var path = Path.Combine(Work, name);
        File.WriteAllText(path, content);
        return path;
    }

    public Task<DnsCredential> CreateScriptCredentialAsync(string name) => Client.CreateCredentialAsync(new(name, "script", new()
    {
        ["createScript"] = Write("set-txt.ps1", """
            param([string]$RecordName, [string]$RecordValue)
            Invoke-RestMethod -Method Post -Uri http://127.0.0.1:8055/set-txt -Body (@{ host = "$RecordName."; value = $RecordValue } | ConvertTo-Json)
            """),
        ["deleteScript"] = Write("clear-txt.ps1", """
            param([string]$RecordName, [string]$RecordValue)
            Invoke-RestMethod -Method Post -Uri http://127.0.0.1:8055/clear-txt -Body (@{ host = "$RecordName." } | ConvertTo-Json)
            """),
    }));

    /// <summary>Serves <paramref name="folder"/>'s files on pebble's http-01 port until disposed.</summary>
    public static IDisposable ServeWebroot(string folder)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://+:5002/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) when (!listener.IsListening) { return; }
                var file = Path.Combine(folder, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                    await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return listener;
    }
}
