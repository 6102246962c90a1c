/*
 * Immutable record of license state and display strings for diagnostics; SupportUri is null when
 * the caller does not supply it.
 */
using System;

namespace Dalnodex.App.Services;

public sealed record LicenseDiagnosticsSnapshot(
    Uri? ServiceBaseUri,
    bool IsConfigured,
    string StateDisplay,
    string ExpiryDisplay,
    string ActionMessage,
    bool AllowsUse,
    bool RequiresAttention,
    int RegisteredDeviceCount,
    Dalnodex.Core.Licensing.LicenseStatus Status,
    Uri? SupportUri = null);
