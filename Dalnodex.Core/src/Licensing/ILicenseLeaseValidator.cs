namespace Dalnodex.Core.Licensing;

/// <summary>
/// Validates the authenticity of signed license leases.
/// </summary>
public interface ILicenseLeaseValidator
{
    /// <summary>
    /// Returns <see langword="true"/> when the lease signature is valid for the known key.
    /// </summary>
    bool IsSignatureValid(LicenseLease lease);
}
