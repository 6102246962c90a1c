/*
 * Converts a RegisteredDevice into display-only strings for a device list. Timestamps become
 * local-time text, and missing timestamps become empty strings. The current-machine flag becomes
 * "Yes" or blank, so every property is a ready-to-bind string.
 */
using Dalnodex.Core.Licensing;

namespace Dalnodex.App.ViewModels;

public sealed class RegisteredDeviceViewModel
{
    private RegisteredDeviceViewModel(RegisteredDevice device)
    {
        SupportReference = device.SupportReference;
        DisplayName = device.DisplayName;
        ActivatedAt = Format(device.ActivatedAtUtc);
        LastRefresh = Format(device.LastRefreshAtUtc);
        LeaseExpires = Format(device.LeaseExpiresAtUtc);
        CurrentComputer = device.IsCurrentMachine ? "Yes" : string.Empty;
    }

    public string SupportReference { get; }

    public string DisplayName { get; }

    public string ActivatedAt { get; }

    public string LastRefresh { get; }

    public string LeaseExpires { get; }

    public string CurrentComputer { get; }

    public static RegisteredDeviceViewModel FromDevice(RegisteredDevice device)
    {
        return new RegisteredDeviceViewModel(device);
    }

    private static string Format(DateTimeOffset? value)
    {
        // "g" uses the current culture's short date plus short time pattern after conversion to
        // local time; null gives an empty string.
        return value?.ToLocalTime().ToString("g") ?? string.Empty;
    }
}
