namespace Peldera.MicroserviceCommunication.ApiClient.Internals;

public interface IRestSharpClientCreator;

public class RestSharpClientCreator : IRestSharpClientCreator;
