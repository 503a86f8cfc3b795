/*
 * Lets DNS challenge records be managed by user PowerShell scripts. The provider type needs a
 * create script path and may have a delete path. The provider it builds hands each record name and
 * value to powershell.exe. Every run has a five-minute limit that is linked to the caller's token,
 * and a non-zero exit becomes an exception carrying the script's output.
 */
using System.Diagnostics;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Dns;

/// <summary>
/// PowerShell-script DNS provider type: each record change runs the configured script with
/// -RecordName/-RecordValue, so any DNS host can be used without a dedicated provider.
/// </summary>
public sealed class ScriptDnsProviderType : IDnsProviderType
{
    public DnsProviderDefinition Definition { get; } = new(
        "script", "PowerShell scripts",
        "Runs your own PowerShell scripts for any DNS host. They're called with -RecordName <fqdn> -RecordValue <value> and must exit with code 0 on success.",
        [new("createScript", "Create script path (.ps1)", false, true),
         new("deleteScript", "Delete script path (.ps1)", false, false)]);

    /// <summary>
    /// Both paths are trimmed; a blank or absent delete path becomes null, which turns
    /// DeleteTxtRecordAsync into a no-op.
    /// </summary>
    public IDnsProvider Create(IReadOnlyDictionary<string, string> values) =>
        new ScriptDnsProvider(values.Required("createScript"), values.Optional("deleteScript"));
}

public sealed class ScriptDnsProvider : IDnsProvider
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    private readonly string _create;
    private readonly string? _delete;

    public ScriptDnsProvider(string createScript, string? deleteScript)
    {
        _create = createScript;
        _delete = deleteScript;
    }

    public Task CreateTxtRecordAsync(string recordName, string value, CancellationToken ct)
        => RunAsync(_create, recordName, value, ct);

    public Task DeleteTxtRecordAsync(string recordName, string value, CancellationToken ct)
        => _delete is null ? Task.CompletedTask : RunAsync(_delete, recordName, value, ct);

    public Task<TestResult> TestAsync(CancellationToken ct)
    {
        // A null delete path is skipped, so only configured scripts are checked, and only for
        // existence; neither script is run.
        var missing = new[] { _create, _delete }.Where(p => p is not null && !File.Exists(p)).ToList();
        return Task.FromResult(missing.Count == 0
            ? new TestResult(true, "Scripts found.")
            : new TestResult(false, $"Script not found: {string.Join(", ", missing)}"));
    }

    private static async Task RunAsync(string script, string recordName, string value, CancellationToken ct)
    {
        if (!File.Exists(script))
            throw new FileNotFoundException($"DNS script not found: {script}");

        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each item as a separate argument, so a record value containing
        // spaces or quotes reaches the script intact.
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy",
                                         "Bypass", "-File", script,
                                         "-RecordName", recordName, "-RecordValue", value })
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Couldn't start PowerShell.");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);

        // Both streams are drained while the process runs, so a script writing heavy output can't
        // stall on a full pipe before exiting.
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached when the five-minute limit expires and also when the caller cancels, since
            // the token is linked; both cases kill the whole process tree and report a
            // TimeoutException.
            process.Kill(entireProcessTree: true);
            throw new TimeoutException($"DNS script {Path.GetFileName(script)} didn't finish within {Timeout.TotalMinutes} minutes.");
        }

        // The outer Trim drops the stray space when stderr or stdout is empty.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"DNS script {Path.GetFileName(script)} failed (exit code {process.ExitCode}): {(await stderr).Trim()} {(await stdout).Trim()}".Trim());
    }
}
