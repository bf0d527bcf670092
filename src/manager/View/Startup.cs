/*
 * Registers one IConfiguration built from appsettings.json in the executable's folder, which
 * AppConfig reads App:QQ from. The file is not marked optional, so Build throws when it is
 * missing.
 */
using Calabash.App.Common;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace manager.View
{
    /// <summary>Adds the settings in appsettings.json beside the exe.</summary>
    public class Startup : IStartup
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .Build());
        }
    }
}
