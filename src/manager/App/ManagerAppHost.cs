using Calabash.App.Common;
using Calabash.Common;
using manager.View;
using System;
using System.IO;

namespace manager.App
{
    /// <summary>
    /// Host bound to the Startup type; it supplies the per-user data folder.
    /// </summary>
    internal class ManagerAppHost : AppHost<Startup>
    {
        public ManagerAppHost(IApplicationHostConfigure configure, IStartupController startupController, string[] environment_path, string[] assemblies, int listener_port)
            : base(configure, startupController, environment_path, assemblies, listener_port)
        {
        }

        /// <summary>
        /// start the application host
        /// </summary>
        /// <param name="args"></param>
        internal void Startup(string[] args)
        {
            Run(args);
        }

        /// <summary>
        /// The data path is nested under the company folder when one is set, for example
        /// %AppData%\torsavia\obs-manager, and otherwise is %AppData%\obs-manager.
        /// </summary>
        protected override string GetAppDataPath(IApplicationHostConfigure configure)
        {
            var appid = configure.AppId;
            string folder;
            if (!string.IsNullOrEmpty(configure.Company))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), configure.Company, appid);
            }
            else
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appid);
            }
            return folder;
        }

    }
}
