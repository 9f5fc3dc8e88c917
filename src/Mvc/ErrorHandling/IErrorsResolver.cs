/*
 * Maps an exception to the ProblemDetails body sent to clients. The default ignores the exception
 * and returns a generic 500 with a fixed title.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Peldera.MicroserviceCommunication.Mvc.ErrorHandling;

public interface IErrorsResolver
{
    ProblemDetails Resolve(Exception exception);
}

public class DefaultErrorsResolver : IErrorsResolver
{
    public ProblemDetails Resolve(Exception exception)
    {
        return new ProblemDetails
        {
            Status = StatusCodes.Status500InternalServerError,
            Title = "An unexpected error occurred."
        };
    }
}
