/*
 * Runs a prepared RestSharp request and returns either the deserialized body or an exception, so
 * callers never have to inspect a failed response themselves.
 */
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public interface IRestSharpRequestExecutor
{
    Task<T?> ExecuteAsync<T>(RestClient client, RestRequest request, CancellationToken cancellationToken);
}

public class RestSharpRequestExecutor : IRestSharpRequestExecutor
{
    public async Task<T?> ExecuteAsync<T>(RestClient client, RestRequest request, CancellationToken cancellationToken)
    {
        var response = await client.ExecuteAsync<T>(request, cancellationToken);
        if (!response.IsSuccessful)
        {
            // The transport's own exception is thrown first when there is one. Otherwise the
            // status becomes an HttpRequestException, e.g. "Get missing answered 404", carrying
            // that status code.
            throw response.ErrorException ?? new HttpRequestException($"{request.Method} {request.Resource} answered {(int)response.StatusCode}", null, response.StatusCode);
        }
        return response.Data;
    }
}
