using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class LogContextEnrichmentMiddleware : IMiddleware
{
    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        return next(context);
    }
}
