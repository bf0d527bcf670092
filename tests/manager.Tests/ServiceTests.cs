/*
 * Tests the link loader and the downloader against a LinkServer serving the fixture files.
 * ManagerService is given only App:ConfigUrl and is expected to fill four link dictionaries from
 * the served JSON. The tests poll for this instead of reading the dictionaries right after
 * construction. DownloadService is driven directly, with a MessageBus subscriber capturing the
 * progress it publishes.
 */
using Calabash.Common;
using manager.App;
using manager.Common;
using manager.Service;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace manager.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// One file logger in the temp folder is shared by every test in the class.
        /// </summary>
        static readonly ILoggerProvider loggerProvider = new FileLoggerProvider(Path.Combine(Path.GetTempPath(), "manager.Tests"));

        static ManagerService LoadLinks(string url)
        {
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["App:ConfigUrl"] = url }).Build();
            return new ManagerService(loggerProvider, config);
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls at most 100 times at 100 ms, about ten seconds, and returns quietly on
            // timeout; the asserts that follow then report the failure.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
        }

        [Fact]
        public void ServedLinksFillEveryDictionaryAndCoverTheConfiguredTools()
        {
            using (var server = new LinkServer())
            {
                var service = LoadLinks(server.Url + "obstoolsinfo/obsToolsInfo.json");
                // The version dictionary reaching three entries is taken as the sign that loading
                // has finished.
                WaitFor(() => service.VersionInfo.Count == 3);

                Assert.Equal(server.Url + "obstoolsinfo/obsDetect.exe", service.ToolsInfo["obsDetect"]);
                // The counts 6 and 8 are the entry counts of the served obsToolsInfo.json; editing
                // that fixture means updating them.
                Assert.Equal(6, service.ToolsInfo.Count);
                Assert.Equal(server.Url + "obstoolsinfo/directx_Jun2010.7z", service.OBSInfo["directx"]);
                Assert.Equal(server.Url + "obstoolsinfo/torsavia-x64.exe", service.OBSInfo["torsavia_64"]);
                Assert.Equal(8, service.OBSInfo.Count);
                Assert.Equal(server.Url + "obstoolsinfo/ad.png", service.ADInfo["pic"]);
                Assert.Equal("1.0.0", service.VersionInfo["code"]);

                // Every tool in the shipped settings finds its link under its Name.
                var settings = new ConfigurationBuilder().SetBasePath(AppDomain.CurrentDomain.BaseDirectory).AddJsonFile("appsettings.json").Build();
                // Reads the appsettings.json copied to the output folder, so adding a tool there
                // without a matching link key fails this test with the tool's name.
                Assert.All(new ToolsConfig(settings).Tools, tool => Assert.True(service.ToolsInfo.ContainsKey(tool.Name), tool.Name));
            }
        }

        [Fact]
        public void FailingStatusLeavesTheLinksEmpty()
        {
            using (var server = new LinkServer())
            {
                var service = LoadLinks(server.Url + "missing.json");
                // Nothing observable changes when the request fails, so the test waits for the
                // single request and then allows 300 ms for any late filling before checking that
                // all four dictionaries stayed empty.
                WaitFor(() => server.Requests == 1);
                Thread.Sleep(300);

                Assert.Empty(service.ToolsInfo);
                Assert.Empty(service.OBSInfo);
                Assert.Empty(service.ADInfo);
                Assert.Empty(service.VersionInfo);
            }
        }

        static DownloadService CreateDownloadService(List<double> progress)
        {
            var bus = new MessageBus();
            // Only directx progress is recorded, so the list tracks the second download alone.
            bus.Subscre<DownloadProgress>(p => { if (p.ProductName == "directx") progress.Add(p.ProgressValue); }, 1);
            return new DownloadService(loggerProvider, bus, new AppHostConfigure());
        }

        [Fact]
        public void DownloadSavesByTypeReportsProgressAndExtracts()
        {
            var progress = new List<double>();
            var service = CreateDownloadService(progress);
            // Clearing the save folder first makes the existence checks below prove that these
            // downloads wrote the files.
            if (Directory.Exists(service.SaveFilePath)) Directory.Delete(service.SaveFilePath, true);
            using (var server = new LinkServer())
            {
                // The saved name is the second argument plus the URL's extension, as the checks on
                // vcredist2013_x86.exe and directx_Jun2010.7z show.
                Assert.True(service.DownloadFile(server.Url + "obstoolsinfo/vcredist2013_x86.exe", "vcredist2013_x86", "vc2013_32", 2, CancellationToken.None));
                Assert.True(service.DownloadFile(server.Url + "obstoolsinfo/directx_Jun2010.7z", "directx_Jun2010", "directx", 3, CancellationToken.None));
            }

            Assert.True(File.Exists(Path.Combine(service.SaveFilePath, "vcredist2013_x86.exe")));
            Assert.True(File.Exists(Path.Combine(service.SaveFilePath, "directx_Jun2010.7z")));
            Assert.Equal(100, progress.Last());
            // Equal to its own distinct sorted copy only if strictly rising: 10, 50, 100 passes,
            // while 50, 50, 100 or 60, 40, 100 fails.
            Assert.Equal(progress.Distinct().OrderBy(p => p), progress);

            // Extracts by the name without its extension into a folder of the same name under
            // SaveFilePath.
            Assert.True(service.Extract7z("directx_Jun2010"));
            // Single also asserts that the archive holds exactly one file.
            var found = service.ListAllFiles(Path.Combine(service.SaveFilePath, "directx_Jun2010")).Single();
            Assert.Equal("DXSETUP_win8_win10.exe", found.Name);
            Assert.Contains("stand-in download", File.ReadAllText(found.FullName));
        }

        [Fact]
        public void DownloadFailsOnMissingFileAndCancellation()
        {
            var service = CreateDownloadService(new List<double>());
            using (var server = new LinkServer())
            using (var cancelled = new CancellationTokenSource())
            {
                // Cancelling before the call means the second download must give false even though
                // ecapro.exe exists.
                cancelled.Cancel();
                // A missing file gets a 404 here, and the download must report false without
                // throwing.
                Assert.False(service.DownloadFile(server.Url + "obstoolsinfo/nothing.exe", "nothing", "directx", 2, CancellationToken.None));
                Assert.False(service.DownloadFile(server.Url + "obstoolsinfo/ecapro.exe", "ecapro", "directx", 2, cancelled.Token));
            }
        }
    }
}
