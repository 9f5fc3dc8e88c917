using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc;

public class SecurityHeadersMiddleware : IMiddleware
{
    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        return next(context);
    }
}
