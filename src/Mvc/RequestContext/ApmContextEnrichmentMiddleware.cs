/*
 * Tags the current tracing activity with the correlation id and each tenant dimension. It reads
 * the request context, so it has to run after the middleware that sets that context.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class ApmContextEnrichmentMiddleware(IRequestContextAccessor requestContextAccessor, ICurrentTenantDimensionsProvider tenantDimensionsProvider) : IMiddleware
{
    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // Without a listener there is no activity, and the null-conditional calls simply skip the
        // tagging.
        var activity = Activity.Current;
        activity?.SetTag("correlation.id", requestContextAccessor.Current?.CorrelationId);
        foreach (var (name, value) in tenantDimensionsProvider.GetDimensions())
        {
            activity?.SetTag(name, value);
        }
        return next(context);
    }
}
