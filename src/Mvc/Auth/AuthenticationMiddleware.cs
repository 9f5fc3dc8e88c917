/*
 * Answers 401 and ends the pipeline when the Authorization header is missing or empty. Any
 * non-empty value is passed on to the next middleware.
 */
using Microsoft.AspNetCore.Http;

namespace Peldera.MicroserviceCommunication.Mvc.Auth;

public class AuthenticationMiddleware : IMiddleware
{
    public Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (string.IsNullOrEmpty(context.Request.Headers.Authorization))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        }
        return next(context);
    }
}
