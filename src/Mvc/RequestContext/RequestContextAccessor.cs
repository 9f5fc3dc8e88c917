/*
 * Keeps the context in a static AsyncLocal, so every accessor instance sees the value of the
 * current async flow rather than one shared value.
 */
namespace Peldera.MicroserviceCommunication.Mvc.RequestContext;

public interface IRequestContextAccessor
{
    PelderaRequestContext? Current { get; set; }
}

public class RequestContextAccessor : IRequestContextAccessor
{
    private static readonly AsyncLocal<PelderaRequestContext?> current = new();

    public PelderaRequestContext? Current
    {
        get => current.Value;
        set => current.Value = value;
    }
}
