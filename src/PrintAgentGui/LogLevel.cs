/*
 * Severity levels, ordered from informational to error.
 */
namespace PrintAgentGui;

public enum LogLevel { Info, Success, Warn, Error }
