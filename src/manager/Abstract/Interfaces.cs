/*
 * Contracts that the manager's services and view models are written against. The main view model
 * takes tools from IToolsConfig and looks up each tool's link in IManagerService by the tool's
 * name. It hands that link to IDownloadService and then starts the saved file. The window
 * contracts extend IOwnerWindow and expose the settable values of view models that are bound to
 * dialog windows.
 */
using Calabash.UI;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace manager.Abstract
{
    /// <summary>Links read from the link server, by key.</summary>
    public interface IManagerService
    {
        /// <summary>
        /// Keyed by ITool.Name. Main treats a missing key and an empty value alike, as a link that
        /// is not available yet.
        /// </summary>
        IDictionary<string, string> ToolsInfo { get; }
        IDictionary<string, string> OBSInfo { get; }
        IDictionary<string, string> ADInfo { get; }
        IDictionary<string, string> VersionInfo { get; }
    }

    public interface IToolsConfig
    {
        IEnumerable<ITool> Tools { get; }
    }

    public interface ITool
    {
        /// <summary>
        /// Serves both as the key into ToolsInfo and as the product name passed with download
        /// progress.
        /// </summary>
        string Name { get; }
        string Icon { get; }
        /// <summary>
        /// The label that Main puts in front of its failure message.
        /// </summary>
        string Text { get; }
        string Regist { get; }
        /// <summary>
        /// Main and DownloadService compare this with 3 only, so every other value is handled the
        /// same way.
        /// </summary>
        int Type { get; }
    }

    public interface IMessageHelper
    {
        MessageBoxResult ShowMessage(Window owner, string content, string title = "提示");
        MessageBoxResult ShowQuestion(Window owner, string content, string title = "提示");
    }

    public interface IMessageBox : IOwnerWindow
    {
        string Content { get; set; }
        string Title { get; set; }
        /// <summary>
        /// Only the value 1 makes the message box view model show its Cancel button.
        /// </summary>
        int Mode { get; set; }
    }

    public interface IDownloadWindow : IOwnerWindow
    {
        string ProductName { get; set; }
    }

    public interface IFixWindow : IOwnerWindow
    {
    }

    public interface IAppConfig
    {
        string QQ { get; }
    }

    public interface IDownloadService
    {
        /// <summary>
        /// The folder that DownloadFile, Extract7z and Main's StartTool all build their paths from.
        /// </summary>
        string SaveFilePath { get; }
        /// <summary>Saves the file as fileName.7z for type 3 and fileName.exe otherwise.</summary>
        bool DownloadFile(string url, string fileName, string productName, int type, CancellationToken token);
        /// <summary>Extracts fileDir.7z in SaveFilePath into the folder fileDir.</summary>
        bool Extract7z(string fileDir);
        /// <summary>
        /// Lists the files in every subfolder as well as the top folder.
        /// </summary>
        IEnumerable<FileInfo> ListAllFiles(string path);
    }
}
