using Soltelin.Common.Generate.HTML;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Soltelin.Common.Generate.Processors
{
    public static class ConsolidateVariablesHelper
    {
        private static Regex propertyExpression = new Regex(@"\$\{(.*?)(?:[:](.*?)){0,1}\}",RegexOptions.Compiled);

        public static String ConsolidateString(this String value, IDictionary<String, dynamic> defines)
        {
            if (!value.Contains("${")) { return value; }
            var done = false;
            while (!done) {
                var match = propertyExpression.Match(value);
                if (match.Success)
                {
                    var subSearch = match.Groups[1].Value;
                    try
                    {
                        dynamic property = DottedFieldMapper.Get(subSearch, defines);
                        value = value.Splice(match.Groups[0].Index, match.Groups[0].Length, (String)(property ?? "").ToString());
                    }
                    catch (FieldNotFoundException failure)
                    {
                        if (match.Groups[2].Success)
                        {
                            var defaultValue = match.Groups[2].Value;
                            value = value.Splice(match.Groups[0].Index, match.Groups[0].Length, defaultValue);
                        }
                        else
                        {
                            throw failure;
                        }
                    }
                }
                else
                {
                    done = true;
                }
            }
            return value;
        }
    }

    public enum LogLevelEnum
    {
        none,
        debug,
        info,
        warn,
        error
    }

    public class LogEntry
    {
        public LogLevelEnum Level { get; set; }
        public TraversablePath Root { get; set; }
        public TraversablePath Path { get; set; }
        public String Message { get; set; }
        public override string ToString()
        {
            if (Root != null)
            {
                return $"{Level}\t{Root} at {Path}\t{Message}";
            }
            else
            {
                return $"{Level}\t{Path}\t{Message}";
            }
        }
    }

    public class ProcessorContext
    {
        private ProcessorEngine engine;
        private Loaders.ILoader loader;
        private IDictionary<TraversablePath, PageContext> documentContent = new Dictionary<TraversablePath, PageContext>();
        private IDictionary<String, dynamic> definitions = new Dictionary<String, dynamic>();
        private HashSet<TraversablePath> resources = new HashSet<TraversablePath>();
        private IList<LogEntry> logs = new List<LogEntry>();
        public ProcessorContext(ProcessorEngine engine, Loaders.ILoader loader = null)
        {
            this.engine = engine;
            this.loader = loader;
            DefineGlobal("null", null);
        }

        public ProcessorEngine Engine { get => engine; }
        public Loaders.ILoader Loader { get => loader;  }
        public IDictionary<TraversablePath, PageContext> Documents { get => documentContent; }
        public IEnumerable<TraversablePath> Resources { get => resources; }
        public ProcessorFactory Factory { get; set; }        
        public IList<LogEntry> Logs { get => logs; }
        public void DefineGlobal(String name, dynamic value)
        {
            definitions[name] = value;
        }

        public void AddPage(TraversablePath name, PageContext page)
        {
            documentContent[name] = page;
        }
  
        public void AddResource(TraversablePath path)
        {
            if (!resources.Contains(path))
            {
                resources.Add(path);
            }
        }

        public IDictionary<String, dynamic> Defines { get => definitions;  }

        public dynamic GetGlobal(String name)
        {
            if (!definitions.ContainsKey(name)) { return ""; }
            return definitions[name];
        }

        public void Log(LogLevelEnum level, TraversablePath path, String msg, TraversablePath root)
        {
            logs.Add(new LogEntry() { Level = level, Path = path, Message = msg, Root = root });
        }

        public void Error(TraversablePath path, String msg, TraversablePath root)
        {
            Log(LogLevelEnum.error, path, msg, root);
        }

        public void Warn(TraversablePath path, String msg, TraversablePath root)
        {
            Log(LogLevelEnum.warn, path, msg, root);
        }

        public void Debug(TraversablePath path, String msg, TraversablePath root)
        {
            Log(LogLevelEnum.debug, path, msg, root);
        }

        public void Info(TraversablePath path, String msg, TraversablePath root)
        {
            Log(LogLevelEnum.info, path, msg, root);
        }

        public void None(TraversablePath path, String msg, TraversablePath root)
        {
            Log(LogLevelEnum.none, path, msg, root);
        }

    }

    public class PageContext
    {
        private IDictionary<String, dynamic> definitions;
        private ProcessorContext context;
        private PageContext parentContext;
        private Stack<TraversablePath> path;
        private IDictionary<String, IList<PageContext>> sectionContent = new Dictionary<String, IList<PageContext>>();
        private IDictionary<String, PageContext> components = new Dictionary<String, PageContext>();
        private List<HTMLElement> documentContent = new List<HTMLElement>();

        private IDictionary<String, Stack<SubContextValue>> subContexts = new Dictionary<string, Stack<SubContextValue>>();

        public Boolean ProcessDefinitions { get; set; } = true;

        public PageContext(TraversablePath path,ProcessorContext context)
        {
            this.context = context;
            this.path = new Stack<TraversablePath>();
            this.path.Push(path);
            definitions = new ConsolidatedDictionary<String, dynamic>(context.Defines);
            parentContext = null;
        }

        public PageContext(PageContext parent, ProcessorContext context)
        {
            this.context = context;
            this.path = new Stack<TraversablePath>();
            this.PushPath(parent.Path);
            definitions = new ConsolidatedDictionary<String, dynamic>(parent.Defines);
            parentContext = parent;
        }

        public void StartScope()
        {
            definitions = new ConsolidatedDictionary<String, dynamic>(definitions);
        }
        public void EndScope()
        {
            if (!(definitions is ConsolidatedDictionary<String, dynamic>)) { throw new Exception("Definitions are not stored in a consolidated dictionary, can not unwrap the scope."); }
            if ((definitions as ConsolidatedDictionary<String, dynamic>).InnerDictionary==null){ throw new Exception("Definitions are not sub-scoped, can not unwrap the scope."); }
            definitions = (definitions as ConsolidatedDictionary<String, dynamic>).InnerDictionary;
        }

        public List<HTMLElement> Content { get => documentContent; }
        public HTMLDocument ContentAsDocument { get => documentContent.Any() ? new HTMLDocument(documentContent) : null; }

        public IDictionary<String, IList<PageContext>> Sections { get => sectionContent; }

        public IDictionary<String, PageContext> Components { get => components; }

        public TraversablePath Path { get => path.Peek(); }

        public TraversablePath RootPath
        {
            get
            {
                if (parentContext != null)
                {
                    return parentContext.RootPath;
                }
                else {
                    return path.Last();
                }
            }
        }

        public void PushPath(TraversablePath path)
        {
            this.path.Push(path);
        }
        public TraversablePath PopPath()
        {
            return this.path.Pop();
        }

        public SubContextValue SubContext(String key)
        {
            if (!subContexts.ContainsKey(key)) { return null; }
            return subContexts[key].Peek();
        }
        public SubContextValue SetSubcontext(String key, dynamic subContext, HTMLElement element)
        {
            if (!subContexts.ContainsKey(key))
            {
                subContexts[key] = new Stack<SubContextValue>();
            }
            var subContextValue = new SubContextValue() { Value = subContext, Element = element };
            subContexts[key].Push(subContextValue);
            return subContextValue;
        }
        public SubContextValue ReleaseSubcontext(String key)
        {
            if (!subContexts.ContainsKey(key)) { return null; }
            var result = subContexts[key].Pop();
            if (subContexts[key].Count == 0)
            {
                subContexts.Remove(key);
            }
            return result;
        }
        
        public PageContext Component(String name)
        {
            if (Components.ContainsKey(name)) { return components[name]; }
            if (parentContext!=null) { return parentContext.Component(name); }
            return null;
        }

        public IList<PageContext> AllSections(String name)
        {
            var result = new List<PageContext>();
            if (sectionContent.ContainsKey(name)) { result.AddRange(sectionContent[name]); }
            foreach(var r in sectionContent.Values.SelectMany(r => r).ToList())
            {
                var r2 = r.AllSections(name);
                if (r2 != null) { result.AddRange(r2); }
            }
            foreach (var r in components.Values.ToList())
            {
                var r2 = r.AllSections(name);
                if (r2 != null) { result.AddRange(r2); }
            }
            return result;
        }

        public HTMLElement Append(HTMLElement element, HTMLElement parent, Boolean consolidate=true)
        {
            var newElement = new HTMLElement(element);
            
            if (parent == null)
            {
                documentContent.Add(element);
            }
            else
            {
                parent.Add(element);
            }
            if (consolidate)
            {
                ConsolidateVariables(element, this.Defines);
            }

            return newElement;
        }
        public HTMLText Append(HTMLText text, HTMLElement parent)
        {
            var newText = new HTMLText(text);
            ConsolidateVariables(newText, this.Defines);
            parent.Add(newText);
            return newText;
        }
        public HTMLCData Append(HTMLCData text, HTMLElement parent)
        {
            var newText = new HTMLCData(text);
            ConsolidateVariables(newText, this.Defines);
            parent.Add(newText);
            return newText;
        }

        public IList<PageContext> this[String sectionName] { get => sectionContent[sectionName];  }

        public void AddToSection(String sectionName, PageContext context)
        {
            if (!sectionContent.ContainsKey(sectionName)||(sectionContent[sectionName]==null)) { sectionContent[sectionName] = new List<PageContext>(); }
            sectionContent[sectionName].Add(context);
        }
        public void AddToComponents(String componentName, PageContext context)
        {
            if (components.ContainsKey(componentName))
            {
                throw new Exception("Two components may not use the same name "+componentName+".");
            }
            components[componentName] = context;
        }
        public void DefineLocal(String name, dynamic value)
        {
            definitions[name] = value;
        }
        public IDictionary<String, dynamic> Defines { get => definitions; }

        private void ConsolidateVariables(HTMLContainer node, IDictionary<String, dynamic> defines)
        {
            if (!ProcessDefinitions) { return; }
            if (node is HTMLElement)
            {
                foreach (var attribute in (node as HTMLElement).Attributes())
                {
                    String newAttribute = attribute.Value.ConsolidateString(defines);
                    attribute.SetValue(newAttribute);
                }
            }
            if (node is HTMLText)
            {
                var hTMLText = (node as HTMLText);
                String newText = hTMLText.Value.ConsolidateString(defines);
                hTMLText.Value = newText;
            }
            if (node is HTMLCData)
            {
                var hTMLCData = (node as HTMLCData);
                String newText = hTMLCData.Value.ConsolidateString(defines);
                hTMLCData.Value = newText;
            }
        }

        public dynamic GetLocal(String name)
        {
            if (!definitions.ContainsKey(name)) { return ""; }
            return definitions[name];
        }
        public dynamic GetGlobal(String name)
        {
            return context.GetGlobal(name);
        }
    }

}
