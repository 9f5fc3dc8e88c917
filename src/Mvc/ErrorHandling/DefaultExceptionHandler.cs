/*
 * Handles exceptions that reach the exception handler middleware. It logs each one with the
 * request path, then writes the resolver's ProblemDetails as the JSON response.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

public class DefaultExceptionHandler(IErrorsResolver errorsResolver, ILogger<DefaultExceptionHandler> logger) : IExceptionHandler
{
    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        logger.LogError(exception, "Unhandled exception on {Path}", httpContext.Request.Path);
        var problem = errorsResolver.Resolve(exception);
        // The resolver's status sets the response code, and a null Status falls back to 500.
        httpContext.Response.StatusCode = problem.Status ?? StatusCodes.Status500InternalServerError;
        await httpContext.Response.WriteAsJsonAsync(problem, cancellationToken);
        // Returning true tells the middleware the response is complete, so no later handler is
        // tried.
        return true;
    }
}
