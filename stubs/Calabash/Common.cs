// Stand-in for the maker's application framework Calabash (not served by any registry):
// the Calabash.Common members the program calls.
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Calabash.Common
{
    public enum LifetimeType { Singleton, InstancePerDependency }

    /// <summary>Marks a class that the host registers in its container.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class InjectAttribute : Attribute
    {
        public InjectAttribute(LifetimeType lifetime, Type serviceType = null, string uiKindName = null)
        {
            Lifetime = lifetime;
            ServiceType = serviceType;
            UIKindName = uiKindName;
        }
        public LifetimeType Lifetime { get; }
        public Type ServiceType { get; }
        public string UIKindName { get; }
    }

    public interface IApplicationHostConfigure
    {
        string ApplicationMutexName { get; }
        string AppId { get; }
        string AppTitle { get; }
        string Company { get; }
    }

    public class VersionProvider
    {
        public VersionProvider(string assemblyName)
        {
            AssemblyName = assemblyName;
        }
        public string AssemblyName { get; }
    }

    public interface ILogger
    {
        void Debug(string message);
        void Error(string message);
    }

    public interface ILoggerProvider
    {
        ILogger GetLogger(string name);
    }

    /// <summary>Appends log lines to a file in the given folder.</summary>
    public class FileLoggerProvider : ILoggerProvider
    {
        readonly string file;
        public FileLoggerProvider(string folder)
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "app.log");
        }
        public ILogger GetLogger(string name) => new FileLogger(file, name);

        class FileLogger : ILogger
        {
            readonly string file, name;
            internal FileLogger(string file, string name) { this.file = file; this.name = name; }
            public void Debug(string message) => Write("DEBUG", message);
            public void Error(string message) => Write("ERROR", message);
            void Write(string level, string message)
            {
                lock (typeof(FileLogger))
                    File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{name}] {message}{Environment.NewLine}");
            }
        }
    }

    public interface IMessageBus
    {
        void Subscre<T>(Action<T> handler, int priority);
        void Publish<T>(T message);
    }

    /// <summary>Runs the handlers of a message type on the publisher's thread, higher priority first.</summary>
    public class MessageBus : IMessageBus
    {
        readonly List<Tuple<Type, int, Delegate>> handlers = new List<Tuple<Type, int, Delegate>>();

        public void Subscre<T>(Action<T> handler, int priority)
        {
            lock (handlers) handlers.Add(Tuple.Create(typeof(T), priority, (Delegate)handler));
        }

        public void Publish<T>(T message)
        {
            List<Action<T>> list;
            lock (handlers)
                list = handlers.Where(h => h.Item1 == typeof(T)).OrderByDescending(h => h.Item2).Select(h => (Action<T>)h.Item3).ToList();
            list.ForEach(h => h(message));
        }
    }

    public interface IStartupController
    {
        void Process(int percent);
        void Message(string message);
        void Abort(string message, string title);
    }

    public interface ICalabashServiceProvider
    {
        T GetService<T>();
        IEnumerable<T> GetServices<T>();
    }

    public static class Messages
    {
        public class AppStarting { }

        public class ComponetInitializeError
        {
            public ComponetInitializeError(string componentName, Exception error)
            {
                ComponentName = componentName;
                Error = error;
            }
            public string ComponentName { get; }
            public Exception Error { get; }
        }

        public class ComponetInitializeCompleted { }
    }

    public interface IComponentManger
    {
        event Action<int, int> OnProgress;
        event Action<string> OnMessage;
        void Initialize();
        void ShutDown();
    }

    public static class FreePort
    {
        /// <summary>The first port from start up that nothing listens on.</summary>
        public static int FindNextAvailableTCPPort(int start)
        {
            var used = new HashSet<int>(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(e => e.Port));
            var port = start;
            while (used.Contains(port)) port++;
            return port;
        }
    }

    public class ConfigurationBinderOptions
    {
        public bool BindNonPublicProperties { get; set; }
        public bool BindPropertiesWithAttribute { get; set; }
    }

    public static class ConfigurationBinder
    {
        /// <summary>
        /// Binds a section by key name into public fields and properties; numbered children become
        /// list items. The options are accepted for the callers; public members need neither.
        /// </summary>
        public static T Get<T>(this IConfiguration section, Action<ConfigurationBinderOptions> configure)
        {
            configure?.Invoke(new ConfigurationBinderOptions());
            var token = ToToken(section);
            return token == null ? default(T) : token.ToObject<T>();
        }

        static JToken ToToken(IConfiguration config)
        {
            var children = config.GetChildren().ToList();
            if (children.Count == 0)
                return (config as IConfigurationSection)?.Value is string value ? new JValue(value) : null;
            if (children.All(c => int.TryParse(c.Key, out _)))
                return new JArray(children.OrderBy(c => int.Parse(c.Key)).Select(ToToken));
            return new JObject(children.Select(c => new JProperty(c.Key, ToToken(c))));
        }
    }
}
