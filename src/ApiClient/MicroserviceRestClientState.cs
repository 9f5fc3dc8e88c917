using Peldera.MicroserviceCommunication.ApiClient.Internals;
using Peldera.MicroserviceCommunication.Configuration;
using RestSharp;

namespace Peldera.MicroserviceCommunication.ApiClient;

public interface IMicroserviceRestClientState
{
    RestClient Client { get; }
}

public class MicroserviceRestClientState(IRestSharpClientCreator clientCreator, IMicroserviceCommunicationConfiguration configuration) : IMicroserviceRestClientState
{
    // Made once, on first use, so that resolving the client needs no base URL yet.
    private readonly Lazy<RestClient> client = new(() => clientCreator.Create(configuration.BaseUrl!));

    public RestClient Client => client.Value;
}
