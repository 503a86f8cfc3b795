/*
 * Keeps one HttpListener on the configured prefix and serves each registered key authorization at
 * the URL whose last segment is its token. AddAsync stores the token, then, under a one-slot
 * semaphore, counts a user and starts the listener if it is down. RemoveAsync drops the token and
 * stops the listener when the count reaches zero. The background ServeAsync loop reads the
 * concurrent token map without taking the semaphore. The listener stays up until every Add is
 * matched by a Remove or until Dispose.
 */
namespace Elvofen.Agent.Challenges;

using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Microsoft.Extensions.Options;

/// <summary>
/// Answers http-01 challenges by serving the well-known token path.
///
/// The listener only runs while an issuance is in progress. Kicking one off per
/// host is the usual way people get a "listener is already in use" crash, and
/// the second order would lose its response.
/// </summary>
public sealed class HttpChallengeListener : IDisposable
{
    private readonly IOptions<AgentOptions> _options;
    private readonly ILogger<HttpChallengeListener> _logger;
    private readonly ConcurrentDictionary<string, string> _responses = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private HttpListener? _listener;
    private Task? _loop;
    /// <summary>
    /// Add calls not yet matched by a Remove; changed only while _gate is held.
    /// </summary>
    private int _users;

    public HttpChallengeListener(IOptions<AgentOptions> options, ILogger<HttpChallengeListener> logger)
    {
        _options = options;
        _logger = logger;
    }

    public async Task AddAsync(string token, string keyAuthorization)
    {
        // The response is stored before the listener starts, so a request arriving just after
        // Start can already be answered.
        _responses[token] = keyAuthorization;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _users++;
            if (_listener is null)
            {
                Start();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RemoveAsync(string token)
    {
        _responses.TryRemove(token, out _);

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Clamped so an extra Remove doesn't leave a negative count: 0 would become -1, is
            // reset to 0, and the next Add brings it to 1 and starts the listener.
            if (--_users <= 0)
            {
                _users = 0;
                Stop();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Start()
    {
        string prefix = _options.Value.HttpChallengePrefix;
        HttpListener listener = new();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // _listener is set only after Start succeeds, so a failed start leaves it null and the
        // next Add tries again.
        _listener = listener;
        // The loop is not awaited. Stop only closes the listener and drops this reference, and the
        // loop ends once IsListening turns false.
        _loop = Task.Run(() => ServeAsync(listener));
        _logger.LogInformation("http-01 challenge listener started on {Prefix}", prefix);
    }

    private void Stop()
    {
        if (_listener is null)
        {
            return;
        }
        _listener.Close();
        _listener = null;
        _loop = null;
        _logger.LogInformation("http-01 challenge listener stopped");
    }

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException ex)
            {
                _logger.LogWarning(ex, "http-01 listener error");
                continue;
            }

            try
            {
                // Only the last URL segment is used, so /.well-known/acme-challenge/abc and
                // /other/abc both look up "abc". A missing URL looks up the empty string.
                string? token = ctx.Request.Url?.Segments.LastOrDefault()?.Trim('/') ?? string.Empty;
                if (_responses.TryGetValue(token, out string? keyAuth))
                {
                    _logger.LogInformation("Served http-01 challenge {Token} to {Remote}", token, ctx.Request.RemoteEndPoint);
                    byte[] bytes = Encoding.ASCII.GetBytes(keyAuth);
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "application/octet-stream";
                    // Content length comes from the encoded byte count, set before the body is
                    // written.
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to answer an http-01 request");
            }
            finally
            {
                // Closing in finally sends the 200 or 404 and releases the connection, even when
                // writing failed.
                ctx.Response.Close();
            }
        }
    }

    public void Dispose()
    {
        // Stops the listener whatever the user count, without taking the gate.
        Stop();
        _gate.Dispose();
    }
}
