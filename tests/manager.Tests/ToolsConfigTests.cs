/*
 * Checks that ToolsConfig turns the indexed App:Tools entries of a configuration into tool objects
 * in index order, and that a configuration without that section yields an empty list.
 */
using manager.Service;
using Microsoft.Extensions.Configuration;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace manager.Tests
{
    public class ToolsConfigTests
    {
        [Fact]
        public void ListsEveryConfiguredToolAndNoneWithoutTheSection()
        {
            // The numeric segments 0 and 1 make the binder read these keys as a two-element array.
            var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["App:Tools:0:Name"] = "obsDetect",
                ["App:Tools:0:Icon"] = "obsDetect.png",
                ["App:Tools:0:Text"] = "OBS检测",
                ["App:Tools:0:Regist"] = "ObsDetect",
                ["App:Tools:0:Type"] = "2",
                ["App:Tools:1:Name"] = "speedTest",
                ["App:Tools:1:Icon"] = "speedTest.png",
                ["App:Tools:1:Text"] = "网络测速",
                ["App:Tools:1:Regist"] = "SpeedTest",
                ["App:Tools:1:Type"] = "3",
            }).Build();

            var tools = new ToolsConfig(config).Tools.ToList();

            Assert.Equal(2, tools.Count);
            // Icon comes back prefixed with "../images/", and Type is compared through ToString,
            // so "2" must round-trip as 2.
            Assert.Equal(new[] { "obsDetect", "../images/obsDetect.png", "OBS检测", "ObsDetect", "2" },
                new[] { tools[0].Name, tools[0].Icon, tools[0].Text, tools[0].Regist, tools[0].Type.ToString() });
            Assert.Equal(new[] { "speedTest", "../images/speedTest.png", "网络测速", "SpeedTest", "3" },
                new[] { tools[1].Name, tools[1].Icon, tools[1].Text, tools[1].Regist, tools[1].Type.ToString() });

            // A configuration without the App:Tools section must give an empty sequence rather
            // than null or an exception.
            Assert.Empty(new ToolsConfig(new ConfigurationBuilder().Build()).Tools);
        }
    }
}
