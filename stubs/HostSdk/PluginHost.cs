// Stand-in for the host's plug-in loader: runs every part's IServiceConfigurator (handing a
// PluginContext to those whose constructor takes one), adds the host's own services (settings,
// timeline registries and factories, translations, password protector, timelines message client),
// builds the container (Autofac over the service collection, so Func<T> parameters resolve) and
// creates each [Plugin] class. The example and the tests start the parts through it.
using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Host;

public sealed class PluginHost : IDisposable
{
    readonly IContainer container;
    readonly List<object> plugins = new();

    public PluginHost(string dataDir, IReadOnlyDictionary<string, string> settings, params Assembly[] parts)
    {
        var services = new ServiceCollection();
        services.AddSingleton(new GlobalAppSettings(dataDir, settings));

        var registry = new TimelineRegistry();
        services.AddSingleton(registry);
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        services.AddSingleton<ITranslator>(Translation.Current);
        services.AddSingleton<IPE>();
        services.AddSingleton<TimelinesMessageClient>();

        var contexts = parts.ToDictionary(part => part, part => new PluginContext(part.GetName().Name,
            Path.GetDirectoryName(part.Location), Path.Combine(dataDir, "Plugins", part.GetName().Name!)));

        foreach (var part in parts)
        {
            foreach (var type in part.GetTypes().Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var configurator = type.GetConstructor(new[] { typeof(PluginContext) }) != null
                    ? Activator.CreateInstance(type, contexts[part])
                    : Activator.CreateInstance(type);
                ((IServiceConfigurator)configurator!).ConfigureServices(services);
            }
        }

        var builder = new ContainerBuilder();
        builder.Populate(services);
        container = builder.Build();

        foreach (var part in parts)
        {
            foreach (var type in part.GetTypes().Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
            {
                var scope = container.BeginLifetimeScope(b =>
                {
                    b.RegisterInstance(contexts[part]);
                    b.RegisterType(type);
                });
                plugins.Add(scope.Resolve(type));
            }
        }
    }

    public T Resolve<T>() where T : notnull => container.Resolve<T>();

    public void Dispose()
    {
        foreach (var plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
        container.Dispose();
    }
}
