/*
 * Bootstraps ASP.NET Core microservices. The public Create entry points first let the process act
 * as its own container health probe, then build a WebApplicationBuilder and pass it through one
 * shared private pipeline. That pipeline binds the service configuration from the host
 * configuration and sets up logging, optional OpenTelemetry, response compression and Swagger, and
 * health checks. It then adds the shared request-context, auth, REST-client and exception-handling
 * registrations. Testing helpers reuse those registrations with either a supplied configuration or
 * a fixed test configuration that turns the optional features off.
 */
using Peldera.Logging.Registration;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using Peldera.MicroserviceCommunication.Auth;
using Peldera.MicroserviceCommunication.Configuration;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using Peldera.Infra;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.Annotations;
using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using System;
using Peldera.Logging;
using Peldera.Logging.Formatters;
using Microsoft.Extensions.Configuration;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using ConfigurationProvider = Peldera.Infra.ConfigurationProvider;

namespace Peldera.MicroserviceCommunication.Registration;

public static class PelderaWebApplicationBuilder
{
    /// <summary>
    /// General service setup out of the box including:
    /// - Configuration setup from environment variables.
    /// - Logging setup
    /// - (optional) Middlewares (request context propagation, enhanced logging, error handling, etc...)
    /// - (optional) Open Telemetry for traceability and metrics
    /// - (optional) Response compression
    /// - (optional) Result Pattern error handling
    /// </summary>
    [Obsolete("Prefer using Create method instead.")]
    public static WebApplicationBuilder CreateWithAutofac(string[] args, Action<ContainerBuilder> configureDelegate, Action<IServiceCollection>? additionalExceptionHandlers = null, Action<MeterProviderBuilder>? metricsConfigureDelegate = null, Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        // Runs before the builder is created because a health-check invocation ends the process
        // with Environment.Exit and must not start the web host.
        SelfHealthCheck(args);
        var builder = WebApplication.CreateBuilder(args);
        // Replacing the service provider factory must happen before Build; configureDelegate then
        // runs against the Autofac ContainerBuilder when the container is built, after the
        // IServiceCollection registrations made by InternalBuilder.
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>(configureDelegate);
        return InternalBuilder(builder, additionalExceptionHandlers, metricsConfigureDelegate, tracingConfigureDelegate);
    }

    /// <summary>
    /// General service setup out of the box including:
    /// - Configuration setup from environment variables.
    /// - Logging setup
    /// - (optional) Middlewares (request context propagation, enhanced logging, error handling, etc...)
    /// - (optional) Open Telemetry for traceability and metrics
    /// - (optional) Response compression
    /// - (optional) Result Pattern error handling
    /// </summary>
    public static WebApplicationBuilder Create(string[] args, Action<IServiceCollection>? additionalExceptionHandlers = null, Action<MeterProviderBuilder>? metricsConfigureDelegate = null, Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        SelfHealthCheck(args);
        var builder = WebApplication.CreateBuilder(args);
        return InternalBuilder(builder, additionalExceptionHandlers, metricsConfigureDelegate, tracingConfigureDelegate);
    }
    
    /// <summary>
    /// Builds a generic (non-web) host for tests whose services come from
    /// RegisterTestingDependencies bound to the host's own configuration, with Autofac as the
    /// container.
    /// </summary>
    public static IHostBuilder CreateTestingHostWithAutofac(Action<ContainerBuilder> configureDelegate)
    {
        return Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) =>
            {
                services.RegisterTestingDependencies(context.Configuration);
            })    
            .UseServiceProviderFactory(new AutofacServiceProviderFactory())
            .ConfigureContainer<ContainerBuilder>(configureDelegate);
    }
    
    /// <summary>
    /// Registers the logger, the errors resolver, the service configuration and the shared
    /// microservice-communication services, without the OpenTelemetry, compression, Swagger or
    /// health-check setup that InternalBuilder adds.
    /// </summary>
    public static IServiceCollection RegisterTestingDependencies(this IServiceCollection services, IConfiguration? configuration = null, Action<IServiceCollection>? exceptionHandlers = null)
    {
        services.RegisterPelderaLoggerDependencies();
        
        services.AddSingleton<IErrorsResolver, DefaultErrorsResolver>();
        
        if (configuration != null)
        {
            // Binds the whole configuration root, so ServiceName, Version and the Enable flags are
            // read from top-level keys.
            AddPelderaMicroserviceConfiguration(services, configuration, out _);
        }
        else
        {
            // Fallback used when no configuration is given: fixed identity values with
            // OpenTelemetry, OpenAPI and compression all disabled.
            var defaultTestingConfig = new PelderaMicroserviceConfiguration
            {
                ServiceName = "TestService",
                Version = "1.0.0",
                Environment = "Test",
                EnableOtel = false,
                EnableOpenApi = false,
                EnableResponseCompression = false
            };
            services.AddSingleton(defaultTestingConfig);
        }

        RegisterMicroserviceCommunication(services, exceptionHandlers);

        return services;
    }
    
    public static IServiceCollection RegisterMicroserviceCommunication(this IServiceCollection services, Action<IServiceCollection>? additionalExceptionHandlers = null)
    {
        services.AddSingleton<IHttpContextAccessor, HttpContextAccessor>();
        services.AddSingleton<IAuthorizationTokenAccessor, AuthorizationTokenAccessor>();
        services.AddSingleton<IRequestContextAccessor, RequestContextAccessor>();
        services.AddSingleton<ICurrentAuthenticationProvider, RequestContextAuthenticationProvider>();
        services.AddSingleton<IHttpCurrentAuthenticationProvider, HttpCurrentAuthenticationProvider>();
        services.AddSingleton<IRequestHeadersCreator, RequestContextHeadersCreator>();
        services.AddSingleton<RequestContextMiddleware>();
        
        services.AddSingleton<SecurityHeadersMiddleware>();
        services.AddSingleton<IHttpRequestContextCreator, HttpRequestContextCreator>();
        services.AddSingleton<AuthenticationMiddleware>();
        services.AddSingleton<LogContextEnrichmentMiddleware>();
        services.AddSingleton<ApmContextEnrichmentMiddleware>();
        services.AddSingleton<ICurrentTenantDimensionsProvider, CurrentTenantDimensionsProvider>();

        // This configuration is read directly from environment variables at registration time, not
        // from IConfiguration, so values set in appsettings or test configuration do not reach it.
        var microserviceCommunicationConfiguration = ConfigurationProvider.LoadFromEnvironmentVariables<IMicroserviceCommunicationConfiguration>();
        services.AddSingleton(microserviceCommunicationConfiguration);
        
        services.AddSingleton<IMicroserviceRestClient, MicroserviceRestClient>();
        services.AddSingleton<IMicroserviceRestClientState, MicroserviceRestClientState>();
        services.AddSingleton<IRestSharpClientCreator, RestSharpClientCreator>();
        services.AddSingleton<IRestSharpRequestExecutor, RestSharpRequestExecutor>();
        services.AddSingleton<IRestSharpRequestFactory, RestSharpRequestFactory>();
        
        // Custom handlers are registered before the default one; ASP.NET Core tries
        // IExceptionHandler implementations in registration order, so these get the first chance
        // to handle an exception.
        if (additionalExceptionHandlers != null)
        {
            additionalExceptionHandlers(services);
        }        
        
        // Adds DefaultExceptionHandler only if no registration already uses it as the
        // implementation type, so calling this method twice, or registering it in the delegate,
        // does not add it a second time.
        if (!services.Any(s => s.ServiceType == typeof(IExceptionHandler) && s.ImplementationType == typeof(DefaultExceptionHandler)))
        {
            services.AddExceptionHandler<DefaultExceptionHandler>();
        }

        return services;
    }
    
    private static void SelfHealthCheck(string[] args)
    {
        // If there are at least two command-line arguments and one of them is "healthcheck", run the health check.
        if (args.Length >= 2 && args.Contains("healthcheck"))
        {
            try
            {
                Console.WriteLine("Running health check.");
                Console.WriteLine("Command line arguments: " + string.Join(" ", args));
                
                // Takes the argument right after "healthcheck". If "healthcheck" is the last
                // argument, the index is past the end of the array and the resulting exception is
                // caught below, giving exit code 1.
                var rawPort = args[Array.IndexOf(args, "healthcheck") + 1];
                Uri healthCheckUrl = rawPort switch
                {
                    not null when int.TryParse(rawPort, out var portNumber) => new Uri($"http://localhost:{portNumber}/health"),
                    not null when Uri.TryCreate(rawPort, UriKind.Absolute, out var uri) => uri,
                    _ => throw new ArgumentException("Invalid port or Uri provided: healthcheck command requires a configuration.")
                };
                
                Console.WriteLine($"Health check URL: {healthCheckUrl}");
                using var client = new HttpClient();
                // The 10-second timeout bounds how long the probe can hang; a timeout surfaces as
                // an exception and exits with 1.
                client.Timeout = TimeSpan.FromSeconds(10);
                client.DefaultRequestHeaders.ConnectionClose = true;
                using var response = client.GetAsync(healthCheckUrl).GetAwaiter().GetResult();
                using var sr = new StreamReader(response.Content.ReadAsStream());
                var content = sr.ReadToEnd();
                Console.WriteLine($"Health check response: [{response.StatusCode}] {content}");
                // Exit code 0 only for a 2xx response; any other status exits with 1 after the
                // body is printed.
                Environment.Exit(response.IsSuccessStatusCode ? 0 : 1);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Health check execution thew an exception: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                Environment.Exit(1);
            }
        }
    }
    
    /// <summary>
    /// Shared pipeline for both Create methods. The configuration is bound first because every
    /// later step reads its flags and the service name and version from it.
    /// </summary>
    private static WebApplicationBuilder InternalBuilder(this WebApplicationBuilder builder, Action<IServiceCollection>? additionalExceptionHandlers = null, Action<MeterProviderBuilder>? metricsConfigureDelegate = null,
        Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        builder.AddPelderaMicroserviceConfiguration(out var serviceConfig); 
        // Passes the bound service name and version into the logger options so log output carries
        // the same identity used for telemetry and Swagger.
        builder.ConfigurePelderaLogger(opts =>
        {
            opts.ServiceName = serviceConfig.ServiceName;
            opts.Version = serviceConfig.Version;
        }, true);

        if (serviceConfig.EnableOtel)
        {
            builder.ConfigureOpenTelemetry(serviceConfig, metricsConfigureDelegate, tracingConfigureDelegate);
        }
        
        if (serviceConfig.EnableResponseCompression)
        {
            // Registers compression services only; HTTPS compression stays off unless
            // EnableResponseCompressionForHttps is set.
            builder.Services.AddResponseCompression(options =>
            {
                options.EnableForHttps = serviceConfig.EnableResponseCompressionForHttps;
            });
        }

        if (serviceConfig.EnableOpenApi)
        {
            // Minimal APIs use the API Explorer (EndpointMetadataApiExplorer) by default, not the legacy ApiDescription infrastructure.
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen(c =>
            {
                // The document name "openapi" is the name the Swagger UI and JSON endpoint refer
                // to; title and description use a fixed prefix plus the service name, and the
                // version comes from configuration.
                c.SwaggerDoc("openapi", new OpenApiInfo
                {
                    Title = "DormeVia " + serviceConfig.ServiceName,
                    Description = "DormeVia " + serviceConfig.ServiceName + " REST API",
                    Version = serviceConfig.Version
                });
                c.EnableAnnotations();
            });
        }

        // Health-check services are registered regardless of the feature flags.
        builder.Services.AddHealthChecks();

        builder.Services.AddSingleton<IErrorsResolver, DefaultErrorsResolver>();
        
        RegisterMicroserviceCommunication(builder.Services, additionalExceptionHandlers);
        
        return builder;
    }
    
    private static PelderaMicroserviceConfiguration AddPelderaMicroserviceConfiguration(this IHostApplicationBuilder builder, out PelderaMicroserviceConfiguration serviceConfig)
    {
        return AddPelderaMicroserviceConfiguration(builder.Services, builder.Configuration, out serviceConfig);
    }
    
    private static PelderaMicroserviceConfiguration AddPelderaMicroserviceConfiguration(this IServiceCollection services, IConfiguration configuration, out PelderaMicroserviceConfiguration serviceConfig)
    {
        // Binds the whole configuration root into the settings object and registers that same
        // instance as a singleton, so injected copies and the returned value are one object.
        serviceConfig = configuration.Get<PelderaMicroserviceConfiguration>();
        services.AddSingleton(serviceConfig);

        return serviceConfig;
    }
    
    private static IHostApplicationBuilder ConfigureOpenTelemetry(this IHostApplicationBuilder builder, PelderaMicroserviceConfiguration pelderaMicroserviceConfig, Action<MeterProviderBuilder>? metricsConfigureDelegate = null,
        Action<TracerProviderBuilder>? tracingConfigureDelegate = null)
    {
        // An empty or blank OTLP endpoint turns OpenTelemetry off entirely, even when EnableOtel
        // is true: nothing is registered.
        var otlpEndpoint = builder.Configuration.GetValue("OTEL_EXPORTER_OTLP_ENDPOINT", "");
        if (string.IsNullOrWhiteSpace(otlpEndpoint))
        {
            return builder;
        }
        var useStandardConfigs = otlpEndpoint.StartsWith("http");
        if (!useStandardConfigs)
        {
            otlpEndpoint = "http://" + otlpEndpoint;
        }
        
        var hasEcsAgent = !string.IsNullOrWhiteSpace(builder.Configuration.GetValue<string>("ECS_AGENT_URI"));
        // Hostname falls back to the machine name and serves as the default for ECS_AGENT_URI, so
        // instanceId always has a value.
        var hostname = builder.Configuration.GetValue("Hostname", Environment.MachineName)!;
        var ecsUri = builder.Configuration.GetValue("ECS_AGENT_URI", hostname)!;
        var instanceId = ecsUri[(ecsUri.LastIndexOf('/') + 1)..];
        
        var openTelemetryBuilder = builder.Services.AddOpenTelemetry()
            .ConfigureResource(r => ResourceConfiguration(r, pelderaMicroserviceConfig, hasEcsAgent, instanceId));
            
        if (useStandardConfigs)
        {
            // Either using standard Otel configurations for endpoint (via EnvVar):
            // https://opentelemetry.io/docs/concepts/sdk-configuration/otlp-exporter-configuration/#endpoint-configuration
            // https://opentelemetry.io/docs/concepts/sdk-configuration/general-sdk-configuration/#otel_exporter_otlp_endpoint
            openTelemetryBuilder.UseOtlpExporter();
        }
        openTelemetryBuilder
            .WithMetrics(metricsConfigure =>
            {
                // A supplied metrics delegate replaces the default runtime and process
                // instrumentation rather than adding to it.
                if (metricsConfigureDelegate != null)
                {
                    metricsConfigureDelegate(metricsConfigure);
                }
                else
                {
                    metricsConfigure.AddRuntimeInstrumentation().AddProcessInstrumentation();
                } 
                
                // The explicit exporter is needed only on the non-standard path, where the
                // endpoint was rewritten and the standard environment variable cannot be used as
                // is.
                if (!useStandardConfigs)
                {
                    metricsConfigure.AddOtlpExporter(otlpOptions =>
                    {
                        otlpOptions.Endpoint = new Uri(otlpEndpoint);
                    }); 
                }
            }).WithTracing((tracing) =>
            {
                // Traces from an ActivitySource named after the service are collected, together
                // with incoming ASP.NET Core requests and outgoing HttpClient calls.
                tracing.AddSource(pelderaMicroserviceConfig.ServiceName)
                    .AddAspNetCoreInstrumentation(options =>
                    {
                        options.Filter = httpContext =>
                        {
                            // StartsWithSegments matches whole path segments, so "/health" and
                            // "/health/ready" are skipped but "/healthz" is still traced.
                            return !httpContext.Request.Path.StartsWithSegments("/health") &&
                                   !httpContext.Request.Path.StartsWithSegments("/_monitoring");
                        };
                    }) 
                    .AddHttpClientInstrumentation();
                    
                // The tracing delegate runs after the built-in sources and instrumentation, so it
                // adds to them instead of replacing them.
                if (tracingConfigureDelegate != null)
                {
                    tracingConfigureDelegate(tracing);
                }
                
                if (!useStandardConfigs)
                {
                    tracing.AddOtlpExporter(otlpOptions =>
                    {
                        otlpOptions.Endpoint = new Uri(otlpEndpoint);
                    });
                }
            });
        
        return builder;
    }

    /// <summary>
    /// Builds the resource attributes attached to all telemetry. The service identity differs
    /// depending on whether an ECS agent URI was configured.
    /// </summary>
    private static void ResourceConfiguration(ResourceBuilder resourceBuilder, PelderaMicroserviceConfiguration pelderaMicroserviceConfig, bool hasEcsAgent,  string instanceId)
    {
        Dictionary<string, object> attributes = new Dictionary<string, object>();
        if (!string.IsNullOrWhiteSpace(pelderaMicroserviceConfig.Environment))
        {
            // The Environment setting is reported under the "deployment.region" attribute and is
            // left out when blank.
            attributes.Add("deployment.region", pelderaMicroserviceConfig.Environment);
        }
        
        if (hasEcsAgent)
        {
            // With an ECS agent, the service is identified by name, version and the instance id
            // taken from the agent URI.
            resourceBuilder
                .AddService(serviceName: pelderaMicroserviceConfig.ServiceName, 
                            serviceVersion: pelderaMicroserviceConfig.Version, serviceInstanceId: instanceId)
                .AddAttributes(attributes);
        }
        else
        {
            // Without an ECS agent, the service is identified by name and the fixed namespace
            // "SCA"; no version or explicit instance id is set here.
            resourceBuilder.AddService(serviceName: pelderaMicroserviceConfig.ServiceName,
                                       serviceNamespace: "SCA")
                .AddAttributes(attributes);
        }
    }
}
