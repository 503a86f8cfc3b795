/*
 * Manages ACME account records. It lists them oldest first and registers new ones with a known or
 * custom CA, storing the account key encrypted. It deletes an account only when no certificate
 * refers to it. Bad input throws ArgumentException and removing an account still in use throws
 * InvalidOperationException, so callers can report the message.
 */
using Elvofen.Acme;
using Elvofen.Agent.Data;
using Elvofen.Core.Api;
using Elvofen.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Elvofen.Agent.Services;

public sealed class AccountService
{
    private readonly AgentDbContext _db;
    private readonly IAcmeService _acme;
    private readonly SecretProtector _secrets;

    public AccountService(AgentDbContext db, IAcmeService acme, SecretProtector secrets)
    {
        _db = db;
        _acme = acme;
        _secrets = secrets;
    }

    public Task<List<AcmeAccount>> ListAsync(CancellationToken ct) =>
        _db.Accounts.AsNoTracking().OrderBy(a => a.CreatedAt).ToListAsync(ct);

    public async Task<AcmeAccount> CreateAsync(CreateAcmeAccountRequest request, CancellationToken ct)
    {
        // A null or blank email becomes empty, meaning no contact; a non-empty one needs an '@'
        // and at most 254 characters, e.g. " a@b " trims to "a@b" and passes.
        var email = request.Email?.Trim() ?? "";
        if (email.Length > 0 && (!email.Contains('@') || email.Length > 254))
        {
            throw new ArgumentException("The contact email address isn't valid.");
        }

        string directoryUrl;
        // The literal id "custom" skips the known-CA list and requires an absolute https URL; the
        // normalised Uri string is what gets stored.
        if (request.CertificateAuthorityId == "custom")
        {
            if (!Uri.TryCreate(request.CustomDirectoryUrl, UriKind.Absolute, out var custom)
                || custom.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("A custom CA needs an https directory URL.");
            }
            directoryUrl = custom.ToString();
        }
        else
        {
            var ca = KnownCertificateAuthorities.Find(request.CertificateAuthorityId)
                     ?? throw new ArgumentException($"Unknown certificate authority '{request.CertificateAuthorityId}'.");

            // External Account Binding is checked only for known CAs that require it; for a custom
            // CA the key id and HMAC key are passed through unchecked.
            if (ca.RequiresExternalAccountBinding && (string.IsNullOrWhiteSpace(request.EabKeyId)
                                                      || string.IsNullOrWhiteSpace(request.EabHmacKey)))
            {
                throw new ArgumentException($"{ca.Name} requires External Account Binding credentials (key id and HMAC key).");
            }

            directoryUrl = ca.GetDirectory(request.IsStaging);
        }

        // The CA registration happens before anything is saved, so if it throws, no local account
        // record is left behind.
        var registration = await _acme.RegisterAccountAsync(
            directoryUrl, email, request.AgreeToTermsOfService, request.EabKeyId, request.EabHmacKey, ct);

        var account = new AcmeAccount
        {
            CertificateAuthorityId = request.CertificateAuthorityId,
            DirectoryUrl = directoryUrl,
            IsStaging = request.IsStaging,
            Email = email,
            AccountUri = registration.AccountUri,
            ProtectedAccountKey = _secrets.Protect(registration.AccountKeyPem),
        };
        _db.Accounts.Add(account);
        await _db.SaveChangesAsync(ct);
        return account;
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        // Names of the certificates still pointing at this account, used to build the error
        // message.
        var users = await _db.Certificates.Where(c => c.AcmeAccountId == id).Select(c => c.Name).ToListAsync(ct);
        if (users.Count > 0)
        {
            throw new InvalidOperationException(
                $"This account is used by {InUse.List(users)}. Choose another ACME account for {InUse.ItOrThem(users)} first, then remove it.");
        }
        await _db.Accounts.Where(a => a.Id == id).ExecuteDeleteAsync(ct);
    }
}
