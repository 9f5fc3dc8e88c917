namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IRequestContextAccessor;

public class RequestContextAccessor : IRequestContextAccessor;
