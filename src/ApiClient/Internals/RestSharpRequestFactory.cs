/*
 * Builds outgoing RestSharp requests that carry the current request context's headers and, when
 * one is given, a JSON body.
 */
using Peldera.MicroserviceCommunication.Mvc.RequestContext;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public interface IRestSharpRequestFactory
{
    RestRequest Create(Method method, string resource, object? body);
}

public class RestSharpRequestFactory(IRequestHeadersCreator requestHeadersCreator) : IRestSharpRequestFactory
{
    public RestRequest Create(Method method, string resource, object? body)
    {
        var request = new RestRequest(resource, method).AddHeaders(requestHeadersCreator.CreateHeaders());
        // A null body leaves the request without content, as in the tests' GET calls. Any other
        // object is serialized as JSON.
        return body == null ? request : request.AddJsonBody(body);
    }
}
