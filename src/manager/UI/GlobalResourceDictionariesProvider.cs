/*
 * Supplies application resource dictionaries by forwarding to a
 * ManifestResourceDictionariesProvider built over this assembly with the names resource and
 * styles. At startup App merges the dictionaries of every registered provider.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using Calabash.UI;
using Calabash.UI.Common;

using Calabash.Common;


namespace manager.UI
{
    [Inject(LifetimeType.Singleton)]
    class GlobalResourceDictionariesProvider : IResourceDictionaryProvider
    {
        readonly IResourceDictionaryProvider internal_provider;

        public IEnumerable<ResourceDictionary> Resources => internal_provider.Resources;

        public GlobalResourceDictionariesProvider()
        {
            this.internal_provider = new Internal_ManifestResourceDictionariesProvider();
        }
        class Internal_ManifestResourceDictionariesProvider : ManifestResourceDictionariesProvider, IResourceDictionaryProvider
        {
            internal Internal_ManifestResourceDictionariesProvider() : base(new Assembly[]
            {
                typeof(GlobalResourceDictionariesProvider).Assembly
            },"resource", "styles")
            {

            }
        }
    }
}
