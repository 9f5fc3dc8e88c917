using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.Auth;

public class AuthenticationMiddleware : IMiddleware
{
    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        return next(context);
    }
}
