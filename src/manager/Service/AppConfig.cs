/*
 * Reads App:QQ from configuration once, when the singleton is built; a missing key leaves QQ null.
 */
using Calabash.Common;
using manager.Abstract;
using Microsoft.Extensions.Configuration;

namespace manager.Service
{
    [Inject(LifetimeType.Singleton)]
    public class AppConfig : IAppConfig
    {
        public AppConfig(IConfiguration config)
        {
            QQ = config["App:QQ"];
        }

        public string QQ { get; }
    }
}
