/*
 * Tests the service builder through a running app. The tests cover settings bound from arguments,
 * health checks, OpenAPI and compression toggles, OpenTelemetry, the health probe process,
 * Autofac, testing registrations, exception handling and environment binding. Most tests start
 * TestApp's pipeline on the in-memory test server, while the probe test listens on a real port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using Autofac;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using ConfigurationProvider = Peldera.Infra.ConfigurationProvider;
using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.Configuration;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.ErrorHandling;
using static Peldera.MicroserviceCommunication.Registration.PelderaWebApplicationBuilder;

namespace Peldera.MicroserviceCommunication.Tests;

public class BuilderTests
{
    [Fact]
    public async Task Create_BindsSettings_AnswersHealth_AndLogsServiceNameAndVersion()
    {
        // The capture starts before the app, so the app's first log lines are collected.
        using var console = new ConsoleCapture();
        await using var app = await TestApp.StartAsync(Create(["--ServiceName=Orders", "--Version=2.1.0"]));

        Assert.Equal("Orders", app.Services.GetRequiredService<PelderaMicroserviceConfiguration>().ServiceName);
        Assert.Equal("Healthy", await app.GetTestClient().GetStringAsync("/health"));
        // The formatter is expected to copy the bound service name and version into each log line.
        Assert.Contains("\"Version\":\"2.1.0\"", await console.WaitForLineAsync("\"ServiceName\":\"Orders\""));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OpenApiDocument_FollowsSetting(bool enabled)
    {
        await using var app = await TestApp.StartAsync(Create([$"--EnableOpenApi={enabled}", "--ServiceName=Orders"]));

        // When OpenAPI is disabled, this path is not served, so the response does not succeed.
        var response = await app.GetTestClient().GetAsync("/swagger/openapi/swagger.json");

        Assert.Equal(enabled, response.IsSuccessStatusCode);
        Assert.Equal(enabled, (await response.Content.ReadAsStringAsync()).Contains("\"DormeVia Orders\""));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ResponseCompression_FollowsSetting(bool enabled)
    {
        await using var app = await TestApp.StartAsync(Create([$"--EnableResponseCompression={enabled}"]));
        // /text returns a 2000-character string, and the Accept-Encoding header lets the
        // compression middleware choose gzip.
        var request = new HttpRequestMessage(HttpMethod.Get, "/text");
        request.Headers.AcceptEncoding.ParseAdd("gzip");

        var response = await app.GetTestClient().SendAsync(request);

        Assert.Equal(enabled, response.Content.Headers.ContentEncoding.Contains("gzip"));
    }

    [Fact]
    public async Task OpenTelemetry_TracesRequestsButNotProbes_AndNeedsAnEndpoint()
    {
        var spans = new List<Activity>();
        // The app is disposed before the assertion below, so the span list is read only after
        // tracing has shut down.
        await using (var app = await TestApp.StartAsync(Create(
            ["--EnableOtel=true", "--OTEL_EXPORTER_OTLP_ENDPOINT=127.0.0.1:4317", "--ServiceName=Orders"],
            tracingConfigureDelegate: tracing => tracing.AddInMemoryExporter(spans))))
        {
            Assert.NotNull(app.Services.GetService<MeterProvider>());
            var client = app.GetTestClient();
            await client.GetAsync("/text");
            await client.GetAsync("/health");
            await client.GetAsync("/_monitoring/ready");
        }
        // Only /text is expected to produce a span; the health and readiness probes are not
        // traced.
        Assert.Equal(["/text"], spans.Select(span => span.GetTagItem("url.path")));

        // Without an OTLP endpoint, no tracer provider is expected even when EnableOtel is on.
        await using var withoutEndpoint = await TestApp.StartAsync(Create(["--EnableOtel=true"]));
        Assert.Null(withoutEndpoint.Services.GetService<TracerProvider>());
    }

    [Fact]
    public async Task HealthProbe_ExitsZeroOnlyWhileTheServiceAnswers()
    {
        // Port 0 lets the system pick a free port, which is read back from app.Urls after start.
        await using var app = Create(["--urls", "http://127.0.0.1:0"]).Build();
        app.MapHealthChecks("/health");
        await app.StartAsync();
        var port = new Uri(app.Urls.First()).Port.ToString();

        // The expected exit codes are 0 for the live port, 1 for an unusable target, and 1 again
        // once the app has stopped.
        Assert.Equal(0, await ProbeAsync(port));
        Assert.Equal(1, await ProbeAsync("neither-port-nor-url"));
        await app.StopAsync();
        Assert.Equal(1, await ProbeAsync(port));
    }

    private static async Task<int> ProbeAsync(string target)
    {
        // Runs Example.dll from the test output directory as a separate process, passing
        // healthcheck and the target.
        using var probe = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), "healthcheck", target]);
        await probe.WaitForExitAsync();
        return probe.ExitCode;
    }

    /// <summary>
    /// A type known only to this test, so resolving it proves the delegate's registration reached
    /// the container.
    /// </summary>
    private sealed class Marker;

    [Fact]
    public async Task CreateWithAutofac_ResolvesDelegateRegistrationsBesideLibraryServices()
    {
#pragma warning disable CS0618
        // CS0618, the obsolete-member warning, is silenced only around this call.
        var builder = CreateWithAutofac([], container => container.RegisterType<Marker>());
#pragma warning restore CS0618
        await using var app = builder.Build();

        Assert.NotNull(app.Services.GetService<Marker>());
        Assert.NotNull(app.Services.GetService<IMicroserviceRestClient>());
    }

    [Fact]
    public void TestingRegistrations_ResolveEveryCommunicationService()
    {
        using var host = CreateTestingHostWithAutofac(_ => { }).Build();
        var testing = new ServiceCollection().RegisterTestingDependencies().BuildServiceProvider();

        // Every service type that RegisterMicroserviceCommunication adds must resolve from both
        // the Autofac testing host and the testing registrations.
        foreach (var registration in new ServiceCollection().RegisterMicroserviceCommunication())
        {
            Assert.NotNull(host.Services.GetService(registration.ServiceType));
            Assert.NotNull(testing.GetService(registration.ServiceType));
        }
        Assert.Equal("TestService", testing.GetRequiredService<PelderaMicroserviceConfiguration>().ServiceName);
    }

    [Fact]
    public async Task ThrowingEndpoint_AnswersProblemDetails_AndLogsTheError()
    {
        using var console = new ConsoleCapture();
        await using var app = await TestApp.StartAsync(Create([]));

        var response = await app.GetTestClient().GetAsync("/boom");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal(500, (await response.Content.ReadFromJsonAsync<ProblemDetails>())!.Status);
        var line = await console.WaitForLineAsync("boom-message");
        // The line must come from DefaultExceptionHandler's logger at Error level. The check
        // relies on the formatter writing Level directly before Category.
        Assert.Contains("\"Level\":\"Error\",\"Category\":\"" + typeof(DefaultExceptionHandler).FullName, line);
    }

    /// <summary>
    /// Answers any exception with 418 and reports it as handled.
    /// </summary>
    private sealed class TeapotHandler : IExceptionHandler
    {
        public ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
        {
            httpContext.Response.StatusCode = StatusCodes.Status418ImATeapot;
            return ValueTask.FromResult(true);
        }
    }

    [Fact]
    public async Task AdditionalExceptionHandler_RunsFirst_AndDefaultHandlerIsNotAddedTwice()
    {
        // The handler registered first answers, as the 418 shows, and the repeated
        // DefaultExceptionHandler registration still yields a single instance.
        await using var app = await TestApp.StartAsync(Create([],
            services => services.AddExceptionHandler<TeapotHandler>().AddExceptionHandler<DefaultExceptionHandler>()));

        Assert.Equal((HttpStatusCode)418, (await app.GetTestClient().GetAsync("/boom")).StatusCode);
        Assert.Single(app.Services.GetServices<IExceptionHandler>().OfType<DefaultExceptionHandler>());
    }

    [Fact]
    public void LoadFromEnvironmentVariables_BindsOntoTheImplementingClass()
    {
        // The variable is set for this process only and cleared afterwards, because tests share
        // the environment.
        Environment.SetEnvironmentVariable("BaseUrl", "http://localhost:5999/");
        Assert.Equal("http://localhost:5999/", ConfigurationProvider.LoadFromEnvironmentVariables<IMicroserviceCommunicationConfiguration>().BaseUrl);
        Environment.SetEnvironmentVariable("BaseUrl", null);
    }
}
