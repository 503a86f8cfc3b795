/*
 * Exercises CertesAcmeService against a live ACME CA at a fixed loopback directory. The tests
 * cover registering an account, refusing to register when the terms aren't agreed, carrying the
 * CA's problem document in the exception, and reading the directory's metadata.
 */
using System.Security.Cryptography;
using Certes;
using Elvofen.Acme;

namespace Elvofen.Tests.Acme;

/// <summary>Runs against the pebble test CA that scripts/pebble.sh starts on loopback.</summary>
public class CertesAcmeServiceTests
{
    private const string DirectoryUrl = "https://localhost:14000/dir";

    private readonly CertesAcmeService _acme = new();

    [Fact]
    public async Task RegisterAccountAsync_returns_the_account_url_and_its_key_as_pem()
    {
        var registration = await _acme.RegisterAccountAsync(DirectoryUrl, "admin@example.com", true, null, null);

        Assert.StartsWith("https://localhost:14000/my-account/", registration.AccountUri);
        // ImportFromPem throws unless the returned PEM holds an EC key, so this line is the check
        // that the account key is ECDSA.
        using var key = ECDsa.Create();
        key.ImportFromPem(registration.AccountKeyPem);
    }

    [Fact]
    public async Task RegisterAccountAsync_refuses_when_the_terms_are_not_agreed() =>
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _acme.RegisterAccountAsync(DirectoryUrl, "admin@example.com", false, null, null));

    [Fact]
    public async Task RegisterAccountAsync_carries_the_CA_problem_document()
    {
        // An invalid contact must come back as AcmeRequestException whose Error keeps the type
        // from the CA's problem document.
        var ex = await Assert.ThrowsAsync<AcmeRequestException>(() =>
            _acme.RegisterAccountAsync(DirectoryUrl, "not an address", true, null, null));

        Assert.Equal("urn:ietf:params:acme:error:invalidContact", ex.Error?.Type);
    }

    [Fact]
    public async Task GetDirectoryInfoAsync_reads_the_terms_and_the_EAB_need()
    {
        var info = await _acme.GetDirectoryInfoAsync(DirectoryUrl);

        // The CA publishes its terms as a data: URL, so only the prefix is compared.
        Assert.StartsWith("data:text/plain,", info.TermsOfServiceUrl);
        Assert.False(info.ExternalAccountRequired);
        Assert.Empty(info.Profiles);
    }
}
