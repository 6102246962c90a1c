/*
 * Holds the fixed license-service endpoints and request timeout, and resolves a PEM public key.
 * The key comes from a non-blank packaged file in the app directory first, then the embedded
 * constant, and then the environment variable only when the development fallback flag is set.
 */
using System.IO;

namespace Dalnodex.App.Services;

public static class LicenseServiceSettings
{
    public const string PublicKeyEnvironmentVariable = "DALNODEX_LICENSE_PUBLIC_KEY_PEM";

    public const string PackagedPublicKeyFileName = "LicensePublicKey.pem";
    private const string ProductionPublicKeyPem = "";

    public static Uri ServiceBaseUri { get; } = new("https://license.vendor.example/");

    public static Uri SupportUri { get; } = new("https://app.vendor.example/contact?topic=support");

    /// <summary>
    /// Built relative to ServiceBaseUri, so changing that base also moves the update manifest.
    /// </summary>
    public static Uri UpdateManifestUri { get; } = new(ServiceBaseUri, "downloads/windows/update.json");

    public static TimeSpan RequestTimeout { get; } = TimeSpan.FromSeconds(15);

    public static string? GetPublicKeyPem()
    {
        return GetPublicKeyPem(AppContext.BaseDirectory, Environment.GetEnvironmentVariable, IsDevelopmentPublicKeyFallbackEnabled());
    }

    /// <summary>
    /// Takes the app directory, environment lookup and fallback flag as arguments. The
    /// parameterless overload passes the real values. A packaged key file containing only
    /// whitespace falls through to the next source.
    /// </summary>
    public static string? GetPublicKeyPem(
        string appBaseDirectory,
        Func<string, string?> getEnvironmentVariable,
        bool allowDevelopmentEnvironmentFallback = false)
    {
        var packagedPublicKeyPath = Path.Combine(appBaseDirectory, PackagedPublicKeyFileName);
        if (File.Exists(packagedPublicKeyPath))
        {
            var packagedPublicKeyPem = File.ReadAllText(packagedPublicKeyPath);
            if (!string.IsNullOrWhiteSpace(packagedPublicKeyPem))
            {
                return packagedPublicKeyPem;
            }
        }

        if (!string.IsNullOrWhiteSpace(ProductionPublicKeyPem))
        {
            return ProductionPublicKeyPem;
        }

        if (!allowDevelopmentEnvironmentFallback)
        {
            return null;
        }

        return getEnvironmentVariable(PublicKeyEnvironmentVariable);
    }

    private static bool IsDevelopmentPublicKeyFallbackEnabled()
    {
        return false;
    }
}
