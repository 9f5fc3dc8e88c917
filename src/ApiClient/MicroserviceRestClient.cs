/*
 * SendAsync combines three parts: the shared RestClient held by the state, a request built with
 * context headers by the factory, and the executor's success check that turns failures into
 * exceptions.
 */
using Peldera.MicroserviceCommunication.ApiClient.Internals;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

public interface IMicroserviceRestClient
{
    Task<T?> SendAsync<T>(Method method, string resource, object? body = null, CancellationToken cancellationToken = default);
}

public class MicroserviceRestClient(IMicroserviceRestClientState state, IRestSharpRequestFactory requestFactory, IRestSharpRequestExecutor requestExecutor) : IMicroserviceRestClient
{
    public Task<T?> SendAsync<T>(Method method, string resource, object? body = null, CancellationToken cancellationToken = default)
    {
        // The request is built synchronously on the caller's async flow. Its headers therefore
        // come from the request context current when SendAsync is called.
        return requestExecutor.ExecuteAsync<T>(state.Client, requestFactory.Create(method, resource, body), cancellationToken);
    }
}
