namespace Elvofen.Agent;

public sealed class AgentOptions
{
    public const string Section = "Agent";

    /// <summary>Where all agent state (database, keys) lives.</summary>
    public string? DataDirectory { get; set; }

    public string? DevelopmentPortalUrl { get; set; }

    public TimeSpan SchedulerInterval { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan AriCheckInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>
    /// Prefix answering ACME's http-01 challenges on port 80.
    /// </summary>
    public string HttpChallengePrefix { get; set; } = "http://+:80/.well-known/acme-challenge/";

    public TimeSpan DnsPropagationTimeout { get; set; } = TimeSpan.FromMinutes(3);

    public TimeSpan DnsFallbackDelay { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// A blank or whitespace value falls back to CommonApplicationData\Elvofen. Environment
    /// variables are expanded, so "%ProgramData%\Agent" resolves to a full path.
    /// </summary>
    public string ResolveDataDirectory() => !string.IsNullOrWhiteSpace(DataDirectory)
        ? Environment.ExpandEnvironmentVariables(DataDirectory)
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elvofen");
}
