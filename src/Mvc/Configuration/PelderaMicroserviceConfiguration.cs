/*
 * Settings of the hosting service. The example and test pipelines read EnableResponseCompression
 * and EnableOpenApi from it to decide which middleware to add.
 */
namespace Peldera.MicroserviceCommunication.Mvc.Configuration;

public class PelderaMicroserviceConfiguration
{
    public string ServiceName { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Environment { get; set; }
    public bool EnableOtel { get; set; }
    public bool EnableOpenApi { get; set; }
    public bool EnableResponseCompression { get; set; }
    public bool EnableResponseCompressionForHttps { get; set; }
}
