using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public class RequestContextMiddleware(IHttpRequestContextCreator requestContextCreator, IRequestContextAccessor requestContextAccessor) : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        // Set inside an async method, the context flows to the rest of this request only.
        requestContextAccessor.Current = requestContextCreator.Create(context);
        await next(context);
    }
}
