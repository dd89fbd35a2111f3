/*
 * Holds the state shared by one processing run: the engine and loader, the factory that picks
 * processors, pages keyed by path, global definitions, referenced resources and a log. Processors
 * get it alongside a per-page context. Processors such as imports and recursive skips look up
 * Factory here on each call, so swapping it changes which processor set later Find calls use.
 */
using RadZen.Common.TemplateService.Evaluator;
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Loaders;
using RadZen.Common.TemplateService.Processors.Definition;
using RadZen.Common.TemplateService.Processors.Renderer;
using RadZen.Common.TemplateService.Processors.Traversal;
using RadZen.Common.TemplateService.Processors.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RadZen.Common.TemplateService.Processors
{
    public class ProcessorContext
    {
        private ProcessorEngine engine;
        private ILoader loader;
        private IDictionary<TraversablePath, PageContext> documentContent = new Dictionary<TraversablePath, PageContext>();
        private IDictionary<string, object> definitions = new Dictionary<string, object>();
        private HashSet<TraversablePath> resources = new HashSet<TraversablePath>();
        private IList<LogEntry> logs = new List<LogEntry>();

        public ProcessorContext(ProcessorEngine engine, ILoader loader = null)
        {
            this.engine = engine;
            this.loader = loader;
            // Defines "null" as a global whose value is null, so that name yields null rather than
            // the empty-string fallback of GetGlobal.
            this.DefineGlobal("null", null);
        }

        public ProcessorEngine Engine
        {
            get { return this.engine; }
        }

        public ILoader Loader
        {
            get { return this.loader; }
        }

        public IDictionary<TraversablePath, PageContext> Documents
        {
            get { return this.documentContent; }
        }

        public IEnumerable<TraversablePath> Resources
        {
            get { return this.resources; }
        }


        /// <summary>
        /// Must be set before processing, because imports and recursive skips call Find on it.
        /// </summary>
        public ProcessorFactory Factory { get; set; }

        public IList<LogEntry> Logs
        {
            get { return logs; }
        }



        public void DefineGlobal(string name, object value)
        {
            this.definitions[name] = value;
        }

        public void AddPage(TraversablePath name, PageContext page)
        {
            // A later page with the same path replaces the earlier entry.
            this.documentContent[name] = page;
        }

        public void AddResource(TraversablePath path)
        {
            // A path added more than once is kept only once.
            if (!resources.Contains(path))
            {
                resources.Add(path);
            }
        }

        /// <summary>
        /// Returns the live dictionary, so writes through it change the globals themselves;
        /// ImportProcessor reads it to fill in variables.
        /// </summary>
        public IDictionary<string, object> Defines
        {
            get { return this.definitions; }
        }

        public object GetGlobal(string name)
        {
            // A missing name yields an empty string rather than null or an exception, so an
            // unknown global and one defined as "" look the same.
            if (!this.definitions.ContainsKey(name))
            {
                return "";
            }

            return this.definitions[name];
        }

        public void Log(LogLevelEnum level, TraversablePath path, string msg, TraversablePath root)
        {
            // Entries are only collected in order; logging at any level, error included, neither
            // throws nor stops processing.
            this.logs.Add(new LogEntry { Level = level, Path = path, Message = msg, Root = root });
        }

        public void Error(TraversablePath path, string msg, TraversablePath root)
        {
            this.Log(LogLevelEnum.error, path, msg, root);
        }


        public void Warn(TraversablePath path, string msg, TraversablePath root)
        {
            this.Log(LogLevelEnum.warn, path, msg, root);
        }

        public void Debug(TraversablePath path, string msg, TraversablePath root)
        {
            this.Log(LogLevelEnum.debug, path, msg, root);
        }

        public void Info(TraversablePath path, string msg, TraversablePath root)
        {
            this.Log(LogLevelEnum.info, path, msg, root);
        }

        public void None(TraversablePath path, string msg, TraversablePath root)
        {
            this.Log(LogLevelEnum.none, path, msg, root);
        }

    }
}
