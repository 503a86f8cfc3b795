/*
 * Serves an http-01 challenge by registering its token and key authorization with the shared
 * HttpChallengeListener, then withdrawing the token, which lets the listener count its users and
 * run only while needed.
 */
namespace Elvofen.Agent.Challenges;

using Elvofen.Acme;
using Elvofen.Agent.Dns;
using Elvofen.Agent.Iis;
using Elvofen.Agent.Services;
using Elvofen.Core.Models;

/// <summary>Answers challenges through the agent's own HttpListener.</summary>
public sealed class BuiltInHttpChallengeResponder : IChallengeResponder
{
    private readonly HttpChallengeListener _listener;

    public BuiltInHttpChallengeResponder(HttpChallengeListener listener)
    {
        _listener = listener;
    }

    public ChallengeType Type => ChallengeType.Http01;

    public Task PrepareAsync(PendingChallenge challenge, CancellationToken ct)
    {
        return _listener.AddAsync(challenge.Token, challenge.KeyAuthorization);
    }

    public Task CleanupAsync(PendingChallenge challenge, CancellationToken ct)
    {
        // The cancellation token is not passed on, so removal always waits for the listener's
        // gate.
        return _listener.RemoveAsync(challenge.Token);
    }
}
