/*
 * Key choices for a certificate: two ECDSA curves and three RSA sizes.
 */
namespace Elvofen.Core.Models;

public enum CertificateKeyType
{
    EcdsaP256,
    EcdsaP384,
    Rsa2048,
    Rsa3072,
    Rsa4096
}
