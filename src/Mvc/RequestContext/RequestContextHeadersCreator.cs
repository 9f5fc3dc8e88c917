namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IRequestHeadersCreator;

public class RequestContextHeadersCreator : IRequestHeadersCreator;
