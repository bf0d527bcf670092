/*
 * Fetches a JSON configuration document once, in the background, from the URL in the
 * "App:ConfigUrl" setting. Selected string values from it are copied into four dictionaries,
 * exposed through getter-only properties: tool links, OBS and runtime links, advertisement text,
 * and update information. The constructor starts the fetch and returns at once, so the properties
 * can be read before, during or after filling, and readers see whatever keys have been added so
 * far. All four stay empty if the request throws or the response is not a success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using manager.Abstract;
using Microsoft.Win32;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using Calabash.Common;
using Newtonsoft.Json.Linq;
using manager.Common;

namespace manager.Service
{
    [Inject(LifetimeType.Singleton)]
    public class ManagerService : IManagerService
    {
        /// <summary>
        /// Concurrent dictionaries let the background task write while other threads read through
        /// the properties. Each key is added once per fetch, and adding an existing key again would
        /// throw.
        /// </summary>
        private IDictionary<string, string> _toolsInfo = new ConcurrentDictionary<string, string>();
        private IDictionary<string, string> _obsInfo = new ConcurrentDictionary<string, string>();
        private IDictionary<string, string> _adInfo = new ConcurrentDictionary<string, string>();
        private IDictionary<string, string> _versionInfo = new ConcurrentDictionary<string, string>();

        private readonly ILogger logger;
        private readonly string configUrl;

        public ManagerService(ILoggerProvider loggerProvider, IConfiguration configuration)
        {
            logger = loggerProvider.GetLogger("ManagerService");
            configUrl = configuration["App:ConfigUrl"];
            // InitConfig only queues work, so construction neither waits on the network nor fails
            // because of it. configUrl must be set first because the queued task reads that field.
            InitConfig();
        }

        //http请求 初始化 config参数
        private void InitConfig()
        {
            // All fetching and parsing runs on a thread-pool thread. The blocking .Result calls
            // hold that thread, not the constructor's caller, until the response and its body
            // arrive.
            Task.Run(() => {
                try
                {
                    var url = configUrl;

                    //这里使用using语句，会对HttpClient进行及时的释放，
                    //从而避免耗尽可用连接。
                    using (HttpClient client = new HttpClient())
                    {

                        //获取响应并等待
                        var response = client.GetAsync(url).Result;
                     

                        // Non-success responses are dropped without logging, leaving every
                        // dictionary empty.
                        if (response.IsSuccessStatusCode)
                        {
                            //数据反序列化 Json
                            JObject _result = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        
                            //获取工具下载链接
                            JObject obsTools = _result["toolsInfo"].Value<JObject>();
                            // Sections are read in a fixed order. If any step throws, the catch
                            // below ends the task, so sections filled before that point keep their
                            // values and later ones stay empty.
                            if (obsTools != null)
                            {
                                string obsDetect = obsTools["obsDetectTools"].Value<string>();
                                string ecapro = obsTools["ecapro"].Value<string>();
                                string danmupro = obsTools["danmupro"].Value<string>();
                                string danmuproFix = obsTools["danmuproFixTools"].Value<string>();
                                string computerAdvice = obsTools["computeradvice"].Value<string>();
                                string speedTest= obsTools["testSpeed"].Value<string>();
                        
                                // Stored keys differ from the JSON names. For example, the JSON
                                // field "computeradvice" is read back as
                                // ToolsInfo["computerAdvice"], and "testSpeed" as
                                // ToolsInfo["speedTest"].
                                _toolsInfo.Add("obsDetect", obsDetect);
                                _toolsInfo.Add("ecapro", ecapro);
                                _toolsInfo.Add("danmupro", danmupro);
                                _toolsInfo.Add("danmuproFix", danmuproFix);
                                _toolsInfo.Add("computerAdvice", computerAdvice);
                                _toolsInfo.Add("speedTest", speedTest);
                            }

                            //获取OBS相关下载链接
                            JObject obsInfo = _result["obsInfo"].Value<JObject>();
                            if (obsInfo != null)
                            {
                                string obs= obsInfo["64obs"].Value<string>();
                                string vc2013_32 = obsInfo["vc2013-32"].Value<string>();
                                string vc2013_64 = obsInfo["vc2013-64"].Value<string>();
                                // The JSON key "vc2015-2022-32" is stored as "vc2015_32", and
                                // "64obs" as "obs", so callers must use the stored names.
                                string vc2015_32 = obsInfo["vc2015-2022-32"].Value<string>();
                                string vc2015_64 = obsInfo["vc2015-2022-64"].Value<string>();
                                string directx = obsInfo["dxFix"].Value<string>();

                                _obsInfo.Add("obs", obs);
                                _obsInfo.Add("vc2013_32", vc2013_32);
                                _obsInfo.Add("vc2013_64", vc2013_64);
                                _obsInfo.Add("vc2015_32", vc2015_32);
                                _obsInfo.Add("vc2015_64", vc2015_64);
                                _obsInfo.Add("directx", directx);
                            }

                            //获取TorsaVia下载链接
                            JObject torsaViaDL = _result["torsavia"].Value<JObject>();
                            if (torsaViaDL != null)
                            {
                                string torsavia_32 = torsaViaDL["32"].Value<string>();
                                string torsavia_64 = torsaViaDL["64"].Value<string>();

                                // The two torsavia links go into the same dictionary as the OBS
                                // links, so OBSInfo holds eight keys after a full fetch.
                                _obsInfo.Add("torsavia_32", torsavia_32);
                                _obsInfo.Add("torsavia_64", torsavia_64);
                            }

                            //获取广告相关信息（title， desc， pic）
                            JObject adInfo = _result["AD"].Value<JObject>();
                            if (adInfo != null)
                            {
                                string title = adInfo["Title"].Value<string>();
                                string desc = adInfo["Description"].Value<string>();
                                string pic = adInfo["Pic"].Value<string>();
                                _adInfo.Add("title", title);
                                _adInfo.Add("desc", desc);
                                _adInfo.Add("pic", pic);
                            }

                            //获取程序更新信息（是否强制更新， 程序版本， url）
                            JObject versionInfo = _result["Version"].Value<JObject>();
                            if (versionInfo != null)
                            {
                                // isForceUpdate is stored as a string under "update" without
                                // conversion, so callers must parse it themselves.
                                string update = versionInfo["isForceUpdate"].Value<string>();
                                string version = versionInfo["versionCode"].Value<string>();
                                string durl = versionInfo["downloadurl"].Value<string>();
                                _versionInfo.Add("update", update);
                                _versionInfo.Add("code", version);
                                _versionInfo.Add("url", durl);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged and nothing is rethrown, so callers can see a
                    // failure only as missing keys.
                    logger.Error("InitConfig Exception：" + ex.Message);
                }
            });
        }


        #region 属性
        /// <summary>
        /// Each property returns the live dictionary itself, not a copy. Callers therefore see
        /// later additions from the background task and can also change the shared contents through
        /// IDictionary.
        /// </summary>
        public IDictionary<string, string> ToolsInfo
        {
            get
            {
                return _toolsInfo;
            }
        }

        public IDictionary<string, string> OBSInfo
        {
            get
            {
                return _obsInfo;
            }
        }

        public IDictionary<string, string> ADInfo
        {
            get
            {
                return _adInfo;
            }
        }

        public IDictionary<string, string> VersionInfo
        {
            get
            {
                return _versionInfo;
            }
        }

        #endregion
    }
}
