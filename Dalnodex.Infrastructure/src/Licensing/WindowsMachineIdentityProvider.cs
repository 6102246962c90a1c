/*
 * Derives a stable machine identifier by hashing, with SHA-256, a labelled string built from the
 * registry MachineGuid, or from the machine name when that value is absent. The result is "acr-"
 * followed by 64 lowercase hex digits.
 */
using System.Security.Cryptography;
using System.Text;
using Dalnodex.Core.Licensing;
using Microsoft.Win32;

namespace Dalnodex.Infrastructure.Licensing;

public sealed class WindowsMachineIdentityProvider : IMachineIdentityProvider
{
    public string GetMachineId()
    {
        var identityMaterial = CreateMachineIdentityMaterial(ReadMachineGuid(), Environment.MachineName);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(identityMaterial));
        return "acr-" + Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string CreateMachineIdentityMaterial(string? machineGuid, string machineName)
    {
        // The separate labels keep a GUID and a machine name with the same text from hashing
        // alike. Inputs are trimmed, so " abc " gives "Dalnodex|MachineGuid|abc".
        return string.IsNullOrWhiteSpace(machineGuid)
            ? string.Join('|', "Dalnodex", "MachineNameFallback", machineName.Trim())
            : string.Join('|', "Dalnodex", "MachineGuid", machineGuid.Trim());
    }

    private static string? ReadMachineGuid()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key or value yields null, which selects the machine-name fallback.
        return key?.GetValue("MachineGuid")?.ToString();
    }
}
