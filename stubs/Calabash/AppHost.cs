// Stand-in for the maker's application framework Calabash (not served by any registry):
// the host that builds the container from [Inject] classes and runs the application.
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using static Calabash.Common.Messages;

namespace Calabash.App.Common
{
    public interface IStartup
    {
        void ConfigureServices(IServiceCollection services);
    }

    public class AppHost<TStartup> where TStartup : IStartup, new()
    {
        readonly IApplicationHostConfigure configure;
        readonly IStartupController startupController;
        readonly string[] environment_path;
        readonly string[] assemblies;

        public AppHost(IApplicationHostConfigure configure, IStartupController startupController, string[] environment_path, string[] assemblies, int listener_port)
        {
            this.configure = configure;
            this.startupController = startupController;
            this.environment_path = environment_path;
            this.assemblies = assemblies;
            ListenerPort = listener_port;
        }

        public int ListenerPort { get; }

        protected virtual string GetAppDataPath(IApplicationHostConfigure configure)
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), configure.AppId);

        protected void Run(string[] args)
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), environment_path.Concat(new[] { path })));

            var loggerProvider = new FileLoggerProvider(GetAppDataPath(configure));
            var logger = loggerProvider.GetLogger("AppHost");
            var services = new ServiceCollection();
            var components = new List<Type>();
            var factory = new ViewModelFactory();
            services.AddSingleton(configure);
            services.AddSingleton(startupController);
            services.AddSingleton<ILoggerProvider>(loggerProvider);
            services.AddSingleton<IMessageBus>(new MessageBus());
            services.AddSingleton<IViewModelFactory>(factory);
            services.AddSingleton<IComponentManger>(sp => new ComponentManager(sp, components));
            services.AddSingleton<ICalabashServiceProvider, CalabashServiceProvider>();
            new TStartup().ConfigureServices(services);

            foreach (var name in assemblies)
            {
                Assembly assembly;
                try { assembly = Assembly.Load(name); }
                catch (Exception ex)
                {
                    logger.Error($"Assembly {name} not loaded: {ex.Message}");
                    continue;
                }
                foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
                {
                    var inject = type.GetCustomAttribute<InjectAttribute>();
                    if (inject == null) continue;
                    if (inject.Lifetime == LifetimeType.InstancePerDependency)
                    {
                        services.AddTransient(type);
                        if (inject.ServiceType != null) services.AddTransient(inject.ServiceType, type);
                        if (inject.UIKindName != null) factory.Kinds[inject.UIKindName] = type;
                        continue;
                    }
                    services.AddSingleton(type);
                    components.Add(type);
                    var serviceTypes = inject.ServiceType != null ? new[] { inject.ServiceType } : type.GetInterfaces();
                    if (serviceTypes.Length == 0 && type.BaseType != typeof(object)) serviceTypes = new[] { type.BaseType };
                    foreach (var serviceType in serviceTypes)
                        services.AddSingleton(serviceType, sp => sp.GetService(type));
                }
            }

            var provider = services.BuildServiceProvider();
            factory.Provider = provider;
            UIHelper.ViewModelFactory = factory;
            provider.GetService<ICalabashApplication>().Run();
        }
    }

    class CalabashServiceProvider : ICalabashServiceProvider
    {
        readonly IServiceProvider provider;
        public CalabashServiceProvider(IServiceProvider provider) { this.provider = provider; }
        public T GetService<T>() => provider.GetService<T>();
        public IEnumerable<T> GetServices<T>() => provider.GetServices<T>();
    }

    class ViewModelFactory : IViewModelFactory
    {
        internal readonly Dictionary<string, Type> Kinds = new Dictionary<string, Type>();
        internal IServiceProvider Provider;
        public IViewModel Create(string uiKindName) => (IViewModel)Provider.GetService(Kinds[uiKindName]);
    }

    /// <summary>Makes the program's own singletons in registration order, reporting progress.</summary>
    class ComponentManager : IComponentManger
    {
        readonly IServiceProvider provider;
        readonly List<Type> components;
        public ComponentManager(IServiceProvider provider, List<Type> components)
        {
            this.provider = provider;
            this.components = components;
        }

        public event Action<int, int> OnProgress;
        public event Action<string> OnMessage;

        public void Initialize()
        {
            var bus = provider.GetService<IMessageBus>();
            for (int i = 0; i < components.Count; i++)
            {
                OnMessage?.Invoke(components[i].Name);
                try { provider.GetService(components[i]); }
                catch (Exception ex)
                {
                    bus.Publish(new ComponetInitializeError(components[i].Name, (ex as TargetInvocationException)?.InnerException ?? ex));
                    return;
                }
                OnProgress?.Invoke(components.Count, i + 1);
            }
            bus.Publish(new ComponetInitializeCompleted());
        }

        public void ShutDown()
        {
            foreach (var type in components)
                (provider.GetService(type) as IDisposable)?.Dispose();
        }
    }

    public class StartupController : IStartupController
    {
        public void Process(int percent) => Console.WriteLine($"Startup {percent}%");
        public void Message(string message) => Console.WriteLine(message);
        public void Abort(string message, string title)
        {
            Console.WriteLine($"{title}: {message}");
            MessageBox.Show(message, title);
        }
    }
}
