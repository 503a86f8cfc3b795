/*
 * Applies a newly issued certificate to the places its managed certificate lists. DeployAsync
 * walks the enabled tasks in list order, RunAsync performs one task by its kind, and each task's
 * LastRunAt, LastOutcome and LastMessage are written back onto the task object. The kinds cover
 * store import, IIS bindings, PFX, PEM and central-store files, scripts and programs, service
 * restarts, Exchange and SQL Server. Once a task fails without ContinueOnError, every later task
 * is marked Skipped instead of run. Tasks that succeed with RemoveSuperseded add a store to a
 * shared set, and only a fully successful run hands that set to RemoveSuperseded, which deletes
 * the previous thumbprint unless IIS still binds it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Elvofen.Agent.Iis;
using Elvofen.Core.Models;

namespace Elvofen.Agent.Services;

// Key file access rules, the registry and service control are Windows-only; elsewhere they throw
// PlatformNotSupportedException, which fails the task like any other error.
#pragma warning disable CA1416

/// <summary>
/// Runs a certificate's enabled deployment tasks in their order and keeps each task's last run.
/// A failing task stops the run unless it is set to continue on error; the previous certificate
/// is removed only after every task ran.
/// </summary>
public sealed class CertificateDeployer(IisService iis, TimeProvider time)
{
    /// <summary>The folder IIS loads Centralized Certificates from, kept in the registry by IIS Manager.</summary>
    private const string CentralCertProvider = @"SOFTWARE\Microsoft\IIS\CentralCertProvider";

    /// <summary>
    /// Returns DeploymentResult.Nothing when no task is enabled. Otherwise the result's success
    /// flag is false exactly when a task without ContinueOnError failed; it also carries the count
    /// of ignored failures and the first blocking error.
    /// </summary>
    public async Task<DeploymentResult> DeployAsync(DeploymentContext context, CancellationToken ct)
    {
        // Disabled tasks are left out entirely, so their LastRunAt, LastOutcome and LastMessage
        // keep the values of an earlier run.
        var tasks = context.Certificate.DeploymentTasks.Where(t => t.Enabled).ToList();
        if (tasks.Count == 0)
        {
            context.Log(LogLevelKind.Info, "No deployment tasks are enabled; the certificate is only stored.");
            return DeploymentResult.Nothing;
        }

        // ignored counts tasks that failed with ContinueOnError; error holds the first blocking
        // failure and, once set, turns every later task into a skip.
        var ignored = 0;
        string? error = null;
        // Stores the previous certificate may leave once every task has run.
        var supersededStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var task in tasks)
        {
            // Stamped before the skip check, so a skipped task also shows when this run reached
            // it.
            task.LastRunAt = time.GetUtcNow();
            if (error is not null)
            {
                task.LastOutcome = DeploymentTaskOutcome.Skipped;
                task.LastMessage = "Skipped, because an earlier task failed.";
                context.Log(LogLevelKind.Warning, $"{task.DisplayName}: skipped, because an earlier task failed.");
                continue;
            }

            context.Log(LogLevelKind.Info, $"{task.DisplayName}: running.");
            // The filter lets a cancellation of the caller's token escape the loop, leaving later
            // tasks untouched. Any other exception, including a cancellation raised from some
            // other token, is recorded as this task's failure.
            try
            {
                var message = await RunAsync(task, context, supersededStores, ct);
                task.LastOutcome = DeploymentTaskOutcome.Succeeded;
                task.LastMessage = message;
                context.Log(LogLevelKind.Info, $"{task.DisplayName}: {message}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                task.LastMessage = ex.Message;
                if (task.ContinueOnError)
                {
                    task.LastOutcome = DeploymentTaskOutcome.FailedIgnored;
                    ignored++;
                    context.Log(LogLevelKind.Warning, $"{task.DisplayName} failed: {ex.Message} Continuing, as the task is set to.");
                }
                else
                {
                    task.LastOutcome = DeploymentTaskOutcome.Failed;
                    // Only the first blocking failure is kept; no later task can overwrite it,
                    // since they are all skipped.
                    error = $"The task '{task.DisplayName}' failed: {ex.Message}";
                    context.Log(LogLevelKind.Error, $"{task.DisplayName} failed: {ex.Message}");
                }
            }
        }

        // Returning here skips RemoveSuperseded, so the previous certificate stays in every store
        // whenever a required task failed, even one an earlier task had marked.
        if (error is not null)
            return new DeploymentResult(false, ignored, error);

        // With OrdinalIgnoreCase, a store named by two tasks, such as My and my, is cleaned once.
        if (supersededStores.Count > 0)
            RemoveSuperseded(context, supersededStores);
        return new DeploymentResult(true, ignored, null);
    }

    /// <summary>Runs one task and says what it did.</summary>
    private async Task<string> RunAsync(DeploymentTask task, DeploymentContext context, HashSet<string> supersededStores, CancellationToken ct)
    {
        var certificate = context.Certificate;
        var issued = context.Issued;
        switch (task.Kind)
        {
            case DeploymentTaskKind.CertificateStore:
            {
                // Import returns the stored leaf; the using disposes only this handle at the end
                // of the case, while the key stays persisted in the machine key set.
                using var stored = Import(issued.Pfx, task.StoreName);
                var accounts = MachineKeys.ResolveAccounts(task.PrivateKeyAccounts);
                // Access is granted only when the task's accounts resolve to at least one; with
                // none, the key keeps the access the import gave it.
                if (accounts.Count > 0)
                {
                    var keyFile = MachineKeys.FileOf(stored) ?? throw new InvalidOperationException("The private key's file wasn't found, so no account could be given access to it.");
                    MachineKeys.GrantRead(keyFile, accounts.Select(a => a.Sid));
                }
                // Reached only after the import and any grant succeeded, so a failing store task
                // never marks its store for cleanup.
                if (task.RemoveSuperseded) supersededStores.Add(task.StoreName);
                return $@"Imported into LocalMachine\{task.StoreName}" +
                       (accounts.Count > 0 ? $"; {string.Join(", ", accounts.Select(a => a.Name))} can read the private key." : ".");
            }

            case DeploymentTaskKind.IisBindings:
            {
                if (!iis.IsAvailable) throw new InvalidOperationException("IIS isn't installed on this machine.");
                // The task's own site wins; without one, the site chosen on the certificate.
                var plan = IisBindingPlanner.Plan(iis.GetSites(), certificate.Domains, task.IisMode, task.IisSiteId ?? certificate.IisSiteId,
                    task.HttpsPort, issued.Thumbprint, context.PreviousThumbprint, task.UpdateAllMatchingSites);
                foreach (var warning in plan.Warnings) context.Log(LogLevelKind.Warning, warning);
                // Apply returns one text per binding it changed; each is logged, and their count
                // becomes the message, so three changes give "3 binding(s) changed."
                var applied = iis.Apply(plan, issued.Thumbprint, task.StoreName);
                foreach (var change in applied) context.Log(LogLevelKind.Info, change);
                return applied.Count == 0 ? "No binding needed a change." : $"{applied.Count} binding(s) changed.";
            }

            case DeploymentTaskKind.ExportPfx:
            {
                var path = Expand(task.Path);
                // GetFullPath first, so a bare file name still yields a directory; CreateDirectory
                // does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                // Without a password on the task the bytes are written exactly as issued; with
                // one, WithPassword re-exports them protected.
                await File.WriteAllBytesAsync(path, WithPassword(issued.Pfx, Password(task, context)), ct);
                return $"Wrote {path}{(task.ProtectedPfxPassword is null ? "" : " (password protected)")}.";
            }

            case DeploymentTaskKind.ExportPem:
            {
                // CreateDirectory returns the folder whether it was made now or already existed,
                // and FullName is the absolute path used for the files and the message.
                var folder = Directory.CreateDirectory(Expand(task.Path)).FullName;
                await File.WriteAllTextAsync(Path.Combine(folder, "cert.pem"), issued.CertificatePem, ct);
                await File.WriteAllTextAsync(Path.Combine(folder, "chain.pem"), issued.ChainPem, ct);
                // fullchain.pem is the two texts written above, the leaf followed by the chain,
                // joined as they are.
                await File.WriteAllTextAsync(Path.Combine(folder, "fullchain.pem"), issued.CertificatePem + issued.ChainPem, ct);
                // The private key is written as PEM text with no password.
                await File.WriteAllTextAsync(Path.Combine(folder, "privkey.pem"), issued.PrivateKeyPem, ct);
                return $"Wrote cert.pem, chain.pem, fullchain.pem and privkey.pem to {folder}.";
            }

            case DeploymentTaskKind.PowerShell:
            {
                var script = Expand(task.Path);
                // The script path is quoted so spaces survive; Arguments are appended as written,
                // and a null Arguments adds nothing.
                await RunProcessAsync(new ProcessStartInfo("powershell.exe", $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" {task.Arguments}"), task, context, ct);
                return $"{Path.GetFileName(script)} exited with code 0.";
            }

            case DeploymentTaskKind.RunProgram:
            {
                var program = Expand(task.Path);
                // A null Arguments becomes an empty string, so the program starts with no
                // arguments.
                await RunProcessAsync(new ProcessStartInfo(program, task.Arguments ?? ""), task, context, ct);
                return $"{Path.GetFileName(program)} exited with code 0.";
            }

            case DeploymentTaskKind.RestartService:
                // ServiceName is taken as set for this kind; TimeoutSeconds bounds stop and start
                // together.
                await RestartServiceAsync(task.ServiceName!, task.TimeoutSeconds, ct);
                return $"Restarted {task.ServiceName}.";

            case DeploymentTaskKind.IisCentralStore:
            {
                // A path on the task wins; otherwise the folder comes from IIS's own Centralized
                // Certificates setting, and with neither the task fails.
                var folder = task.Path is null
                    ? CentralStoreFolder() ?? throw new InvalidOperationException("No folder is set on the task, and Centralized Certificates isn't enabled in IIS.")
                    : Expand(task.Path);
                Directory.CreateDirectory(folder);
                // The protected bytes are built once, and the same content is written for every
                // domain.
                var pfx = WithPassword(issued.Pfx, Password(task, context));
                // IIS finds the file by host name; a wildcard's file is named with "_" for "*".
                foreach (var domain in certificate.Domains)
                    await File.WriteAllBytesAsync(Path.Combine(folder, domain.Replace('*', '_') + ".pfx"), pfx, ct);
                // Example: domains example.com and *.example.com give example.com.pfx and
                // _.example.com.pfx, and the message counts 2.
                return $"Wrote {certificate.Domains.Count} PFX file(s) to {folder}.";
            }

            case DeploymentTaskKind.Exchange:
            {
                // Checked before anything is written or imported, so a non-RSA certificate fails
                // the task with nothing changed.
                RequireRsa(issued.Pfx, "Exchange");
                var services = string.Join(",", ExchangeServiceNames.Parse(task.ExchangeServices));
                // The stored PFX is used where there is one; otherwise a temporary copy.
                var pfxPath = context.AgentPfxPath ?? Path.GetTempFileName();
                try
                {
                    // Only a temporary file is filled here and deleted afterwards; a stored PFX at
                    // AgentPfxPath is read as it is and never removed.
                    if (context.AgentPfxPath is null) await File.WriteAllBytesAsync(pfxPath, issued.Pfx, ct);
                    // The import is guarded by a thumbprint lookup, so a certificate Exchange
                    // already holds isn't imported twice, and Enable runs either way. Each single
                    // quote in the path is doubled, which is how a PowerShell single-quoted string
                    // holds one.
                    var script = $$"""
                        $ErrorActionPreference = 'Stop'
                        Add-PSSnapin Microsoft.Exchange.Management.PowerShell.SnapIn
                        if (-not (Get-ExchangeCertificate -Thumbprint '{{issued.Thumbprint}}' -ErrorAction SilentlyContinue)) {
                            Import-ExchangeCertificate -FileData ([System.IO.File]::ReadAllBytes('{{pfxPath.Replace("'", "''")}}')) -PrivateKeyExportable $true | Out-Null
                        }
                        Enable-ExchangeCertificate -Thumbprint '{{issued.Thumbprint}}' -Services '{{services}}' -Force
                        """;
                    // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode
                    // produces, so the multi-line script passes with no command-line quoting.
                    await RunProcessAsync(new ProcessStartInfo("powershell.exe",
                        "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))), task, context, ct);
                }
                finally
                {
                    // Runs whether the script succeeded, failed or timed out.
                    if (context.AgentPfxPath is null) File.Delete(pfxPath);
                }
                // Exchange imports into Personal (My), so that is where the previous one is.
                if (task.RemoveSuperseded) supersededStores.Add("My");
                // If Parse yields IIS and SMTP, the script receives 'IIS,SMTP' and the message
                // reads "Enabled for IIS, SMTP."
                return $"Enabled for {services.Replace(",", ", ")}.";
            }

            case DeploymentTaskKind.SqlServer:
            {
                RequireRsa(issued.Pfx, "SQL Server");
                // With no instance named on the task, the default instance is used.
                var instance = SqlServerInstance.Find(task.SqlInstance ?? SqlServerInstance.DefaultInstance);
                // SQL Server loads its certificate from Personal (My) only.
                using var stored = Import(issued.Pfx, "My");
                // Read access is granted only when the instance reports a service account that
                // isn't LocalSystem.
                if (instance.ServiceAccount() is { } account && !MachineKeys.IsLocalSystem(account))
                {
                    var keyFile = MachineKeys.FileOf(stored) ?? throw new InvalidOperationException("The private key's file wasn't found, so SQL Server's account couldn't be given access to it.");
                    MachineKeys.GrantRead(keyFile, [MachineKeys.Resolve(account)]);
                }
                instance.SetCertificate(issued.Thumbprint);
                // Returning here leaves My unmarked, so the previous certificate, which the
                // instance uses until it restarts, is kept.
                if (!task.RestartSqlServer)
                    return $"SQL Server {instance.Name} is set to the certificate; it uses it once restarted.";
                await RestartServiceAsync(instance.ServiceName, task.TimeoutSeconds, ct);
                // It used the previous certificate until the restart, so only now can it go.
                if (task.RemoveSuperseded) supersededStores.Add("My");
                return $"SQL Server {instance.Name} is set to the certificate and was restarted.";
            }

            // A kind this switch doesn't handle fails the task like any other error.
            default:
                throw new InvalidOperationException($"Unknown deployment task kind {task.Kind}.");
        }
    }

    /// <summary>Takes the previous certificate, with its key file, out of the stores, unless an IIS binding still uses it.</summary>
    private void RemoveSuperseded(DeploymentContext context, HashSet<string> stores)
    {
        var previous = context.PreviousThumbprint;
        // Nothing is removed without a previous thumbprint. When the same certificate was deployed
        // again, the previous thumbprint equals the new one, and removing it would take away what
        // was just deployed.
        if (previous is null || string.Equals(previous, context.Issued.Thumbprint, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            // One binding still on the old thumbprint keeps it in all the listed stores, not only
            // the one IIS uses.
            if (iis.GetThumbprintsInUse().Contains(previous))
            {
                context.Log(LogLevelKind.Warning, $"The previous certificate ({previous}) is kept, since an IIS binding still uses it.");
                return;
            }

            foreach (var storeName in stores)
            {
                using var store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                // validOnly false, so an expired or untrusted old certificate is still found.
                foreach (var old in store.Certificates.Find(X509FindType.FindByThumbprint, previous, validOnly: false))
                {
                    // The key file is found through the certificate, so it goes first.
                    MachineKeys.Delete(old);
                    store.Remove(old);
                    old.Dispose();
                    context.Log(LogLevelKind.Info, $@"Removed the previous certificate ({previous}) from LocalMachine\{storeName}.");
                }
            }
        }
        catch (Exception ex)
        {
            // The new certificate is in place; a leftover old one doesn't fail the deployment.
            context.Log(LogLevelKind.Warning, $"Couldn't remove the previous certificate ({previous}): {ex.Message}");
        }
    }

    /// <summary>
    /// Imports the certificate with its private key into LocalMachine\<paramref name="storeName"/>
    /// and its issuers into the intermediate store, and returns the stored certificate.
    /// </summary>
    private static X509Certificate2 Import(byte[] pfx, string storeName)
    {
        // MachineKeySet with PersistKeySet keeps the private key in machine-wide storage after
        // these objects are disposed, which the store entry relies on.
        var certificates = X509CertificateLoader.LoadPkcs12Collection(pfx, null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        // The leaf is the first certificate that carries a private key; First throws when none has
        // one, and that fails the task.
        var leaf = certificates.First(c => c.HasPrivateKey);
        using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(leaf);
        }
        using (var intermediates = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine))
        {
            intermediates.Open(OpenFlags.ReadWrite);
            // Every other certificate from the PFX goes to the intermediate store, roots included,
            // and is disposed there; only the leaf leaves this method, for the caller to dispose.
            foreach (var issuer in certificates.Where(c => c != leaf))
            {
                intermediates.Add(issuer);
                issuer.Dispose();
            }
        }
        return leaf;
    }

    private static void RequireRsa(byte[] pfx, string product)
    {
        // EphemeralKeySet loads the key in memory only, so this check leaves nothing in key
        // storage.
        using var certificate = X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.EphemeralKeySet);
        // GetRSAPublicKey gives null for a key of another algorithm, such as ECDSA.
        using var rsa = certificate.GetRSAPublicKey();
        if (rsa is null) throw new InvalidOperationException($"{product} needs a certificate with an RSA key. Choose an RSA key type for this certificate.");
    }

    /// <summary>The PFX with its private key protected by <paramref name="password"/>, or as it is when there's none.</summary>
    private static byte[] WithPassword(byte[] pfx, string? password)
    {
        if (password is null) return pfx;
        // Exportable lets the private key be written out again, and EphemeralKeySet keeps it out
        // of key storage; the export holds every certificate the PFX held, not only the leaf.
        var certificates = X509CertificateLoader.LoadPkcs12Collection(pfx, null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
        try { return certificates.Export(X509ContentType.Pfx, password)!; }
        finally { foreach (var certificate in certificates) certificate.Dispose(); }
    }

    /// <summary>
    /// The stored password is unprotected through the context only when the task has one; null
    /// leaves the PFX without a password.
    /// </summary>
    private static string? Password(DeploymentTask task, DeploymentContext context) =>
        task.ProtectedPfxPassword is { } protectedPassword ? context.Unprotect(protectedPassword) : null;

    /// <summary>
    /// Environment variables such as %ProgramData% are expanded; a null path fails the task with
    /// its own message.
    /// </summary>
    private static string Expand(string? path) => Environment.ExpandEnvironmentVariables(path ?? throw new InvalidOperationException("No path is set."));

    /// <summary>Runs a script or program with the certificate's details in ELVOFEN_* variables; it must exit with code 0 in time.</summary>
    private static async Task RunProcessAsync(ProcessStartInfo startInfo, DeploymentTask task, DeploymentContext context, CancellationToken ct)
    {
        // Redirected streams and a custom Environment both require UseShellExecute to be false.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.Environment["ELVOFEN_CERTIFICATE_NAME"] = context.Certificate.Name;
        startInfo.Environment["ELVOFEN_DOMAINS"] = string.Join(",", context.Certificate.Domains);
        startInfo.Environment["ELVOFEN_THUMBPRINT"] = context.Issued.Thumbprint;
        startInfo.Environment["ELVOFEN_PREVIOUS_THUMBPRINT"] = context.PreviousThumbprint ?? "";
        startInfo.Environment["ELVOFEN_PFX_PATH"] = context.AgentPfxPath ?? "";
        // Round-trip format, so a script can parse the exact instant back.
        startInfo.Environment["ELVOFEN_NOT_AFTER"] = context.Issued.NotAfter.ToString("O", CultureInfo.InvariantCulture);

        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Couldn't start {startInfo.FileName}.");
        // Linked to the caller's token, so either the caller or the task's own timeout ends the
        // wait and the reads.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(task.TimeoutSeconds));

        // Both streams are drained while waiting, so a full pipe can't block the process.
        var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // The whole tree is killed, so children the script started don't keep running.
            process.Kill(entireProcessTree: true);
            // A caller's cancellation surfaces as OperationCanceledException, which DeployAsync
            // lets through; otherwise the timeout fired.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(startInfo.FileName)} didn't finish within {task.TimeoutSeconds} seconds.");
        }

        // The output is awaited only on failure. With exit code 1 and both streams empty, the
        // message trims to "tool.exe exited with code 1."
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                $"{Path.GetFileName(startInfo.FileName)} exited with code {process.ExitCode}. {(await stderr).Trim()} {(await stdout).Trim()}".Trim());
    }

    /// <summary>The folder set up in IIS Manager, or null when Centralized Certificates is off.</summary>
    private static string? CentralStoreFolder()
    {
        // The 64-bit view finds the IIS key even from a 32-bit process.
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var provider = hklm.OpenSubKey(CentralCertProvider);
        // Enabled must be the DWORD 1 and PhysicalPath a non-empty string; anything else counts as
        // off and gives null.
        return provider?.GetValue("Enabled") is 1 && provider.GetValue("PhysicalPath") is string { Length: > 0 } folder
            ? Environment.ExpandEnvironmentVariables(folder)
            : null;
    }

    /// <summary>Stops and starts a Windows service, both within <paramref name="timeoutSeconds"/>.</summary>
    private static Task RestartServiceAsync(string name, int timeoutSeconds, CancellationToken ct) => Task.Run(() =>
    {
        // One deadline covers both steps: with 60 seconds and a stop that takes 45, the start has
        // 15 left.
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        // Clamped at zero, so once the deadline has passed the next wait ends at once with a
        // timeout unless the status is already reached.
        TimeSpan Left() => deadline - DateTime.UtcNow is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero;
        // The token given to Task.Run only keeps this work from starting; once it runs, stop and
        // start aren't interrupted by it.
        using var service = new System.ServiceProcess.ServiceController(name);
        try
        {
            // A service that is already stopped is only started.
            if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                service.Stop();
                service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, Left());
            }
            service.Start();
            service.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, Left());
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            // The service controller's own timeout exception becomes a TimeoutException naming the
            // service; any other error passes unchanged.
            throw new TimeoutException($"The service {name} didn't restart within {timeoutSeconds} seconds.");
        }
    }, ct);
}
