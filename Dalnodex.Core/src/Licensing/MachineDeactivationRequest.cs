/*
 * Carries the seat, machine and lease for a deactivation call.
 */
namespace Dalnodex.Core.Licensing;

public sealed record MachineDeactivationRequest(
    string SeatId,
    string MachineId,
    LicenseLease Lease);
