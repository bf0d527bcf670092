/*
 * View model of the main window: it exposes the configured tools and turns button clicks into
 * window actions or tool launches. A tool click looks up the tool's link by name and opens a
 * download window for that product. A worker thread then downloads the file, unpacks it for type 3
 * and starts the executable. Any failure closes the download window and shows a message on the UI
 * thread. The window arrives through OwnerWindow after construction, and the minimize, close and
 * tool commands need it to be set by then.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;

using manager.Abstract;
using manager.Common;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace manager.UI.ViewModels
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), uiKindName: "manager.main")]
    public class Main : ViewModel, IOwnerWindow
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;
        private readonly IMessageHelper messageHelper;
        private readonly IManagerService managerService;
        private readonly IDownloadService downloadService;
        private readonly ICalabashModule module;
        /// <summary>
        /// Null until OwnerWindow is set. Only OnTitleBarDrag checks for null.
        /// </summary>
        private Window window;

        [Obfuscation(Exclude = true)]
        public IEnumerable<ITool> Tools { get; }
        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }
        [Obfuscation(Exclude = true)]
        public ICommand MinClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand FixClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand ToolClick { get; }

        public Main(ILoggerProvider loggerProvider, IMessageBus messageBus, IMessageHelper messageHelper, IManagerService managerService, IDownloadService downloadService, IToolsConfig toolsConfig, ICalabashModule calabashModule)
        {
            this.logger = loggerProvider.GetLogger(nameof(Main));
            this.messageBus = messageBus;
            this.messageHelper = messageHelper;
            this.managerService = managerService;
            this.downloadService = downloadService;
            this.module = calabashModule;
            // Read once at construction; the view binds its tool list to this.
            this.Tools = toolsConfig.Tools;

            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.MinClick = new CalabashCommand(this.OnMinClick);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
            this.FixClick = new CalabashCommand(this.OnFixClick);
            // ToolClick expects the clicked ITool as its command parameter.
            this.ToolClick = new CalabashCommand(this.OnToolClick);
        }

        public Window OwnerWindow { set => this.window = value; }

        void OnTitleBarDrag(object obj)
        {
            try
            {
                // DragMove throws InvalidOperationException when the left mouse button is not
                // down, and the empty catch swallows that.
                this.window?.DragMove();
            }
            catch { }
        }

        void OnMinClick(object obj)
        {
            this.window.WindowState = WindowState.Minimized;
        }

        void OnCloseClick(object obj)
        {
            // Hiding instead of closing keeps the window usable, so it can be shown again.
            // MainWindowClose tells subscribers that it was dismissed.
            this.window.Hide();
            this.messageBus.Publish(new MainWindowClose());
        }

        void OnFixClick(object obj)
        {
            // The fix window is modeless. With Owner set, it minimizes with the main window and
            // stays above it.
            var fixWindow = UIHelper.CreateWindow(module, "fix.xaml", "manager.fix");
            fixWindow.Owner = this.window;
            fixWindow.Show();
        }

        void OnToolClick(object obj)
        {
            // A parameter that is not an ITool is ignored.
            var tool = obj as ITool;
            if (tool == null)
            {
                return;
            }
            // TryGetValue leaves downloadUrl null when the name is missing, so the next check
            // covers both a missing and an empty link.
            this.managerService.ToolsInfo.TryGetValue(tool.Name, out string downloadUrl);
            if (string.IsNullOrEmpty(downloadUrl))
            {
                // No window is opened and nothing is downloaded; the user only gets this message.
                this.messageHelper.ShowMessage(this.window, "下载链接获取中，请稍后再试。");
                return;
            }

            var downloadWindow = UIHelper.CreateWindow(module, "download.xaml", "manager.download");
            ((IDownloadWindow)downloadWindow.DataContext).ProductName = tool.Name;
            downloadWindow.Owner = this.window;
            downloadWindow.Show();

            // The work runs off the UI thread because DownloadFile blocks until the whole file is
            // written. Both called methods catch their own exceptions.
            Task.Run(() =>
            {
                // The saved file is named as the link's file, without the extension its type gives.
                var fileName = Path.GetFileNameWithoutExtension(downloadUrl);
                // The && means StartTool runs only after a successful download.
                // CancellationToken.None means nothing here can cancel it.
                var result = this.downloadService.DownloadFile(downloadUrl, fileName, tool.Name, tool.Type, CancellationToken.None)
                    && StartTool(fileName, tool.Type);
                if (!result)
                {
                    // Windows may only be touched on the UI thread, so the failure handling is
                    // marshalled there.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Only a download window that is still visible is closed.
                        if (downloadWindow.IsVisible)
                        {
                            downloadWindow.Close();
                        }
                        this.messageHelper.ShowMessage(this.window, tool.Text + "下载或启动失败，请稍后再试。");
                    });
                }
            });
        }

        /// <summary>
        /// Type 3 is a .7z: it is extracted and the first .exe in it is started.
        /// </summary>
        bool StartTool(string fileName, int type)
        {
            try
            {
                // This is the path used for any type other than 3; it is the same name that
                // DownloadFile saved under.
                var file = Path.Combine(this.downloadService.SaveFilePath, fileName + ".exe");
                if (type == 3)
                {
                    // Extract7z looks for fileName.7z, which DownloadFile saved because the type
                    // is 3.
                    if (!this.downloadService.Extract7z(fileName))
                    {
                        return false;
                    }
                    // Example: a link ending in tool.7z gives fileName "tool". The archive is
                    // unpacked into SaveFilePath/tool, and the first file at any depth with an
                    // .exe extension in any letter case, such as Setup.EXE, is started. Which file
                    // counts as first follows the file system's enumeration order.
                    file = this.downloadService.ListAllFiles(Path.Combine(this.downloadService.SaveFilePath, fileName))
                        .FirstOrDefault(x => x.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase))?.FullName;
                    if (file == null)
                    {
                        return false;
                    }
                }
                // The working directory is the executable's own folder, so files beside it are
                // found by relative path.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(file) });
                return true;
            }
            catch (Exception ex)
            {
                // Returning false makes the caller close the download window and show the failure
                // message.
                logger.Error("StartTool " + fileName + " Exception:" + ex.Message);
                return false;
            }
        }
    }
}
