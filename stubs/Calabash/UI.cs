// Stand-in for the maker's application framework Calabash (not served by any registry):
// view models, commands, windows and the views and styles embedded in an assembly.
using Calabash.UI.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Calabash.UI.Common
{
    public interface IResourceDictionaryProvider
    {
        IEnumerable<ResourceDictionary> Resources { get; }
    }

    public interface IUIElementFactory
    {
        FrameworkElement CreateUIElement(string resourceName);
    }

    public interface ICalabashModule : IResourceDictionaryProvider, IUIElementFactory
    {
        string Id { get; }
        string Name { get; }
        Stream GetStream(string resourceName);
    }

    public interface ICalabashApplication
    {
        int Run();
        void Shutdown();
    }
}

namespace Calabash.UI
{
    public interface IViewModel : IDisposable { }

    /// <summary>A view model that is handed the window it is the DataContext of.</summary>
    public interface IOwnerWindow
    {
        Window OwnerWindow { set; }
    }

    public interface IViewModelFactory
    {
        IViewModel Create(string uiKindName);
    }

    public class ViewModel : IViewModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void TriggerPropertyChanged(string propertyName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public virtual void Dispose() { }
    }

    public class CalabashCommand : ICommand
    {
        readonly Action<object> execute;
        public CalabashCommand(Action<object> execute) { this.execute = execute; }
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute(parameter);
    }

    public static class UIHelper
    {
        internal static IViewModelFactory ViewModelFactory;

        public static Window CreateWindow(ICalabashModule module, string viewName, string uiKindName)
        {
            var window = (Window)module.CreateUIElement(viewName);
            var viewModel = ViewModelFactory.Create(uiKindName);
            window.DataContext = viewModel;
            if (viewModel is IOwnerWindow owned) owned.OwnerWindow = window;
            return window;
        }
    }

    /// <summary>The resource dictionaries embedded as .xaml in the named folders of the assemblies.</summary>
    public class ManifestResourceDictionariesProvider
    {
        readonly Assembly[] assemblies;
        readonly string[] folders;

        public ManifestResourceDictionariesProvider(Assembly[] assemblies, params string[] folders)
        {
            this.assemblies = assemblies;
            this.folders = folders;
        }

        public IEnumerable<ResourceDictionary> Resources => assemblies
            .SelectMany(a => Names(a, folders).Where(n => !n.Contains(".view.")).Select(n => (ResourceDictionary)Parse(a, n)))
            .ToList();

        internal static IEnumerable<string> Names(Assembly assembly, string[] folders) => assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase) && folders.Any(f => n.Contains("." + f + ".")));

        /// <summary>Relative paths in a view, such as ../images/x.png, start at the output's view folder.</summary>
        internal static object Parse(Assembly assembly, string name)
        {
            var context = new ParserContext { BaseUri = new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "view") + Path.DirectorySeparatorChar) };
            using (var stream = assembly.GetManifestResourceStream(name))
                return XamlReader.Load(stream, context);
        }
    }

    public class ManifestResourceApplicationModule : ManifestResourceDictionariesProvider, IResourceDictionaryProvider, IUIElementFactory
    {
        readonly Assembly assembly;
        readonly string[] folders;

        public ManifestResourceApplicationModule(Assembly assembly, string moduleId, params string[] folders)
            : base(new[] { assembly }, folders)
        {
            this.assembly = assembly;
            this.folders = folders;
            Id = moduleId;
        }

        public string Id { get; }

        string Find(string resourceName) => Names(assembly, folders).First(n => n.EndsWith("." + resourceName, StringComparison.OrdinalIgnoreCase));

        public FrameworkElement CreateUIElement(string resourceName) => (FrameworkElement)Parse(assembly, Find(resourceName));

        public Stream GetStream(string resourceName) => assembly.GetManifestResourceStream(Find(resourceName));
    }
}
