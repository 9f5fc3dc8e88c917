namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IHttpRequestContextCreator;

public class HttpRequestContextCreator : IHttpRequestContextCreator;
