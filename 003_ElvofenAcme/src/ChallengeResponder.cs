using Elvofen.Core.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elvofen.Acme
{
    /// <summary>
    /// A single satisfiable challenge prepared by the caller, identifying what's needed
    /// for one (domain, ACME challenge type) pair from a certificate order.
    /// </summary>
    /// <param name="Type">ACME challenge type being satisfied.</param>
    /// <param name="Domain">Domain identifier (wildcards appear as <c>*.</c>).</param>
    /// <param name="IsWildcard">Whether this authorization is for a wildcard SAN.</param>
    /// <param name="Token">The ACME challenge token.</param>
    /// <param name="KeyAuthorization">Key authorization string (token + account key thumbprint).</param>
    /// <param name="DnsTxtValue">For DNS-01, the TXT record value to publish; <see langword="null"/> for non-DNS challenges.</param>
    public sealed record PendingChallenge(
        ChallengeType Type,
        string Domain,
        bool IsWildcard,
        string Token,
        string KeyAuthorization,
        string? DnsTxtValue);

    /// <summary>
    /// Installs and tears down <b>one</b> ACME validation artifact for a certificate
    /// order -- a specific domain plus a specific <see cref="ChallengeType"/> --
    /// keeping it available for exactly as long as the CA needs it.
    /// </summary>
    public interface IChallengeResponder
    {
        /// <summary>
        /// Which ACME challenge type this responder handles; a responder is only expected to
        /// receive PendingChallenge values whose Type matches it. CleanupAsync takes the same
        /// PendingChallenge that was passed to PrepareAsync, so the artifact can be located again
        /// without keeping separate state. WaitUntilReadyAsync receives the whole batch of prepared
        /// challenges at once, so a responder can wait on all of them together; the default
        /// implementation returns immediately, which suits responders whose artifacts are visible
        /// as soon as PrepareAsync completes.
        /// </summary>
        ChallengeType Type { get; }

        /// <summary>
        /// Installs the validation artifact for <paramref name="challenge"/>.
        /// </summary>
        Task PrepareAsync(PendingChallenge challenge, CancellationToken ct = default);

        /// <summary>
        /// Removes the validation artifact installed by <see cref="PrepareAsync"/>.
        /// </summary>
        Task CleanupAsync(PendingChallenge challenge, CancellationToken ct = default);

        /// <summary>
        /// Waits until the artifacts installed by <see cref="PrepareAsync"/> can be
        /// observed, so the CA can be told to validate them. The default completes
        /// immediately.
        /// </summary>
        public Task WaitUntilReadyAsync(
            IReadOnlyList<PendingChallenge> challenges,
            AcmeLog log,
            CancellationToken ct = default)
            => Task.CompletedTask;
    }
}
