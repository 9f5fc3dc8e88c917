using Peldera.MicroserviceCommunication.ApiClient;
using Peldera.MicroserviceCommunication.Mvc;
using Peldera.MicroserviceCommunication.Mvc.Auth;
using Peldera.MicroserviceCommunication.Mvc.Configuration;
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using Peldera.MicroserviceCommunication.Registration;
using RestSharp;

var app = PelderaWebApplicationBuilder.Create(args).Build();
var settings = app.Services.GetRequiredService<PelderaMicroserviceConfiguration>();

// The library's IExceptionHandler answers; the empty branch only satisfies the middleware's setup check.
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
app.MapGet("/api/context", (IRequestContextAccessor requestContext) => requestContext.Current);
// Calls /api/context of the service at BaseUrl, which answers with the context passed on to it.
app.MapGet("/api/relay", (IMicroserviceRestClient client) => client.SendAsync<PelderaRequestContext>(Method.Get, "api/context"));

app.Run();
