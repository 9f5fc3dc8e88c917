namespace Peldera.MicroserviceCommunication.ApiClient;

public interface IMicroserviceRestClientState;

public class MicroserviceRestClientState : IMicroserviceRestClientState;
