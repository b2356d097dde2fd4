/*
 * Holds one log line's level and message text.
 */
namespace PrintAgentGui;

public class LogEntry
{
    public LogLevel Level { get; set; }
    public string Message { get; set; }
}
