/*
 * Opens a logging scope with the correlation and tenant ids, so the JSON formatter adds both to
 * every line logged further down the pipeline.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class LogContextEnrichmentMiddleware(IRequestContextAccessor requestContextAccessor, ILogger<LogContextEnrichmentMiddleware> logger) : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var requestContext = requestContextAccessor.Current;
        using (logger.BeginScope(new Dictionary<string, object?>
               {
                   ["CorrelationId"] = requestContext?.CorrelationId,
                   ["TenantId"] = requestContext?.TenantId
               }))
        {
            // Awaiting inside the using block keeps the scope open until the downstream middleware
            // and the endpoint have finished.
            await next(context);
        }
    }
}
