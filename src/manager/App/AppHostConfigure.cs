/*
 * Supplies fixed identity values for this app: Program uses ApplicationMutexName for its
 * single-instance check, and ManagerAppHost builds the data folder from Company and AppId.
 */
using Calabash.Common;
using manager.Common;
using System.Reflection;

namespace manager.App
{
    [Obfuscation(Exclude = true)]
    internal class AppHostConfigure : IApplicationHostConfigure
    {
        internal AppHostConfigure()
        {
            ApplicationMutexName = "hostapp.mutext.obs-manager.app";
            AppId = "obs-manager";
        }

        public string ApplicationMutexName { get; }

        public string AppId { get; }

        public string AppTitle => "直播管家";

        public string Company => "torsavia";
    }
}
