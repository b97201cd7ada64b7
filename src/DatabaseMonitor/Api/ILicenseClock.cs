/*
 * Puts the current UTC time behind an interface, so callers read it from whatever implementation
 * they are given.
 */
namespace DatabaseMonitor.Api;

public interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}
