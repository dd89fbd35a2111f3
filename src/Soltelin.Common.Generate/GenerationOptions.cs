/*
 * Holds the settings for one generation run. Sources names the JSON file, relative to Root, and is
 * "sources.json" by default. FindLoader fills Path, PublishPath and Version from that file only
 * while they are null, and merges the rule and resource lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Soltelin.Common.Generate.Loaders;
using Soltelin.Common.Generate.Processors;

namespace Soltelin.Common.Generate
{
    public class GenerationOptions
    {
        public String Sources { get; set; } = "sources.json";
        /* Alternative options to sources file. Makes it easier to produce sources programmatically. */
        public IEnumerable<String> Paths { get; set; }
        public String Path { get; set; }
        public IEnumerable<String> Defines { get; set; }
        public String PublishPath { get; set; }
        public IEnumerable<String> TranformationRules { get; set; }
        public IEnumerable<String> ResourceRules { get; set; }
        public bool Verbose { get; set; }
        public String Version { get; set; }
        public IEnumerable<String> Resources { get; set; }
        public Boolean MapFiles { get; set; }
        /// <summary>
        /// If null, Generate sets it to the current directory.
        /// </summary>
        public String Root { get; set; }
    }
}
