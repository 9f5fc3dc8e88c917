/*
 * Tests the request-context pipeline against a real downstream app on a free local port. It covers
 * headers passed on to outgoing calls, REST client results and failures, security headers and
 * authorization, log scopes and activity tags. The downstream address reaches the client through
 * the BaseUrl environment variable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Peldera.MicroserviceCommunication.ApiClient;
using static Peldera.MicroserviceCommunication.Registration.PelderaWebApplicationBuilder;
using RestSharp;

namespace Peldera.MicroserviceCommunication.Tests;

public class MiddlewareTests : IAsyncLifetime
{
    /// <summary>
    /// The order in which SendWithContextAsync pairs names with values: correlation, tenant, then
    /// Authorization.
    /// </summary>
    private static readonly string[] ContextHeaders = ["X-Correlation-ID", "X-Tenant-ID", "Authorization"];
    private readonly WebApplication downstream = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);

    public async Task InitializeAsync()
    {
        // Echoes the three context headers as received, with an empty string for any that are
        // missing.
        downstream.MapGet("/headers", (HttpRequest request) => ContextHeaders.ToDictionary(name => name, name => request.Headers[name].ToString()));
        downstream.MapPost("/echo", (JsonElement body) => body);
        await downstream.StartAsync();
        // BaseUrl is set before a test's service is started, so it is in place when that service's
        // REST client is first used.
        Environment.SetEnvironmentVariable("BaseUrl", downstream.Urls.First());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("BaseUrl", null);
        await downstream.DisposeAsync();
    }

    private static Task<WebApplication> StartServiceAsync() => TestApp.StartAsync(Create([]), app =>
    {
        // Relays the downstream's view of the headers and adds this request's TraceIdentifier for
        // the fallback check.
        app.MapGet("/api/relay", async (HttpContext context, IMicroserviceRestClient client) =>
            new Dictionary<string, string>((await client.SendAsync<Dictionary<string, string>>(Method.Get, "headers"))!) { ["TraceIdentifier"] = context.TraceIdentifier });
        app.MapGet("/api/log", (ILogger<MiddlewareTests> logger) => logger.LogInformation("inside-request"));
        // Returns the tags of the request activity, which exists only because a listener samples
        // it.
        app.MapGet("/api/tags", () => Activity.Current!.TagObjects.ToDictionary(tag => tag.Key, tag => tag.Value?.ToString()));
    });

    private static Task<HttpResponseMessage> SendWithContextAsync(WebApplication app, string path, params string[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        // Zip stops at the shorter list, so passing no values sends no context headers. An empty
        // string sends an empty header.
        foreach (var (name, value) in ContextHeaders.Zip(headers))
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        return app.GetTestClient().SendAsync(request);
    }

    [Fact]
    public async Task ContextHeaders_ArePassedOnToOutgoingCalls_WithTheTraceIdentifierAsFallback()
    {
        await using var app = await StartServiceAsync();

        var passedOn = await (await SendWithContextAsync(app, "/api/relay", "corr-1", "tenant-1", "Bearer token-1")).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        Assert.Equal(["corr-1", "tenant-1", "Bearer token-1"], ContextHeaders.Select(name => passedOn![name]));

        // An empty correlation header must be replaced by the service's TraceIdentifier before it
        // is passed on.
        var withoutCorrelation = await (await SendWithContextAsync(app, "/api/relay", "", "tenant-1", "Bearer token-1")).Content.ReadFromJsonAsync<Dictionary<string, string>>();
        Assert.Equal(withoutCorrelation!["TraceIdentifier"], withoutCorrelation["X-Correlation-ID"]);
    }

    [Fact]
    public async Task RestClient_ReturnsTheDeserializedBody_AndThrowsOnAFailedAnswer()
    {
        await using var app = await StartServiceAsync();
        var client = app.Services.GetRequiredService<IMicroserviceRestClient>();

        // Posts an anonymous object as JSON to /echo and reads answer = 42 back.
        Assert.Equal(42, (await client.SendAsync<Dictionary<string, int>>(Method.Post, "echo", new { answer = 42 }))!["answer"]);
        // GET missing has no downstream route, so the failed answer surfaces as an exception.
        await Assert.ThrowsAnyAsync<Exception>(() => client.SendAsync<Dictionary<string, int>>(Method.Get, "missing"));
    }

    [Fact]
    public async Task ApiRoutes_CarrySecurityHeaders_AndNeedAuthorization()
    {
        await using var app = await StartServiceAsync();

        // With no values there is no Authorization, so /api/log answers 401, yet the security
        // headers are already set.
        var anonymous = await SendWithContextAsync(app, "/api/log");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("nosniff", anonymous.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("DENY", anonymous.Headers.GetValues("X-Frame-Options").Single());
        Assert.Equal(HttpStatusCode.OK, (await SendWithContextAsync(app, "/api/log", "corr-1", "tenant-1", "Bearer token-1")).StatusCode);
    }

    [Fact]
    public async Task LinesLoggedInsideARequest_CarryCorrelationAndTenant()
    {
        using var console = new ConsoleCapture();
        await using var app = await StartServiceAsync();

        await SendWithContextAsync(app, "/api/log", "corr-2", "tenant-2", "Bearer token-2");

        // CorrelationId and TenantId are expected as adjacent properties, in the order of the
        // scope dictionary.
        Assert.Contains("\"CorrelationId\":\"corr-2\",\"TenantId\":\"tenant-2\"", await console.WaitForLineAsync("inside-request"));
    }

    [Fact]
    public async Task RequestActivity_IsTaggedWithCorrelationAndTenant()
    {
        // Sampling every ASP.NET Core activity makes Activity.Current exist for the middleware to
        // tag.
        using var listener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "Microsoft.AspNetCore",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData
        };
        ActivitySource.AddActivityListener(listener);
        await using var app = await StartServiceAsync();

        var tags = await (await SendWithContextAsync(app, "/api/tags", "corr-3", "tenant-3", "Bearer token-3")).Content.ReadFromJsonAsync<Dictionary<string, string>>();

        Assert.Equal("corr-3", tags!["correlation.id"]);
        Assert.Equal("tenant-3", tags["tenant.id"]);
    }
}
