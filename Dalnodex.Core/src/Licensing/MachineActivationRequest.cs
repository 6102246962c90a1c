/*
 * Plain data records for machine activation: a direct activation request, a code-based flow with a
 * code request, a challenge id with expiry, and verification carrying that id plus the code, and a
 * lease refresh request.
 */
namespace Dalnodex.Core.Licensing;

public sealed record MachineActivationRequest(
    string Email,
    string MachineId,
    string MachineName,
    string AppVersion);

public sealed record MachineActivationCodeRequest(
    string Email,
    string MachineId,
    string MachineName,
    string AppVersion);

public sealed record MachineActivationCodeChallenge(
    string ChallengeId,
    DateTimeOffset ExpiresAtUtc);

public sealed record MachineActivationCodeVerificationRequest(
    string ChallengeId,
    string Code,
    string MachineId,
    string MachineName,
    string AppVersion);

public sealed record MachineRefreshRequest(
    string SeatId,
    string MachineId,
    LicenseLease Lease);
