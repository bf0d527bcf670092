/*
 * Exposes this assembly as the main UI module by delegating to one
 * ManifestResourceApplicationModule built over it with the id main. That single instance serves
 * resource dictionaries, creates elements from named resources and opens resource streams. Id and
 * Name both return main.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Calabash.UI;
using Calabash.UI.Common;

using Calabash.Common;

namespace manager.UI
{
    [Inject(LifetimeType.Singleton)]
    class MainModule : ICalabashModule
    {
        readonly Internal_ManifestResourceApplicationModule instance;
        readonly IResourceDictionaryProvider resourceDictionaryProvider;
        readonly IUIElementFactory ui_elementFactory;

        internal const string moduleId = "main";

        public MainModule(ILoggerProvider loggerProvider)
        {
            this.instance = new Internal_ManifestResourceApplicationModule(loggerProvider, moduleId);
            // Both fields point at the same object, so dictionaries and created elements come from
            // one resource set.
            this.resourceDictionaryProvider = this.instance;
            this.ui_elementFactory = this.instance;
        }
        public IEnumerable<ResourceDictionary> Resources => this.resourceDictionaryProvider.Resources;

        public string Id => moduleId;

        public string Name => moduleId;

        public FrameworkElement CreateUIElement(string resourceName)
        => this.ui_elementFactory.CreateUIElement(resourceName);
        public Stream GetStream(string resourceName) => this.instance.GetStream(resourceName);

        class Internal_ManifestResourceApplicationModule : ManifestResourceApplicationModule
        {
            internal Internal_ManifestResourceApplicationModule(ILoggerProvider loggerProvider, string moduleId)   : base(typeof(MainModule).Assembly, moduleId, "resource", "styles", "view")
            { }
        }
    }
}
