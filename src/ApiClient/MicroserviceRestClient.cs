namespace Peldera.MicroserviceCommunication.ApiClient;

public interface IMicroserviceRestClient;

public class MicroserviceRestClient : IMicroserviceRestClient;
