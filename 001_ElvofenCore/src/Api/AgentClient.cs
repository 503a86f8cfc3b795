/*
 * Gives typed access to the local agent's HTTP API, carried over a named pipe instead of TCP. The
 * handler's ConnectCallback ignores the requested host and opens a pipe for each new connection,
 * so the base address only supplies the request URIs. Reads use the GetFromJsonAsync helpers
 * directly, and list results fall back to empty lists when the body is JSON null. Writes and
 * actions go through SendAsync and SendCoreAsync, which serialize the body, check the status and
 * turn failures into AgentApiException. Each instance owns one HttpClient, which Dispose frees.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Elvofen.Core.Management;
using Elvofen.Core.Models;

namespace Elvofen.Core.Api;

/// <summary>
/// Talks to the local elvofen-agent service over its named pipe.
/// </summary>
public sealed class AgentClient : IDisposable
{
    /// <summary>
    /// Shared by every call so requests and responses use the same naming and enum rules; it is
    /// public so other code can serialize the same way.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    private readonly HttpClient _http;

    public AgentClient(string pipeName = AgentEndpoint.PipeName)
    {
        // Replacing the connect step lets HTTP/1.1 run over the pipe stream. The handler's
        // connection pool reuses open pipes between requests.
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                // "." means the local machine. Asynchronous opens the pipe for overlapped I/O,
                // which the awaited calls on this stream rely on.
                var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName,
                    System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
                try
                {
                    // Waits up to 5 seconds for a pipe server to accept, then throws
                    // TimeoutException. The token can also cancel the wait.
                    await pipe.ConnectAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                    return pipe;
                }
                catch
                {
                    // The handler only takes ownership of a stream that is returned, so a pipe
                    // that fails to connect is disposed here before rethrowing.
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }
            }
        };

        // The 10-minute limit covers each whole request, far above HttpClient's default of 100
        // seconds.
        _http = new HttpClient(handler) { BaseAddress = new Uri("http://elvofen-agent/"), Timeout = TimeSpan.FromMinutes(10) };
    }

    public static JsonSerializerOptions CreateJsonOptions()
    {
        // Web defaults use camelCase names, case-insensitive property matching and numbers written
        // as strings. The enum converter writes enums by member name, e.g. RenewalMode.Ari as
        // "Ari", so renaming a member changes the wire format.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// The null-forgiving operator hides a null result when the body is JSON null. A failing status
    /// throws HttpRequestException from the helper, not AgentApiException.
    /// </summary>
    public Task<AgentInfo> GetInfoAsync(CancellationToken ct = default) =>
        _http.GetFromJsonAsync<AgentInfo>("api/info", JsonOptions, ct)!;

    public async Task<IReadOnlyList<CertificateAuthority>> GetCertificateAuthoritiesAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<CertificateAuthority>>("api/cas", JsonOptions, ct).ConfigureAwait(false) ?? [];

    public async Task<IReadOnlyList<AcmeAccount>> GetAccountsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<AcmeAccount>>("api/accounts", JsonOptions, ct).ConfigureAwait(false) ?? [];

    public Task<AcmeAccount> CreateAccountAsync(CreateAcmeAccountRequest request, CancellationToken ct = default) =>
        SendAsync<AcmeAccount>(HttpMethod.Post, "api/accounts", request, ct);

    public Task DeleteAccountAsync(Guid id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"api/accounts/{id}", null, ct);

    public async Task<IReadOnlyList<ManagedCertificate>> GetCertificatesAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<ManagedCertificate>>("api/certificates", JsonOptions, ct).ConfigureAwait(false) ?? [];

    public Task<ManagedCertificate> SaveCertificateAsync(ManagedCertificate certificate, CancellationToken ct = default) =>
        SendAsync<ManagedCertificate>(HttpMethod.Put, $"api/certificates/{certificate.Id}", certificate, ct);

    public Task DeleteCertificateAsync(Guid id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"api/certificates/{id}", null, ct);

    public Task<RenewalResult> RenewAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<RenewalResult>(HttpMethod.Post, $"api/certificates/{id}/renew", null, ct);

    public Task<RenewalResult> DeployAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<RenewalResult>(HttpMethod.Post, $"api/certificates/{id}/deploy", null, ct);

    /// <summary>
    /// take goes unchanged into the query string, e.g. take=200 when omitted.
    /// </summary>
    public async Task<IReadOnlyList<RenewalLogEntry>> GetLogAsync(Guid id, int take = 200, CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<RenewalLogEntry>>($"api/certificates/{id}/log?take={take}", JsonOptions, ct).ConfigureAwait(false) ?? [];

    /// <summary>
    /// A null body becomes an empty response with its flag set to false.
    /// </summary>
    public async Task<IisSitesResponse> GetIisSitesAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<IisSitesResponse>("api/iis/sites", JsonOptions, ct).ConfigureAwait(false) ?? new IisSitesResponse(false, []);

    public async Task<IReadOnlyList<DnsProviderDefinition>> GetDnsProvidersAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<DnsProviderDefinition>>("api/dns/providers", JsonOptions, ct).ConfigureAwait(false) ?? [];

    public async Task<IReadOnlyList<DnsCredential>> GetCredentialsAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<List<DnsCredential>>("api/credentials", JsonOptions, ct).ConfigureAwait(false) ?? [];

    public Task<DnsCredential> CreateCredentialAsync(CreateDnsCredentialRequest request, CancellationToken ct = default) =>
        SendAsync<DnsCredential>(HttpMethod.Post, "api/credentials", request, ct);

    public Task DeleteCredentialAsync(Guid id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"api/credentials/{id}", null, ct);

    public Task<TestResult> TestCredentialAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<TestResult>(HttpMethod.Post, $"api/credentials/{id}/test", null, ct);

    /// <summary>
    /// Unlike the list reads, an empty body here has no usable default, so it throws.
    /// </summary>
    public async Task<ManagementStatus> GetManagementStatusAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<ManagementStatus>("api/management", JsonOptions, ct).ConfigureAwait(false)
        ?? throw new AgentApiException("The agent returned an empty response.");

    public Task<ManagementStatus> EnrollAsync(EnrollAgentRequest request, CancellationToken ct = default) =>
        SendAsync<ManagementStatus>(HttpMethod.Post, "api/management/enroll", request, ct);

    public Task<ManagementStatus> ReportNowAsync(CancellationToken ct = default) =>
        SendAsync<ManagementStatus>(HttpMethod.Post, "api/management/report", null, ct);

    public async Task<UpdateStatus> GetUpdateStatusAsync(CancellationToken ct = default) =>
        await _http.GetFromJsonAsync<UpdateStatus>("api/update", JsonOptions, ct).ConfigureAwait(false)
        ?? throw new AgentApiException("The agent returned an empty response.");

    public Task<UpdateStatus> CheckForUpdateAsync(CancellationToken ct = default) =>
        SendAsync<UpdateStatus>(HttpMethod.Post, "api/update/check", null, ct);

    /// <summary>
    /// Only a true force adds the query flag; otherwise the plain route is sent.
    /// </summary>
    public Task UnenrollAsync(bool force = false, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, force ? "api/management?force=true" : "api/management", null, ct);

    /// <summary>
    /// The response is disposed once its body has been read into T, and a JSON null body is
    /// reported as an error.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, url, body, ct).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct).ConfigureAwait(false)
               ?? throw new AgentApiException("The agent returned an empty response.");
    }

    /// <summary>
    /// Used where only success matters; the body is never read.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, url, body, ct).ConfigureAwait(false);
        _ = response;
    }

    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string url, object? body, CancellationToken ct)
    {
        // Disposing the request also disposes its JSON content once the send has finished.
        using var request = new HttpRequestMessage(method, url);
        if (body is not null)
        {
            // Serializing by the runtime type means that properties of a derived object passed as
            // object are still written.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            // On success the caller owns the response and must dispose it.
            return response;
        }

        // The body is read before disposal so its error text is kept. Status code and reason
        // phrase stay readable after Dispose. Example: a 404 with an empty body yields "The agent
        // returned 404 Not Found."
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        response.Dispose();
        throw new AgentApiException(ExtractProblemDetail(text) ?? $"The agent returned {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    /// <summary>
    /// Prefers the "detail" string over the "title" string of a problem-details body. Text that is
    /// not JSON, or JSON without either string, is returned as is. Blank text returns null, so the
    /// caller falls back to the status line.
    /// </summary>
    private static string? ExtractProblemDetail(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.TryGetProperty("detail", out var detail) && detail.ValueKind == JsonValueKind.String)
            {
                return detail.GetString();
            }

            if (document.RootElement.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String)
            {
                return title.GetString();
            }
        }
        catch (JsonException)
        {
            // The agent returned plain text.
        }

        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Carries only a message and no status code, so callers can show it but cannot branch on it.
/// </summary>
public sealed class AgentApiException(string message) : Exception(message);
