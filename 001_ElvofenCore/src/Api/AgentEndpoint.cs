namespace Elvofen.Core.Api;

public static class AgentEndpoint
{
    /// <summary>Named pipe the local agent serves its API over.</summary>
    public const string PipeName = "elvofen-agent";
}
