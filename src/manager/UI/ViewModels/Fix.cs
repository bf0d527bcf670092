/*
 * Runs a four-step repair in the background as soon as it is constructed. The steps are: download
 * five packages, extract and run the directx package, then run the vc2013 and vc2015 installers
 * with repair arguments for 32 and 64 bit. Each step is an unstarted Task that is started and
 * awaited in order; a false result stops the chain and, unless cancelled, shows an error and
 * resets the view. Progress is a 0 to 100 figure: finished steps add their whole weights, and
 * within a step the shared currentProgress field grows by fractions of that weight and by download
 * messages. One CancellationTokenSource, replaced on each start, is cancelled by the cancel button
 * or by the window closing, and this kills any running installer.
 */
using Calabash.Common;
using Calabash.UI;
using Calabash.UI.Common;

using manager.Abstract;
using manager.Common;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), uiKindName: "manager.fix")]
    public class Fix : ViewModel, IFixWindow
    {
        private readonly ILogger logger;
        private readonly IAppConfig appConfig;
        private readonly IMessageBus messageBus;
        private readonly IMessageHelper messageHelper;
        private readonly IManagerService managerService;
        private readonly IDownloadService downloadService;

        /// <summary>
        /// Index 0 is an idle placeholder and indices 1 to 4 label the steps, matching FixStep;
        /// Count (5) therefore marks completion.
        /// </summary>
        private List<string> fixStepList = new List<string>();
        /// <summary>
        /// Percent weights keyed by step number. They sum to 100 (0 + 10 + 30 + 30 + 30), so the
        /// running sum in UpdateStep reaches exactly 100 after the last step.
        /// </summary>
        private Dictionary<int, double> fixWeightDict;
        /// <summary>
        /// Replaced on every start; the background chain captures the instance current at its
        /// start.
        /// </summary>
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Key of the package being fetched. DownloadFile looks up its URL in OBSInfo, and
        /// OnDownloadProgress ignores messages for any other product.
        /// </summary>
        private string currentDonwload;
        /// <summary>
        /// Percent already earned before the current download or action; it is updated from the
        /// background thread and reset to the cumulative step total by UpdateStep.
        /// </summary>
        private double currentProgress;
        private Window window;

        [Obfuscation(Exclude = true)]
        public ICommand TitleBarDrag { get; }
        [Obfuscation(Exclude = true)]
        public ICommand MinClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand CloseClick { get; }
        [Obfuscation(Exclude = true)]
        public ICommand FixClick { get; }

        /// <summary>
        /// 0 when idle, 1 to 4 while the matching step runs, and 5 once every step has finished.
        /// </summary>
        [Obfuscation(Exclude = true)]
        public int FixStep { get; private set; }
        [Obfuscation(Exclude = true)]
        public double FixProgress { get; set; }
        [Obfuscation(Exclude = true)]
        public string FixState { get; private set; }
        [Obfuscation(Exclude = true)]
        public string FixCurrent { get; private set; }
        [Obfuscation(Exclude = true)]
        public string FixContent { get; private set; }

        public Fix(ILoggerProvider loggerProvider, IAppConfig appConfig, IMessageBus messageBus, IMessageHelper messageHelper, IManagerService managerService, IDownloadService downloadService)
        {
            this.logger = loggerProvider.GetLogger(nameof(Fix));
            this.appConfig = appConfig;
            this.messageBus = messageBus;
            this.messageHelper = messageHelper;
            this.managerService = managerService;
            this.downloadService = downloadService;

            this.TitleBarDrag = new CalabashCommand(this.OnTitleBarDrag);
            this.MinClick = new CalabashCommand(this.OnMinClick);
            this.CloseClick = new CalabashCommand(this.OnCloseClick);
            this.FixClick = new CalabashCommand(this.OnFixClick);

            this.messageBus.Subscre<DownloadProgress>(OnDownloadProgress,9999);

            // Construction starts the repair immediately, before OwnerWindow is assigned.
            this.Init();
        }

        void Init()
        {
            fixStepList = new List<string>();
            fixStepList.Add("None");
            fixStepList.Add("下载OBS需要的环境包");
            fixStepList.Add("DirectX环境修复");
            fixStepList.Add("VC2013环境修复");
            fixStepList.Add("VC2015-2022环境修复");

            fixWeightDict = new Dictionary<int, double>();
            fixWeightDict.Add(0, 0);
            fixWeightDict.Add(1, 10);
            fixWeightDict.Add(2, 30);
            fixWeightDict.Add(3, 30);
            fixWeightDict.Add(4, 30);

            StartOrCancelFix(1);
        }

        void StartOrCancelFix(int signal)
        {
            // Any signal of 1 or more starts a run at step 1, and 0 or less resets to idle;
            // OnFixClick and the failure path use the same values.
            if (signal >= 1)
            {
                this.FixStep = 1;
                this.FixProgress = 0;
                this.FixState = "智能修复中";
                this.FixCurrent = "正在" + fixStepList[this.FixStep];
                this.FixContent = "取消修复";
            }
            else
            {
                this.FixStep = 0;
                this.FixProgress = 0;
                this.FixState = "智能修复已关闭";
                this.FixCurrent = "";
                this.FixContent = "开始修复";
            }

            // Raised on the UI thread because this method is also reached from the background
            // chain when a step fails.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.TriggerPropertyChanged(nameof(this.FixStep));
                this.TriggerPropertyChanged(nameof(this.FixProgress));
                this.TriggerPropertyChanged(nameof(this.FixState));
                this.TriggerPropertyChanged(nameof(this.FixCurrent));
                this.TriggerPropertyChanged(nameof(this.FixContent));
            });

            // Cleared so that increments within a step start from zero.
            this.currentProgress = 0;

            if (signal>=1)
            {
                StartFix();
            }
            else
            {
                CancelFix();
            }
        }

        void StartFix()
        {
            // The local copy lets the closures below keep using this run's source even after the
            // field is replaced.
            var tokenSource = this.tokenSource = new CancellationTokenSource();

            Task.Run(() =>
            {
                try
                {
                    List<Task<bool>> tasks = new List<Task<bool>>();

                    // Created unstarted so they run one at a time in list order; tasks[i] performs
                    // step i + 1.
                    tasks.Add(new Task<bool>(() => 
                    {
                        return DownloadFixPackage(tokenSource.Token);
                    }, tokenSource.Token));
                    tasks.Add(new Task<bool>(() => 
                    {
                        return FixDirectX(tokenSource.Token);
                    }, tokenSource.Token));
                    tasks.Add(new Task<bool>(() => 
                    {
                        return FixVC2013(tokenSource.Token);
                    }, tokenSource.Token));
                    tasks.Add(new Task<bool>(() =>
                    {
                        return FixVC2015(tokenSource.Token);
                    }, tokenSource.Token));

                    for (int i = 0; i < tasks.Count; i++)
                    {
                        var task = tasks[i];
                        task.Start();
                        // Reading Result blocks this background thread until the step ends, which
                        // keeps the steps strictly sequential.
                        Console.WriteLine($"step{i + 1}Task result :{task.Result}");
                        if (!task.Result)
                        {
                            // A failure caused by cancellation ends silently. Any other failure
                            // names its step (fixStepList[2] when the second task fails) and
                            // resets to idle.
                            if (!tokenSource.IsCancellationRequested)
                            {
                                ShowCustomMessage(fixStepList[i + 1]);
                                StartOrCancelFix(0);
                            }
                            break;
                        }
                        // Only a successful step advances FixStep and the cumulative progress.
                        UpdateStep(tokenSource);
                    }
                }
                catch (Exception ex)
                {
                    // Also reached on cancellation: a task whose token is already cancelled cannot
                    // be started, and that exception ends the chain here.
                    var log = "StartFix Exception:" + ex.Message;
                    logger.Error(log);
                }
            });
        }

        bool DownloadFixPackage(CancellationToken token)
        {
            try
            {
                bool result;

                // Each of the five downloads is worth a fifth of the step weight: 10 / 5 = 2
                // percent.
                var weight = fixWeightDict[this.FixStep]/5;

                currentDonwload = "directx";
                // The type code 3 is used only for the directx package and changes how many
                // characters DownloadFile strips from the URL's file name.
                result = DownloadFile(token, 3);
                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;

                currentDonwload = "vc2013_32";
                result = DownloadFile(token, 2);
                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;

                currentDonwload = "vc2013_64";
                result = DownloadFile(token, 2);
                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;

                currentDonwload = "vc2015_32";
                result = DownloadFile(token, 2);
                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;

                // There is no increment after the last download; once the step returns true,
                // UpdateStep sets currentProgress to the cumulative 10.
                currentDonwload = "vc2015_64";
                result = DownloadFile(token, 2);
                if (!result)
                {
                    return false;
                }

                return result;
            }
            catch (Exception ex)
            {
                var log = "DownloadFixPackage Exception:" + ex.Message;
                logger.Error(log);
                return false;
            }
        }
        bool DownloadFile(CancellationToken token, int type)
        {
            try
            {
                string downloadUrl = "";
                // TryGetValue leaves downloadUrl null on a miss, and the check below turns that
                // into a failure.
                this.managerService.OBSInfo.TryGetValue(currentDonwload, out downloadUrl);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return false;
                }

                // The name is the text after the last slash minus its extension: 3 characters are
                // dropped for type 3 and 4 otherwise. A URL ending in /pkg.exe gives pkg, and
                // /pkg.7z with type 3 gives pkg.
                int index = downloadUrl.LastIndexOf("/") + 1;
                int extLength = type == 3 ? 3 : 4;
                int length = downloadUrl.Length - index - extLength;
                var fileName = downloadUrl.Substring(index, length);

                logger.Debug("DownloadFile Start:" + downloadUrl);
                // The product key and token let OnDownloadProgress match this download's messages
                // and let cancellation stop it.
                bool result = this.downloadService.DownloadFile(downloadUrl, fileName, currentDonwload, type, token);
                logger.Debug($"DownloadFile {downloadUrl} Result:{result}");
                return result;
            }
            catch (Exception ex)
            {
                var log = "DownloadFile Exception:" + ex.Message;
                logger.Error(log);
                return false;
            }
        }

        bool FixDirectX(CancellationToken token)
        {
            try
            {
                // Splits the 30 percent into thirds of 10: one third is added after extraction and
                // one after the installer is found, and UpdateStep supplies the rest.
                var weight = fixWeightDict[this.FixStep] / 3;

                string downloadUrl = "";
                this.managerService.OBSInfo.TryGetValue("directx", out downloadUrl);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return false;
                }
                int index = downloadUrl.LastIndexOf("/") + 1;
                // Uses the same rule as DownloadFile with type 3: the result names both the
                // archive given to Extract7z and the folder searched below.
                int length = downloadUrl.Length - index - 3;
                var fileDir = downloadUrl.Substring(index, length);

                bool result = this.downloadService.Extract7z(fileDir);

                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;
                UpdateProgress(this.currentProgress);

                var path = Path.Combine(this.downloadService.SaveFilePath, fileDir);

                // Takes the first file anywhere under the extracted folder whose name contains
                // this text; if none is found, the step fails.
                var fileInfo = downloadService.ListAllFiles(path).FirstOrDefault(x => x.Name.Contains("win8_win10.exe"));
                if(fileInfo == null)
                {
                    return false;
                }   
                this.currentProgress += weight;
                UpdateProgress(this.currentProgress);

                Console.WriteLine("Execute " + fileInfo.FullName);
                // Runs the installer with no arguments and blocks until it exits.
                result = this.StartAppUseShellExecute(fileInfo.DirectoryName, fileInfo.Name, "", token);

                if (!result)
                {
                    return false;
                }
                return result;
            }
            catch(Exception ex)
            {
                var log = "DirectXFix Exception:" + ex.Message;
                logger.Error(log);
                return false;
            }
        }
        bool FixVC2013(CancellationToken token)
        {
            try
            {
                // Half of 30 is 15 percent, added after the 32-bit installer; UpdateStep supplies
                // the remainder.
                var weight = fixWeightDict[this.FixStep] / 2;

                string downloadUrl = "";
                this.managerService.OBSInfo.TryGetValue("vc2013_32", out downloadUrl);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return false;
                }
                int index = downloadUrl.LastIndexOf("/") + 1;
                // Drops 4 characters and then appends .exe, so the step fails unless SaveFilePath
                // holds that name plus .exe.
                int length = downloadUrl.Length - index - 4;
                var file = downloadUrl.Substring(index, length);

                var fileInfo = new FileInfo(Path.Combine(this.downloadService.SaveFilePath, file + ".exe"));
                if (!fileInfo.Exists)
                {
                    return false;
                }

                Console.WriteLine("Execute " + fileInfo.FullName);

                // Blocks until the installer exits; cancelling the token ends it early.
                var result = this.StartAppUseShellExecute(fileInfo.DirectoryName, fileInfo.Name, "/repair /passive /norestart", token);

                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;
                UpdateProgress(this.currentProgress);

                downloadUrl = "";
                this.managerService.OBSInfo.TryGetValue("vc2013_64", out downloadUrl);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return false;
                }
                index = downloadUrl.LastIndexOf("/") + 1;
                length = downloadUrl.Length - index - 4;
                file = downloadUrl.Substring(index, length);

                fileInfo = new FileInfo(Path.Combine(this.downloadService.SaveFilePath, file + ".exe"));

                if (!fileInfo.Exists)
                {
                    return false;
                }

                Console.WriteLine("Execute " + fileInfo.FullName);

                result = this.StartAppUseShellExecute(fileInfo.DirectoryName, fileInfo.Name, "/repair /passive /norestart", token);

                if (!result)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                var log = "VC2013Fix Exception:" + ex.Message;
                logger.Error(log);
                return false;
            }
        }
        bool FixVC2015(CancellationToken token)
        {
            try
            {
                // Follows the same sequence as FixVC2013 with the vc2015 keys, adding 15 percent
                // after the 32-bit run.
                var weight = fixWeightDict[this.FixStep] / 2;

                string downloadUrl = "";
                this.managerService.OBSInfo.TryGetValue("vc2015_32", out downloadUrl);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return false;
                }
                int index = downloadUrl.LastIndexOf("/") + 1;
                int length = downloadUrl.Length - index - 4;
                var file = downloadUrl.Substring(index, length);

                var fileInfo = new FileInfo(Path.Combine(this.downloadService.SaveFilePath, file + ".exe"));

                if (!fileInfo.Exists)
                {
                    return false;
                }

                Console.WriteLine("Execute " + fileInfo.FullName);

                var result = this.StartAppUseShellExecute(fileInfo.DirectoryName, fileInfo.Name, "/repair /passive /norestart", token);

                if (!result)
                {
                    return false;
                }
                this.currentProgress += weight;
                UpdateProgress(this.currentProgress);

                downloadUrl = "";
                this.managerService.OBSInfo.TryGetValue("vc2015_64", out downloadUrl);
                if (string.IsNullOrEmpty(downloadUrl))
                {
                    return false;
                }
                index = downloadUrl.LastIndexOf("/") + 1;
                length = downloadUrl.Length - index - 4;
                file = downloadUrl.Substring(index, length);

                fileInfo = new FileInfo(Path.Combine(this.downloadService.SaveFilePath, file + ".exe"));

                if (!fileInfo.Exists)
                {
                    return false;
                }

                Console.WriteLine("Execute " + fileInfo.FullName);

                result = this.StartAppUseShellExecute(fileInfo.DirectoryName, fileInfo.Name, "/repair /passive /norestart", token);

                if (!result)
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                var log = "VC2015Fix Exception:" + ex.Message;
                logger.Error(log);
                return false;
            }
        }
        public bool StartAppUseShellExecute(string dir, string fileName, string paras, CancellationToken token)
        {
            try
            {
                // UseShellExecute lets the shell start the file. Success means only that the
                // process started and exited; its exit code is not read.
                ProcessStartInfo start = new ProcessStartInfo();
                start.FileName = Path.Combine(dir, fileName);
                start.Arguments = paras;
                start.WorkingDirectory = dir;
                start.CreateNoWindow = true;
                start.UseShellExecute = true;

                Process process = new Process();
                process.StartInfo = start;
                // Cancelling during the wait kills and releases the process, so the cancel button
                // or closing the window stops a running installer instead of waiting for it;
                // disposing the registration afterwards keeps a later cancel from touching this
                // process.
                using (token.Register(() =>
                {
                    process.Kill();
                    process.Close();
                    process.Dispose();
                }))
                {
                    process.Start();
                    process.WaitForExit();
                }
                process.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                var log = "StartAppUseShellExecute " + dir + "//" + fileName + " Exception:" + ex.Message;
                logger.Error(log);
                return false;
            }
        }

        void UpdateStep(CancellationTokenSource tokenSource)
        {
            // A cancelled run leaves FixStep and progress as they are.
            if (tokenSource.IsCancellationRequested)
            {
                return;
            }
            this.currentProgress = 0;
            // Progress becomes the sum of weights up to the finished step: after step 2 it is 0 +
            // 10 + 30 = 40, and after step 4 it is 100.
            for (int i = 0; i <= this.FixStep; i++)
            {
                this.currentProgress += fixWeightDict[i];
            }
            UpdateProgress(this.currentProgress);

            this.FixStep += 1;
            // FixStep reaching 5 (the list's Count) means every step is done; otherwise the label
            // names the next step.
            if (this.FixStep >= fixStepList.Count)
            {
                this.FixState = "智能修复完毕！";
                this.FixCurrent = "";
            }
            else
            {
                this.FixState = "智能修复中";
                this.FixCurrent = "正在" + fixStepList[this.FixStep];
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                this.TriggerPropertyChanged(nameof(this.FixStep));
                this.TriggerPropertyChanged(nameof(this.FixState));
                this.TriggerPropertyChanged(nameof(this.FixCurrent));
                if (this.FixStep>=fixStepList.Count)
                {
                    // The completion message is shown before the window is closed, and closing
                    // also cancels the token through the Closing handler.
                    ShowMessage(this.FixState);
                    window.Close();
                }
            });
        }
        void UpdateProgress(double progressValue)
        {
            // Called from the background chain and from download callbacks; only the change
            // notification is moved to the UI thread.
            this.FixProgress = progressValue;
            Console.WriteLine(String.Format("FixProgress {0}", this.FixProgress));
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.TriggerPropertyChanged(nameof(this.FixProgress));
            });
        }

        void CancelFix()
        {
            try
            {
                // Cancelling also fires the kill registration in StartAppUseShellExecute. The
                // field stays set after Dispose, so a repeated cancel of the same source throws
                // and is caught below.
                if (this.tokenSource != null)
                {
                    this.tokenSource.Cancel();
                    this.tokenSource.Dispose();
                    Console.WriteLine("tokenSource.IsCancellationRequested:" + tokenSource.IsCancellationRequested);
                }
            }
            catch (Exception ex)
            {
                var log = "CancelFix Exception:" + ex.Message;
                logger.Error(log);
            }
        }

        public System.Windows.Window OwnerWindow
        {
            set
            {
                this.window = value;
                // Closing the window by any route cancels the current run, which kills any
                // installer still running.
                this.window.Closing += new CancelEventHandler((o, e) =>
                {
                    try
                    {
                        if (this.tokenSource != null)
                        {
                            this.tokenSource.Cancel();
                            this.tokenSource.Dispose();
                            Console.WriteLine("tokenSource.IsCancellationRequested:" + tokenSource.IsCancellationRequested);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Window Closing Exception:" + ex.Message);
                    }
                });
            }

        }
        void OnTitleBarDrag(object obj)
        {
            try
            {
                this.window?.DragMove();
            }
            catch { }
        }
        void OnMinClick(object obj)
        {
            this.window.WindowState = WindowState.Minimized;
            return;
        }
        void OnCloseClick(object obj)
        {
            // FixStep above 0 means a run is active or finished, and closing then requires an OK
            // answer; any other answer keeps the window open.
            if (this.FixStep > 0)
            {
                var message = "当前正在智能修复中，确定要关闭修复进程吗？";
                var result = this.messageHelper.ShowQuestion(this.window, message, "提示");
                if (result == MessageBoxResult.OK)
                {
                    this.window.Close();
                }
            }
            else
            {
                this.window.Close();
            }
            return;
        }

        private void OnDownloadProgress(DownloadProgress downloadProgress)
        {
            if (downloadProgress.ProductName != this.currentDonwload)
            {
                return;
            }
            Console.WriteLine(string.Format("FixDownload {0} {1}", downloadProgress.ProductName, downloadProgress.ProgressValue));
            // Each reported download point is worth 10 / 5 / 100 = 0.02 percent. A message of 50
            // while currentProgress is 4 shows 4 + 50 × 0.02 = 5 and leaves currentProgress
            // unchanged.
            var proWeight = fixWeightDict[1]/5/100;
            var progressValue = this.currentProgress + downloadProgress.ProgressValue* proWeight;
            UpdateProgress(progressValue);
        }

        void OnFixClick(object obj)
        {
            // The button label doubles as state: it shows the start text only when idle, so a
            // click then starts a run and otherwise cancels the current one.
            var signal = this.FixContent == "开始修复" ? 1 : 0;
            StartOrCancelFix(signal);
        }

        private void ShowCustomMessage(string customMessage)
        {
            // Adds the contact number from appConfig.QQ to the failure text for the named step.
            var message = customMessage + "发生错误，如需帮助，请加QQ群" + this.appConfig.QQ + "。";
            ShowMessage(message);
        }
        private void ShowMessage(string content)
        {
            // Shown through the UI thread because failures are reported from the background chain.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.messageHelper.ShowMessage(this.window, content, "提示");
            });
        }
    }
}
