/*
 * View model of the tray icon. One command brings the application's main window back; the other
 * shuts the application down through ICalabashApplication.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;

using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace manager.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), uiKindName: "manager.notifyicon")]
    public class NotifyIcon : ViewModel
    {
        private readonly ICalabashApplication application;

        [Obfuscation(Exclude = true)]
        public ICommand ShowWindow { get; }
        [Obfuscation(Exclude = true)]
        public ICommand Exit { get; }

        public NotifyIcon(ICalabashApplication application)
        {
            this.application = application;
            this.ShowWindow = new CalabashCommand(this.OnShowWindow);
            this.Exit = new CalabashCommand(o => this.application.Shutdown());
        }

        void OnShowWindow(object obj)
        {
            // Show does not undo a minimized state, so the window is restored to Normal before
            // Activate brings it to the front. This covers a window that was hidden or minimized
            // from the main view model.
            var window = Application.Current.MainWindow;
            window.Show();
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            window.Activate();
        }
    }
}
