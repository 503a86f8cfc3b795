/*
 * Validates and normalizes the deployment tasks submitted for a certificate, returning new
 * entities in input order. Merge first checks the count and that ids are unique. It then validates
 * each task, reporting its position counted from 1. Next it copies the fields, trimming strings
 * and keeping kind-specific fields only for their kind, and carries over run state from the stored
 * task with the same id. Finally it settles the PFX password. InUse words the messages that name
 * certificates still using something.
 */
using System.Security.Principal;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Services;

/// <summary>
/// Merges the tasks a client submits with the ones already stored: the server keeps runtime
/// state the client can't be trusted to send back (when a task last ran and how it ended).
/// </summary>
internal static class DeploymentTaskSettings
{
    /// <summary>
    /// Checked against the submitted list as a whole, before any task is validated.
    /// </summary>
    public const int MaxTasks = 50;

    public static List<DeploymentTask> Merge(IReadOnlyList<DeploymentTask> existing, IReadOnlyList<DeploymentTask> input, Func<string, string> protect)
    {
        if (input.Count > MaxTasks)
            throw new ArgumentException($"A certificate can have at most {MaxTasks} deployment tasks.");

        if (input.Select(t => t.Id).Distinct().Count() != input.Count)
            throw new ArgumentException("Two deployment tasks have the same id.");

        // Stored tasks are looked up by id, so their ids must be unique or ToDictionary throws.
        var before = existing.ToDictionary(t => t.Id);
        var merged = new List<DeploymentTask>(input.Count);

        // Positions start at 1 so that error messages read "Deployment task 1" for the first
        // entry.
        foreach (var (task, index) in input.Select((t, i) => (t, i + 1)))
        {
            Validate(task, index);

            // current stays null for new tasks and for ids that are not stored, so their last run
            // fields start empty.
            before.TryGetValue(task.Id, out var current);

            // Values are normalized here. A timeout of 2 becomes 5 and 7200 becomes 3600, and a
            // blank store name becomes "My". A normalized SQL instance of "MSSQLSERVER" is stored
            // as null. Accounts, Exchange services and SQL instance are null for any other kind.
            var entity = new DeploymentTask
            {
                Id = task.Id == Guid.Empty ? Guid.NewGuid() : task.Id,
                Kind = task.Kind,
                Name = Clean(task.Name),
                Enabled = task.Enabled,
                ContinueOnError = task.ContinueOnError,
                StoreName = string.IsNullOrWhiteSpace(task.StoreName) ? "My" : task.StoreName.Trim(),
                RemoveSuperseded = task.RemoveSuperseded,
                IisMode = task.IisMode,
                IisSiteId = task.IisSiteId,
                HttpsPort = task.HttpsPort,
                UpdateAllMatchingSites = task.UpdateAllMatchingSites,
                Path = Clean(task.Path),
                Arguments = Clean(task.Arguments),
                TimeoutSeconds = Math.Clamp(task.TimeoutSeconds, 5, 3600),
                ServiceName = Clean(task.ServiceName),
                PrivateKeyAccounts = task.Kind == DeploymentTaskKind.CertificateStore ? CleanAccounts(task.PrivateKeyAccounts) : null,
                ExchangeServices = task.Kind == DeploymentTaskKind.Exchange ? string.Join(",", ExchangeServiceNames.Parse(task.ExchangeServices)) : null,
                SqlInstance = task.Kind == DeploymentTaskKind.SqlServer ? (SqlServerInstance.Normalize(task.SqlInstance) is { } i && i != "MSSQLSERVER" ? i : null) : null,
                RestartSqlServer = task.RestartSqlServer,
                LastRunAt = current?.LastRunAt,
                LastOutcome = current?.LastOutcome,
                LastMessage = current?.LastMessage
            };

            // The password is protected on the way in; an empty string removes it,
            // and no value at all keeps whichever password this task already has.
            entity.ProtectedPfxPassword = task.PfxPassword switch
            {
                null => current is not null && HasPassword(current.Kind) ? current.ProtectedPfxPassword : null,
                "" => null,
                var password => protect(password)
            };

            // Only ExportPfx and IisCentralStore keep a password, so one sent with, say, a
            // PowerShell task is discarded.
            if (!HasPassword(entity.Kind))
                entity.ProtectedPfxPassword = null;

            // Lets a client see that a password exists without the protected value being exposed.
            entity.HasPfxPassword = entity.ProtectedPfxPassword is not null;

            merged.Add(entity);
        }

        return merged;
    }

    private static void Validate(DeploymentTask task, int index)
    {
        var where = $"Deployment task {index} ({task.DisplayName})";

        // Rejects numeric values that are not named members of the enum.
        if (!Enum.IsDefined(task.Kind))
            throw new ArgumentException($"Deployment task {index} has an unknown kind.");

        // Length is checked on the untrimmed name.
        if (task.Name is { Length: > 100 })
            throw new ArgumentException($"{where}: the name can be at most 100 characters.");

        // Kinds without a matching case, or whose guard is false, pass with no further checks.
        switch (task.Kind)
        {
            // The port is checked only for IisBindings tasks.
            case DeploymentTaskKind.IisBindings when task.HttpsPort is < 1 or > 65535:
                throw new ArgumentException($"{where}: the HTTPS port must be between 1 and 65535."); 

            case DeploymentTaskKind.CertificateStore:
                if (task.PrivateKeyAccounts is { Length: > 1000 })
                    throw new ArgumentException($"{where}: the list of accounts can be at most 1000 characters.");
                // Resolution runs only so that unknown accounts fail here; the result is
                // discarded.
                Wrap(where, () => MachineKeys.ResolveAccounts(task.PrivateKeyAccounts));
                break;

            // Parsing happens inside the guard, so a parse error surfaces as a prefixed
            // ArgumentException.
            case DeploymentTaskKind.Exchange when Wrap(where, () => ExchangeServiceNames.Parse(task.ExchangeServices)).Count == 0:
                throw new ArgumentException($"{where}: choose at least one Exchange service.");

            // The length limit applies to the normalized instance name.
            case DeploymentTaskKind.SqlServer when SqlServerInstance.Normalize(task.SqlInstance) is { Length: > 100 }:
                throw new ArgumentException($"{where}: the instance name is too long.");

            case DeploymentTaskKind.ExportPfx or DeploymentTaskKind.ExportPem or DeploymentTaskKind.PowerShell or DeploymentTaskKind.RunProgram
                when string.IsNullOrWhiteSpace(task.Path):
                throw new ArgumentException($"{where}: a path is required.");

            case DeploymentTaskKind.RestartService when string.IsNullOrWhiteSpace(task.ServiceName):
                throw new ArgumentException($"{where}: a service name is required.");
        }
    }

    /// <summary>
    /// Only ArgumentException is rewritten; the original becomes the inner exception and other
    /// exceptions pass through unchanged.
    /// </summary>
    private static T Wrap<T>(string where, Func<T> check)
    {
        try { return check(); }
        catch (ArgumentException e) { throw new ArgumentException($"{where}: {e.Message}", e); }
    }

    private static bool HasPassword(DeploymentTaskKind kind) => kind is DeploymentTaskKind.ExportPfx or DeploymentTaskKind.IisCentralStore;

    private static string? CleanAccounts(string? accounts)
    {
        // Duplicates are compared case-insensitively and the first spelling is kept, so "a; A,b"
        // becomes "a, b".
        var entries = MachineKeys.SplitAccounts(accounts).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return entries.Count > 0 ? string.Join(", ", entries) : null;
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>The names of things in use, in a form a sentence of several can read.</summary>
internal static class InUse
{
    /// <summary>
    /// For example, ["web","mail"] gives "the certificates 'web', 'mail'".
    /// </summary>
    public static string List(IReadOnlyList<string> certificates) =>
        (certificates.Count == 1 ? "the certificate " : "the certificates ") +
        string.Join(", ", certificates.Select(n => $"'{n}'"));

    /// <summary>
    /// Returns the pronoun that matches the count passed to List in the same sentence.
    /// </summary>
    public static string ItOrThem(IReadOnlyList<string> certificates) =>
        certificates.Count == 1 ? "it" : "them";
}
