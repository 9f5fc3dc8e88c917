/*
 * Turns the current request context into headers for outgoing calls, using the same header names
 * the incoming side reads.
 */
namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IRequestHeadersCreator
{
    IDictionary<string, string> CreateHeaders();
}

public class RequestContextHeadersCreator(IRequestContextAccessor requestContextAccessor) : IRequestHeadersCreator
{
    public IDictionary<string, string> CreateHeaders()
    {
        var requestContext = requestContextAccessor.Current;
        var headers = new Dictionary<string, string?>
        {
            [PelderaRequestContext.CorrelationIdHeader] = requestContext?.CorrelationId,
            [PelderaRequestContext.TenantIdHeader] = requestContext?.TenantId,
            ["Authorization"] = requestContext?.Authorization
        };
        // Null values are dropped. With no context the result is empty, and with no tenant only
        // the correlation id and Authorization are sent.
        return headers.Where(header => header.Value != null).ToDictionary(header => header.Key, header => header.Value!);
    }
}
