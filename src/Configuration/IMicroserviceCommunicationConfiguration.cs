namespace Peldera.MicroserviceCommunication.Configuration;

public interface IMicroserviceCommunicationConfiguration
{
    /// <summary>The base URL that calls to other microservices go to.</summary>
    string? BaseUrl { get; }
}

public class MicroserviceCommunicationConfiguration : IMicroserviceCommunicationConfiguration
{
    public string? BaseUrl { get; set; }
}
