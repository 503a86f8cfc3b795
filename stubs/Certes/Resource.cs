// Stands in for the Certes library's ACME resources: the JSON documents of RFC 8555 and RFC 9773 (renewal info).
namespace Certes.Acme.Resource;

public sealed record Directory(Uri NewNonce, Uri NewAccount, Uri NewOrder, Uri? RenewalInfo, DirectoryMeta? Meta);

public sealed record DirectoryMeta(Uri? TermsOfService, bool? ExternalAccountRequired, Dictionary<string, string>? Profiles);

public sealed record Identifier(string Type, string Value);

public enum AuthorizationStatus { Pending, Valid, Invalid, Deactivated, Expired, Revoked }

public sealed record Authorization(Identifier Identifier, AuthorizationStatus Status, bool? Wildcard, List<Challenge> Challenges);

public sealed record Challenge(string Type, Uri Url, string Token, AcmeError? Error);

/// <summary>A problem document (RFC 7807) the CA answers an error with.</summary>
public sealed record AcmeError(string Type, string? Detail);

public sealed record SuggestedWindow(DateTimeOffset Start, DateTimeOffset End);

public sealed record RenewalInfo(SuggestedWindow? SuggestedWindow)
{
    /// <summary>The Retry-After header of the answer.</summary>
    public TimeSpan? RetryAfter { get; init; }
}

internal sealed record Order(string Status, List<Identifier> Identifiers, List<Uri> Authorizations, Uri Finalize, Uri? Certificate, AcmeError? Error);
