/*
 * Formats each console log entry as one JSON line. The fixed fields come first, then the service
 * name and version from the options, then the values of the active scopes. The console logger
 * reaches this formatter by the name passed to the base constructor.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;

namespace Peldera.Logging.Formatters;

/// <summary>
/// Writes each entry as one JSON line, with the service name and version and the values of the active scopes.
/// </summary>
public class PelderaConsoleFormatter(IOptionsMonitor<PelderaLoggerOptions> options) : ConsoleFormatter(FormatterName)
{
    /// <summary>
    /// The console logger options select this formatter by this name, so it must match the name
    /// given to the base constructor.
    /// </summary>
    public const string FormatterName = "peldera";

    public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider? scopeProvider, TextWriter textWriter)
    {
        // The options are read for each entry, so a changed setting applies from the next line on.
        var settings = options.CurrentValue;
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes it, and only then is the stream
        // read below.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("Time", DateTimeOffset.UtcNow);
            json.WriteString("Level", logEntry.LogLevel.ToString());
            json.WriteString("Category", logEntry.Category);
            json.WriteString("Message", logEntry.Formatter(logEntry.State, logEntry.Exception));
            json.WriteString("Exception", logEntry.Exception?.ToString());
            json.WriteString("ServiceName", settings.ServiceName);
            json.WriteString("Version", settings.Version);
            scopeProvider?.ForEachScope((scope, writer) =>
            {
                // Dictionary scopes, like the one the log enrichment middleware opens, become
                // top-level properties such as CorrelationId and TenantId. Any other scope is
                // written under the key Scope.
                if (scope is IEnumerable<KeyValuePair<string, object?>> values)
                {
                    foreach (var (key, value) in values)
                    {
                        writer.WriteString(key, Convert.ToString(value));
                    }
                }
                else
                {
                    writer.WriteString("Scope", Convert.ToString(scope));
                }
            }, json);
            json.WriteEndObject();
        }
        textWriter.WriteLine(Encoding.UTF8.GetString(stream.ToArray()));
    }
}
