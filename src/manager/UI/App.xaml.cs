/*
 * Hosts the WPF application. On startup it merges resource dictionaries from every registered
 * provider, subscribes to component lifecycle messages, and starts component initialization while
 * forwarding its progress and text to the startup controller. When initialization completes, it
 * builds the main window and tray element on the UI thread. When it fails, it aborts the startup
 * screen and shuts down. Both outcomes detach the progress handlers first. On exit the components
 * are shut down and the tray element disposed.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;

using manager.Abstract;
using manager.Common;

using System;
using System.Linq;
using System.Windows;

using static Calabash.Common.Messages;

namespace manager.UI
{
    [Inject(LifetimeType.Singleton)]
    class App : Application, ICalabashApplication
    {
        readonly ILogger logger;
        readonly ICalabashServiceProvider serviceProvider;
        readonly IComponentManger componetManger;
        readonly IMessageBus messageBus;
        readonly IStartupController startupController;
        readonly ICalabashModule module;
        /// <summary>
        /// Set only once the main window exists and stays null if startup fails, so the handlers
        /// that use it test its type first.
        /// </summary>
        UIElement notifyIcon;
        public ICalabashServiceProvider ServiceProvider { get => serviceProvider; }

        private const string AppName = "小葫芦直播管家";

        public App(ICalabashServiceProvider serviceProvider, ILoggerProvider loggerProvider, ICalabashModule calabashModule, IComponentManger componentManger, IMessageBus messageBus)
        {
            // Both results are discarded; these calls only make the container build these services
            // before the rest of construction.
            serviceProvider.GetService<IManagerService>();
            serviceProvider.GetService<IToolsConfig>();

            this.logger = loggerProvider.GetLogger(nameof(App));
            this.messageBus = messageBus;
            this.serviceProvider = serviceProvider;
            this.startupController = serviceProvider.GetService<IStartupController>();
            this.componetManger = componentManger;
            this.module = calabashModule;
            // This handler only logs; logging here does not stop the runtime from ending the
            // process.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                logger.Error(ex.Message);
                logger.Error(ex.StackTrace);
            }
            
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The app no longer ends when its last window closes; it ends only through an explicit
            // Shutdown call, such as the one made on an initialization error.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            
            AddResourceDictionary();

            messageBus.Subscre<MainWindowClose>(OnMainWindowClose, 9999);
            messageBus.Subscre<ComponetInitializeError>(OnComponetInitializeError, 9999);
            messageBus.Subscre<ComponetInitializeCompleted>(OnComponetInitializeCompleted, 1);
            messageBus.Publish(new AppStarting());

            componetManger.OnProgress += OnStatupProgress;
            componetManger.OnMessage += OnStatupMessage;
            componetManger.Initialize();
        }

        void AddResourceDictionary()
        {
            // Clearing first keeps dictionaries from being added twice if this runs again;
            // Application.Current is this instance, so both lines touch the same collection.
            Application.Current.Resources.MergedDictionaries.Clear();

            foreach (var item in serviceProvider.GetServices<IResourceDictionaryProvider>().SelectMany(p => p.Resources).ToList())
            {
                base.Resources.MergedDictionaries.Add(item);
            }
        }

        void OnStatupMessage(string message)
        {
            startupController.Message(message);
        }
        void OnStatupProgress(int total, int completed)
        {
            // Maps component progress into 9 to 99 percent: 3 of 6 completed gives 0.5 × 90 + 9 =
            // 54, and all completed gives 99.
            var value =(((double)completed / total) * 90) + 9;
            this.startupController.Process((int)value);
        }
        void OnMainWindowClose(MainWindowClose closeMessage)
        {
            if (this.notifyIcon is Hardcodet.Wpf.TaskbarNotification.TaskbarIcon taskbarIcon)
            {
                taskbarIcon.ShowBalloonTip("", "小葫芦歌曲显示插件最小化到托盘", Hardcodet.Wpf.TaskbarNotification.BalloonIcon.None);
            }
        }

        private void OnComponetInitializeError(ComponetInitializeError msg)
        {
            this.componetManger.OnProgress -= this.OnStatupProgress;
            this.componetManger.OnMessage -= this.OnStatupMessage;
            this.serviceProvider.GetService<IStartupController>().Abort($"组件初始化失败！\n" + $"组件名称：{msg.ComponentName}\n" + $"错误信息：{msg.Error.Message}", AppName);
            // Runs on the UI thread whichever thread published the error, and goes through this
            // class's Shutdown so the main window's view model is disposed.
            Dispatcher.Invoke(() => { this.Shutdown(); });
        }
        private void OnComponetInitializeCompleted(ComponetInitializeCompleted obj)
        {
            this.componetManger.OnProgress -= this.OnStatupProgress;
            this.componetManger.OnMessage -= this.OnStatupMessage;
            CreateMainWindow();
        }
        void CreateMainWindow()
        {
            // Window and tray creation must run on the UI thread, since the completion message can
            // be published from elsewhere.
            Dispatcher.Invoke(() =>
            {
                var window = UIHelper.CreateWindow(module, "main.xaml", "manager.main");
                window.Show();
                this.MainWindow = window;
                this.notifyIcon = CreateNotifyIcon();
            });
        }
        UIElement CreateNotifyIcon()
        {
            var uielement = this.module.CreateUIElement("notifyIcon.xaml");
            var vmFactory = serviceProvider.GetService<IViewModelFactory>();
            uielement.DataContext = vmFactory.Create("manager.notifyicon");
            return uielement;
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // A failure while stopping components or disposing the tray element is only logged and
            // does not block exit; a throw from ShutDown skips the Dispose.
            try
            {
                this.componetManger.ShutDown();
                (this.notifyIcon as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Hides rather than overrides Application.Shutdown, so only calls made through an App
        /// reference dispose the view model first.
        /// </summary>
        public new virtual void Shutdown()
        {
            (MainWindow?.DataContext as IViewModel)?.Dispose();
            base.Shutdown();
        }

        public virtual new void Shutdown(int exitCode)
        {
            (MainWindow?.DataContext as IViewModel)?.Dispose();
            base.Shutdown(exitCode);
        }

        /// <summary>
        /// Hands control to the WPF message loop and returns its exit code once the application
        /// shuts down.
        /// </summary>
        int ICalabashApplication.Run() => base.Run();
    }
}
