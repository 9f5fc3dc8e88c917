/*
 * Reads the correlation id, tenant id and Authorization value from the incoming headers into a
 * request context.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IHttpRequestContextCreator
{
    PelderaRequestContext Create(HttpContext httpContext);
}

public class HttpRequestContextCreator : IHttpRequestContextCreator
{
    public PelderaRequestContext Create(HttpContext httpContext)
    {
        var headers = httpContext.Request.Headers;
        // An absent or empty X-Correlation-ID falls back to the TraceIdentifier, so every context
        // has a correlation id. Repeated headers keep only their first value.
        var correlationId = headers[PelderaRequestContext.CorrelationIdHeader].FirstOrDefault();
        return new PelderaRequestContext(
            string.IsNullOrEmpty(correlationId) ? httpContext.TraceIdentifier : correlationId,
            headers[PelderaRequestContext.TenantIdHeader].FirstOrDefault(),
            headers.Authorization.FirstOrDefault());
    }
}
