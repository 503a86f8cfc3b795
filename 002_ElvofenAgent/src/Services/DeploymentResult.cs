/*
 * Deployment outcome; Nothing means success with no ignored failures and no error.
 */
namespace Elvofen.Agent.Services;

public sealed record DeploymentResult(bool Succeeded, int IgnoredFailures, string? Error)
{
    public static readonly DeploymentResult Nothing = new(true, 0, null);
}
