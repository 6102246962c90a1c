/*
 * Supplies the real current UTC time wherever ISystemClock is required.
 */
using Dalnodex.Core.Licensing;

namespace Dalnodex.Core;

public sealed class SystemClock : ISystemClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
