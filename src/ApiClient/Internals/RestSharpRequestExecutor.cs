namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public interface IRestSharpRequestExecutor;

public class RestSharpRequestExecutor : IRestSharpRequestExecutor;
