using System.Threading;

namespace Elvofen.Agent.Management;

/// <summary>"Report now" hook for the status endpoint. Coalescing, like the renewal signal.</summary>
public sealed class ManagementSignal
{
    /// <summary>
    /// Max count 1, so any number of triggers before the next wait collapse into one pending
    /// report.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Trigger()
    {
        try
        {
            // A second release while one is pending throws SemaphoreFullException, which is
            // swallowed to coalesce.
            _signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
