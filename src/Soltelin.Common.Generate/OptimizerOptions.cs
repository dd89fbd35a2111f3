/*
 * Holds the switches for minifying, consolidating and embedding CSS and JavaScript.
 * ConsolidateUsing defaults to "SHA1" and ConsolidatePath to "/cons". An instance arrives as the
 * Optimizer member of the sources file.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Soltelin.Common.Generate.Loaders;
using Soltelin.Common.Generate.Processors;

namespace Soltelin.Common.Generate
{
    public class OptimizerOptions
    {
        public bool MinifyCSS { get; set; }
        public bool MinifyJS { get; set; }
        public bool ConsolidateCSS { get; set; }
        public bool ConsolidateJS { get; set; }
        public string ConsolidateUsing { get; set; } = "SHA1";
        public string ConsolidatePath { get; set; } = "/cons";
        public bool EmbedCSS { get; set; }
        public int MaxEmbedCharacters { get; set; }
        public IEnumerable<String> Exclusions { get; set; }
    }
}
