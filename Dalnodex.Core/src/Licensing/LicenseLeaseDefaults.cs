namespace Dalnodex.Core.Licensing;

/// <summary>
/// Compiled constants for signed license leases.
/// </summary>
public static class LicenseLeaseDefaults
{
    /// <summary>
    /// The embedded verification key identifier.
    /// </summary>
    public const string SigningKeyId = "dalnodex-license-key-v1";
}
