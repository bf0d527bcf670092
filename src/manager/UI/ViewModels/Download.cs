/*
 * View model for a download progress window. It listens for DownloadProgress messages and keeps
 * only those whose product name equals its ProductName. It then passes the value and a
 * whole-percent label to bindings on the UI thread. At 100 or more it closes the window given
 * through OwnerWindow, and its two commands drag and close that window.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;

using manager.Abstract;
using manager.Common;

using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace manager.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), uiKindName: "manager.download")]
    public class Download : ViewModel, IDownloadWindow
    {
        private readonly IMessageBus messageBus;
        private Window window;

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }
        public Download(IMessageBus messageBus)
        {
            this.messageBus = messageBus;
            // ProductName must be set before progress arrives, since messages carrying any other
            // name are ignored.
            this.messageBus.Subscre<DownloadProgress>(OnDownloadProgress,9999);

            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
        }

        [Obfuscation(Exclude = true)]
        public string ProductName { get; set; }
        [Obfuscation(Exclude = true)]
        public double ProgressValue { get; set; }
        [Obfuscation(Exclude = true)]
        public string ProgressContent { get; set; }

        private void OnDownloadProgress(DownloadProgress downloadProgress)
        {
            if (downloadProgress.ProductName != this.ProductName)
            {
                return;
            }
            this.ProductName = downloadProgress.ProductName;
            this.ProgressValue = downloadProgress.ProgressValue;
            // N0 rounds to a whole number with group separators, so 42.6 becomes 43%.
            this.ProgressContent = String.Format("{0:N0}%", this.ProgressValue);
            Console.WriteLine($"{this.ProductName} - {this.ProgressValue} - {this.ProgressContent}");
            // Notifications and the close run on the UI thread because progress messages can be
            // published from other threads.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.TriggerPropertyChanged(nameof(this.ProductName));
                this.TriggerPropertyChanged(nameof(this.ProgressValue));
                this.TriggerPropertyChanged(nameof(this.ProgressContent));

                if (this.ProgressValue >= 100)
                {
                    OnCloseClick(null);
                }
            });
        }

        public System.Windows.Window OwnerWindow { set => this.window = value; }

        void OnTitleBarDrag(object obj)
        {
            // DragMove throws unless the left mouse button is down; the empty catch ignores that
            // case.
            try
            {
                this.window?.DragMove();
            }
            catch { }
        }

        void OnCloseClick(object obj)
        {
            this.window.Close();
        }
    }
}
