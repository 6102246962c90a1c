/*
 * Verifies RS256 signatures on license leases against a configured PEM public key. Keys whose text
 * mentions a private key are refused, and every failure to parse or verify yields false instead of
 * an exception.
 */
using System.Security.Cryptography;
using System.Text;
using Dalnodex.Core.Licensing;

namespace Dalnodex.Infrastructure.Licensing;

public sealed class RsaLicenseLeaseValidator : ILicenseLeaseValidator
{
    private readonly string publicKeyPem;

    public RsaLicenseLeaseValidator(string publicKeyPem)
    {
        this.publicKeyPem = publicKeyPem;
    }

    /// <summary>
    /// Lets a caller check a configured key up front; returns false instead of throwing on bad PEM
    /// text.
    /// </summary>
    public static bool CanImportPublicKey(string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(publicKeyPem) || !HasSupportedPublicKeyLabel(publicKeyPem))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public bool IsSignatureValid(LicenseLease lease)
    {
        // The algorithm name is compared case-insensitively, and any algorithm other than RS256 is
        // rejected.
        if (!string.Equals(lease.SignatureAlgorithm, "RS256", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(publicKeyPem) || string.IsNullOrWhiteSpace(lease.Signature) || !HasSupportedPublicKeyLabel(publicKeyPem))
        {
            return false;
        }

        try
        {
            using var rsa = RSA.Create();
            // The key is parsed again on each call; nothing is cached between verifications.
            rsa.ImportFromPem(publicKeyPem.AsSpan());

            // The UTF-8 bytes of this serialization must match the signed payload byte for byte,
            // or verification fails.
            var payload = Encoding.UTF8.GetBytes(LicenseLeaseSigningPayload.Serialize(lease));
            // Base64 that is not valid throws FormatException, which is caught below and returns
            // false.
            var signature = Convert.FromBase64String(lease.Signature);
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static string ToSigningPayload(LicenseLease lease)
    {
        return LicenseLeaseSigningPayload.Serialize(lease);
    }

    /// <summary>
    /// Any text containing "PRIVATE KEY" is refused, even if a public label is also present;
    /// otherwise the SPKI or PKCS#1 public key label must appear.
    /// </summary>
    private static bool HasSupportedPublicKeyLabel(string publicKeyPem)
    {
        if (publicKeyPem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return publicKeyPem.Contains("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal)
            || publicKeyPem.Contains("-----BEGIN RSA PUBLIC KEY-----", StringComparison.Ordinal);
    }
}
