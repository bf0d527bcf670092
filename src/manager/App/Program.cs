/*
 * Entry point: it enlarges the thread pool, allows only one running instance through a named
 * mutex, then builds the host and runs it. The host gets the "cef" folder as its environment path,
 * this assembly plus XamlAnimatedGif as assemblies, and a free TCP port searched from a random
 * start.
 */
using System;
using Calabash.App.Common;
using Calabash.Common;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using System.Windows;
using manager.Service;
using System.Threading;
using System.Reflection;

namespace manager.App
{
    internal class Program
    {
        [STAThread]
        [Obfuscation(Exclude = true)]
        public static void Main(string[] args)
        {
            Console.WriteLine($"ThreadPool.SetMaxThreads(3000, 3000):{ThreadPool.SetMaxThreads(3000, 3000)}");
            Console.WriteLine($"ThreadPool.SetMinThreads(500, 500):{ThreadPool.SetMinThreads(500, 500)}");

            var configure = new AppHostConfigure();
            IStartupController controller = new StartupController();

            // The first process gets acquired true and owns the mutex. A later process gets false,
            // passes code 100 to the startup controller and returns without starting a host.
            var mutex = new Mutex(true, configure.ApplicationMutexName, out bool acquired);
            if (!acquired)
            {
                controller.Process(100);
                return;
            }
            var baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            var environment_path = new[] { Path.Combine(baseFolder, "cef") };
            string[] assemblies = new[] { typeof(Program).Assembly.GetName().Name, "XamlAnimatedGif" };

            var port = FreePort.FindNextAvailableTCPPort(new Random().Next(52152, 62535));

            var host = new ManagerAppHost(configure, controller, environment_path, assemblies, port);
            host.Startup(args);
            // Keeps the mutex object reachable until Run returns, so it is not collected while the
            // app is running.
            GC.KeepAlive(mutex);
        }
    }
}
