/*
 * Puts RestClient construction behind an interface, so a test can substitute the client a base URL
 * produces.
 */
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public interface IRestSharpClientCreator
{
    RestClient Create(string baseUrl);
}

public class RestSharpClientCreator : IRestSharpClientCreator
{
    public RestClient Create(string baseUrl)
    {
        return new RestClient(baseUrl);
    }
}
