namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

/// <summary>The context of one incoming request, passed on to outgoing calls.</summary>
public record PelderaRequestContext(string CorrelationId, string? TenantId, string? Authorization)
{
    public const string CorrelationIdHeader = "X-Correlation-ID";
    public const string TenantIdHeader = "X-Tenant-ID";
}
