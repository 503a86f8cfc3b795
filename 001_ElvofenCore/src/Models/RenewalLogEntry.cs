namespace Elvofen.Core.Models;

// One renewal-related event for one managed certificate.
public sealed class RenewalLogEntry
{
    public long Id { get; set; }
    /// <summary>
    /// Links the entry to its managed certificate; each entry holds one event.
    /// </summary>
    public Guid ManagedCertificateId { get; set; }
    /// <summary>
    /// Defaults to the current UTC time when the entry is created.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public LogLevelKind Level { get; set; }
    public string Message { get; set; } = "";
}
