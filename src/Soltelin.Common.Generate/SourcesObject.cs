using System;
using System.Collections.Generic;

namespace Soltelin.Common.Generate
{
    public class SourcesObject
    {
        public IDictionary<String, String> Sources { get; set; }
        public String Version { get; set; }
        public String[] ResourceRules { get; set; }
        public String[] PageRules { get; set; }
        public String PublishPath { get; set; }
        public String Path { get; set; }
        public IDictionary<String, String> Overrides { get; set; }
        public IEnumerable<String> Resources { get; set; }
        public IEnumerable<IndexOptions> Indexes { get; set; }
        /// <summary>
        /// Used as a format string, the default "{0}" returns its argument unchanged, e.g. "a/b"
        /// stays "a/b".
        /// </summary>
        public string UrlPath { get; set; } = "{0}";
        /// <summary>
        /// The default matches a whole single-line title and captures all of it as group 1; a title
        /// containing a newline does not match.
        /// </summary>
        public string TitleFilter { get; set; } = @"^(.*)$";
        public string NoDescriptionProvided { get; set; }
        /// <summary>
        /// Null unless supplied; no optimizer settings object is created by default.
        /// </summary>
        public OptimizerOptions Optimizer { get; set; }
    }
}
