/*
 * Downloads a tool into a folder under the temp directory, publishes its progress on the message
 * bus, and unpacks .7z archives in place. DownloadFile streams the response to disk in 80 KB
 * chunks. Extract7z expects the archive that DownloadFile saved for type 3, because both build the
 * path from the same name. Both methods log any failure and return false instead of throwing, so
 * callers only test the result.
 */
using Calabash.Common;
using manager.Abstract;
using manager.Common;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace manager.Service
{
    [Inject(LifetimeType.Singleton)]
    public class DownloadService : IDownloadService
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;

        public DownloadService(ILoggerProvider loggerProvider, IMessageBus messageBus, IApplicationHostConfigure configure)
        {
            logger = loggerProvider.GetLogger(nameof(DownloadService));
            this.messageBus = messageBus;
            // The folder is named by AppId and is not cleared, so a later download or extraction
            // with the same name overwrites the earlier files.
            SaveFilePath = Path.Combine(Path.GetTempPath(), configure.AppId);
        }

        public string SaveFilePath { get; }

        /// <summary>
        /// Publishes DownloadProgress for productName at each whole percent reached, ending at 100.
        /// </summary>
        public bool DownloadFile(string url, string fileName, string productName, int type, CancellationToken token)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists. It is needed on the first run
                // because File.Create does not create folders.
                Directory.CreateDirectory(SaveFilePath);
                // This extension must match what StartTool looks for: fileName.exe, or fileName.7z
                // for Extract7z.
                var path = Path.Combine(SaveFilePath, fileName + (type == 3 ? ".7z" : ".exe"));
                // ResponseHeadersRead lets the body be streamed instead of buffered in memory. The
                // .Result calls block the caller, which is why Main runs this method on a worker
                // thread.
                using (var client = new HttpClient())
                using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).Result)
                {
                    // A failed status returns before any file is created.
                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Error($"DownloadFile {url} status:{(int)response.StatusCode}");
                        return false;
                    }
                    // With no Content-Length, total is 0 and progress stays at 0 until the final
                    // 100 is published below.
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using (var input = response.Content.ReadAsStreamAsync().Result)
                    using (var output = File.Create(path))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int percent = -1, read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The token is checked after each read and before writing. The
                            // OperationCanceledException is caught below and turns into false, and
                            // the partly written file stays on disk.
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            received += read;
                            // For example, with total 1,000,000 and 163,840 bytes received, now is
                            // 16. A message goes out only when the whole percent rises, so at most
                            // 101 messages are published (0 through 100).
                            var now = total > 0 ? (int)(received * 100 / total) : 0;
                            if (now > percent)
                            {
                                percent = now;
                                messageBus.Publish(new DownloadProgress(productName, percent));
                            }
                        }
                        // This check also turns a cancel that arrives during the last read into
                        // false.
                        token.ThrowIfCancellationRequested();
                        // Publishes the closing 100 when the loop never reached it, such as when
                        // the length is unknown.
                        if (percent < 100)
                        {
                            messageBus.Publish(new DownloadProgress(productName, 100));
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps the AggregateException thrown by .Result, so the log
                // shows the inner cause.
                logger.Error($"DownloadFile {url} Exception:{ex.GetBaseException().Message}");
                return false;
            }
        }

        public bool Extract7z(string fileDir)
        {
            try
            {
                // The target folder sits beside fileDir.7z and has the same name.
                var target = Path.Combine(SaveFilePath, fileDir);
                Directory.CreateDirectory(target);
                using (var archive = SevenZipArchive.Open(target + ".7z"))
                {
                    // ExtractFullPath keeps the archive's subfolders. Overwrite replaces files
                    // left there by an earlier extraction.
                    archive.WriteToDirectory(target, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error($"Extract7z {fileDir} Exception:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The sequence is lazy, so Main's FirstOrDefault stops enumerating at the first match.
        /// </summary>
        public IEnumerable<FileInfo> ListAllFiles(string path)
            => new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories);
    }
}
