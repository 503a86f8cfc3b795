/*
 * Stores DNS provider credentials with their field values encrypted, and rebuilds working
 * providers from them. Creation keeps only the fields the provider's definition declares,
 * serializes them to JSON and protects the result before saving. CreateProviderAsync reverses
 * those steps through the same protector and registry, and TestAsync relies on it. Deletion is
 * refused while any certificate still refers to the credential.
 */
using System.Text.Json;
using Elvofen.Agent.Data;
using Elvofen.Agent.Dns;
using Elvofen.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Elvofen.Agent.Services;

public sealed class CredentialService(AgentDbContext db, SecretProtector secrets, DnsProviderRegistry registry)
{
    public Task<List<DnsCredential>> ListAsync(CancellationToken ct)
    {
        return db.DnsCredentials.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct);
    }

    public async Task<DnsCredential> CreateAsync(CreateDnsCredentialRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("A name is required.");

        var definition = registry.Find(request.ProviderId) ?? throw new ArgumentException($"Unknown DNS provider '{request.ProviderId}'.");

        // Keys the provider does not declare and blank values are dropped, and the rest are
        // trimmed; for example, with only "token" declared, {"token":" abc ","x":"1"} becomes
        // {"token":"abc"}.
        var values = request.Values.Where(kv => definition.Fields.Any(f => f.Key == kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value.Trim());

        // Constructing the provider validates the configuration before anything is stored.
        registry.Create(definition.Id, values);

        var credential = new DnsCredential
        {
            Name = request.Name.Trim(),
            ProviderId = definition.Id,
            ProtectedValues = secrets.Protect(JsonSerializer.Serialize(values))
        };
        db.DnsCredentials.Add(credential);
        await db.SaveChangesAsync(ct);
        return credential;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        // Certificate names are collected only to name the users in the error message.
        var users = await db.Certificates.Where(c => c.DnsCredentialId == id).Select(c => c.Name).ToListAsync(ct);
        if (users.Count > 0)
            throw new InvalidOperationException($"This credential is used by {InUse.List(users)}. Choose another DNS credential for {InUse.ItOrThem(users)} first, then remove it.");

        // Deletes in the database without loading the row, so an unknown id deletes nothing and
        // raises no error.
        await db.DnsCredentials.Where(c => c.Id == id).ExecuteDeleteAsync(ct);
    }

    public async Task<TestResult> TestAsync(Guid id, CancellationToken ct)
    {
        return await (await CreateProviderAsync(id, ct)).TestAsync(ct);
    }

    /// Builds a configured provider from a stored credential.
    public async Task<IDnsProvider> CreateProviderAsync(Guid id, CancellationToken ct)
    {
        var credential = await db.DnsCredentials.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct)
            ?? throw new KeyNotFoundException("DNS credential not found.");
        // A stored JSON "null" falls back to an empty dictionary, so the registry never receives
        // null values.
        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(secrets.Unprotect(credential.ProtectedValues)) ?? [];
        return registry.Create(credential.ProviderId, values);
    }
}
