namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public interface IRestSharpRequestFactory;

public class RestSharpRequestFactory : IRestSharpRequestFactory;
