/*
 * Gives tests a running copy of the example service's pipeline on an in-memory test server, plus
 * console capture for checking log lines. ConsoleCapture swaps the process-wide Console.Out and
 * the tests set environment variables, so the assembly turns off parallel test runs.
 */
using Microsoft.AspNetCore.TestHost;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Peldera.MicroserviceCommunication.Tests;

/// <summary>Builds the pipeline of the example service on a test server, with the test's endpoints.</summary>
internal static class TestApp
{
    public static async Task<WebApplication> StartAsync(WebApplicationBuilder builder, Action<WebApplication>? endpoints = null)
    {
        // This must come before Build, so the host uses the test server instead of Kestrel.
        builder.WebHost.UseTestServer();
        var app = builder.Build();
        var settings = app.Services.GetRequiredService<PelderaMicroserviceConfiguration>();
        // The order matches the example program: the context is set before the log and tracing
        // middleware read it, and authentication runs only under /api.
        app.UseExceptionHandler(_ => { });
        if (settings.EnableResponseCompression)
        {
            app.UseResponseCompression();
        }
        if (settings.EnableOpenApi)
        {
            app.UseSwagger();
        }
        app.UseMiddleware<SecurityHeadersMiddleware>();
        app.UseMiddleware<RequestContextMiddleware>();
        app.UseMiddleware<LogContextEnrichmentMiddleware>();
        app.UseMiddleware<ApmContextEnrichmentMiddleware>();
        app.UseWhen(context => context.Request.Path.StartsWithSegments("/api"), api => api.UseMiddleware<AuthenticationMiddleware>());
        app.MapHealthChecks("/health");
        app.MapGet("/text", () => new string('x', 2000));
        // The explicit string return type gives the lambda, which only throws, a handler
        // signature.
        app.MapGet("/boom", string () => throw new InvalidOperationException("boom-message"));
        // Test endpoints are added after the middleware and before the app starts.
        endpoints?.Invoke(app);
        await app.StartAsync();
        return app;
    }
}

/// <summary>Collects what the console logger writes while it is alive.</summary>
internal sealed class ConsoleCapture : IDisposable
{
    private readonly TextWriter original = Console.Out;
    private readonly StringWriter writer = new();

    public ConsoleCapture() => Console.SetOut(writer);

    public async Task<string> WaitForLineAsync(string text)
    {
        // Polls up to 50 times, 100 ms apart, which is about five seconds, because the console
        // logger writes lines on a background thread.
        for (var attempt = 0; attempt < 50; attempt++, await Task.Delay(100))
        {
            // Console.SetOut wraps the writer in a synchronized writer that locks on itself, so
            // this lock keeps writes out while the text is read.
            lock (Console.Out)
            {
                var line = writer.ToString().Split('\n').FirstOrDefault(l => l.Contains(text));
                if (line != null)
                {
                    return line;
                }
            }
        }
        throw new TimeoutException($"No console line contains {text}");
    }

    public void Dispose() => Console.SetOut(original);
}
