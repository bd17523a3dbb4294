/*
 * Severity levels for log entries, ordered from Debug up to Error.
 */
namespace BatchPrinter.Services;

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
