/*
 * Immutable positional record carrying an agent's version, machine name, start time and data
 * directory.
 */
namespace Elvofen.Core.Api;

public sealed record AgentInfo(
    string          Version,
    string          MachineName,
    DateTimeOffset  StartedAt,
    string          DataDirectory);
