namespace Dalnodex.Core.Licensing;

/// <summary>
/// Provides the stable machine identifier used for licensing.
/// </summary>
public interface IMachineIdentityProvider
{
    /// <summary>
    /// Returns the current machine identifier.
    /// </summary>
    string GetMachineId();
}
