/*
 * Console formatter options extended with the service name and version that every JSON log line
 * carries.
 */
using Microsoft.Extensions.Logging.Console;

namespace Peldera.Logging;

public class PelderaLoggerOptions : ConsoleFormatterOptions
{
    public string? ServiceName { get; set; }
    public string? Version { get; set; }
}
