namespace Dalnodex.Core.Licensing;

/// <summary>
/// Supplies the current time in UTC.
/// </summary>
public interface ISystemClock
{
    /// <summary>
    /// Gets the current UTC time.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
