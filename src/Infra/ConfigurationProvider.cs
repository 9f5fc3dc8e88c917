using Microsoft.Extensions.Configuration;

namespace Peldera.Infra;

public static class ConfigurationProvider
{
    /// <summary>
    /// Binds the process's environment variables onto T, or onto the one class that implements interface T.
    /// </summary>
    public static T LoadFromEnvironmentVariables<T>() where T : class
    {
        var type = typeof(T).IsInterface
            ? typeof(T).Assembly.GetTypes().Single(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t))
            : typeof(T);
        var settings = Activator.CreateInstance(type)!;
        new ConfigurationBuilder().AddEnvironmentVariables().Build().Bind(settings);
        return (T)settings;
    }
}
