/*
 * Returns the current request's tenant dimensions as name/value pairs. Its one entry, tenant.id,
 * is null when there is no context or no tenant header.
 */
namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface ICurrentTenantDimensionsProvider
{
    IReadOnlyDictionary<string, string?> GetDimensions();
}

public class CurrentTenantDimensionsProvider(IRequestContextAccessor requestContextAccessor) : ICurrentTenantDimensionsProvider
{
    public IReadOnlyDictionary<string, string?> GetDimensions()
    {
        return new Dictionary<string, string?> { ["tenant.id"] = requestContextAccessor.Current?.TenantId };
    }
}
