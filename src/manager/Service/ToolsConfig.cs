/*
 * Reads the "App:Tools" list from configuration once, at construction, and turns each entry into a
 * Tool. The Tools property then exposes that fixed list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.Configuration;
using Calabash.UI.Common;
using manager.Common;
using Microsoft.Extensions.DependencyInjection;
using manager.Abstract;
using Calabash.Common;
using manager.View;

namespace manager.Service
{
    [Inject(LifetimeType.Singleton)]
    public class ToolsConfig : IToolsConfig
    {
        private List<Tool> tools = new List<Tool>();
        public ToolsConfig(IConfiguration config)
        {
            //初始化appsetting.json下的Tools
            var tools = config.GetSection("App:Tools").Get<List<ToolObject>>(option => {
                option.BindNonPublicProperties = true; 
                option.BindPropertiesWithAttribute = true;
            });

            // A missing section binds to null, which leaves the list empty instead of failing.
            if (tools != null)
            {
                tools.ForEach(x =>
                {
                    //双引号"..."前带一个$符，就变成了字符串模板
                    this.tools.Add(new Tool(x.Name, $"../images/{x.Icon}", x.Text, x.Regist, x.Type));
                });
            }
        }
        public IEnumerable<ITool> Tools
        {
            get
            {
                // Returns the stored list itself, filled only once in the constructor.
                return this.tools;
            }
        }
    }

    public class ToolObject
    {
        public string Name;
        public string Icon;
        public string Text;
        public string Regist;
        public int Type;
    }
}
