/*
 * Log entry as handed to callers, with a Serilog level and its fields as a name-to-value
 * dictionary.
 */
using Serilog.Events;

namespace GALREVAN.Framework.Logging.Models;

public class LogEventDocument
{
  public string Id { get; set; }
  public DateTimeOffset Timestamp { get; set; }
  public LogEventLevel? Level { get; set; }
  public string Message { get; set; }
  public string MessageTemplate { get; set; }
  public IDictionary<string, object> Fields { get; set; }
}
