/*
 * Device listing and portal-token requests carry seat, machine and lease; a transfer-link request
 * needs only an email.
 */
namespace Dalnodex.Core.Licensing;

public sealed record MachineDeviceListRequest(
    string SeatId,
    string MachineId,
    LicenseLease Lease);

public sealed record MachineDevicePortalTokenRequest(
    string SeatId,
    string MachineId,
    LicenseLease Lease);

public sealed record DeviceTransferLinkRequest(
    string Email);
