/*
 * Holds web host settings that Newtonsoft.Json reads from websettings.json in the current working
 * directory. The constructors preset an empty URL list, so a file that omits these sections still
 * yields non-null objects.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace Soltelin.Common.StartUp.Settings
{
    public class WebSettings
    {
        public WebHostBuilderSettings WebHostBuilderSettings { get; set; }

        public WebSettings()
        {
            WebHostBuilderSettings = new WebHostBuilderSettings();
        }

        public static WebSettings Load()
        {
            return JsonConvert.DeserializeObject<WebSettings>(new StreamReader(File.OpenRead(Path.Combine(Directory.GetCurrentDirectory(), @"websettings.json"))).ReadToEnd());
        }
    }

    public class WebHostBuilderSettings
    {
        public ICollection<string> UseUrls { get; set; }

        public WebHostBuilderSettings()
        {
            UseUrls = new List<string>();
        }
    }
}
