/*
 * Hooks the JSON formatter into console logging. One route works on a bare service collection with
 * empty options; the other works on a host builder with options the caller supplies. Both go
 * through the private helper, which selects the formatter by name and registers its options type.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldera.Logging.Formatters;

namespace Peldera.Logging.Registration;

public static class PelderaLoggerRegistration
{
    public static IServiceCollection RegisterPelderaLoggerDependencies(this IServiceCollection services)
    {
        return services.AddLogging(logging => logging.AddPelderaConsole(_ => { }));
    }

    public static IHostApplicationBuilder ConfigurePelderaLogger(this IHostApplicationBuilder builder, Action<PelderaLoggerOptions> configure, bool clearProviders)
    {
        // Clearing first leaves the JSON console as the only provider. Otherwise any providers
        // already added stay active beside it.
        if (clearProviders)
        {
            builder.Logging.ClearProviders();
        }
        builder.Logging.AddPelderaConsole(configure);
        return builder;
    }

    private static ILoggingBuilder AddPelderaConsole(this ILoggingBuilder logging, Action<PelderaLoggerOptions> configure)
    {
        return logging.AddConsole(options => options.FormatterName = PelderaConsoleFormatter.FormatterName)
            .AddConsoleFormatter<PelderaConsoleFormatter, PelderaLoggerOptions>(configure);
    }
}
