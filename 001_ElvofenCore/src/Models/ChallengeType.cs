/*
 * The three ACME validation methods a certificate can use.
 */
namespace Elvofen.Core.Models;

public enum ChallengeType
{
    Http01,

    Dns01,

    TlsAlpn01
}
