/*
 * Runs one site generation. FindLoader reads the sources JSON under Root, or the Paths list if
 * that file is missing, and builds the loader. Key=value defines become a dictionary, and
 * ProcessorEngine processes the start path with both. Logs and processed pages are printed, and
 * when a publish path is known the result is published and then optimized in that folder.
 * FindLoader must run first: it fills the shared sources field and may fill Path, PublishPath,
 * Version and the rule lists that later steps read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Soltelin.Common.Generate.Loaders;
using Soltelin.Common.Generate.Processors;

namespace Soltelin.Common.Generate
{
    public class GenerationHandler
    {
        /// <summary>
        /// Reads from and writes back to the caller's options object, because FindLoader fills its
        /// unset values from the sources file.
        /// </summary>
        private GenerationOptions generateOptions;
        /// <summary>
        /// Stays null unless FindLoader found a sources file. It is later handed to the publisher
        /// and the optimizer.
        /// </summary>
        private SourcesObject sources;
        public GenerationHandler(GenerationOptions generateOptions)
        {
            this.generateOptions = generateOptions;
        }

        public async Task Generate()
        {
            if (generateOptions.Root == null)
            {
                generateOptions.Root = Directory.GetCurrentDirectory();
            }
            Console.WriteLine(generateOptions.Root);
            DateTime startTime = DateTime.Now;
            // Called before the defines are parsed and before Path is read, because it may copy
            // Path and PublishPath from the sources file into the options.
            ILoader loader = FindLoader();

            IDictionary<String, Object> definitions = new Dictionary<String, Object>();

            if (generateOptions?.Defines != null && generateOptions.Defines.Any())
            {
                foreach (String define in generateOptions.Defines)
                {
                    // The lazy key group splits at the first '=', so "title=a=b" gives key "title"
                    // and value "a=b". Entries without '=' are skipped.
                    Match match = Regex.Match(define, "^(.*?)=(.*)$");
                    if (match.Success)
                    {
                        String key = match.Groups[1].Value;
                        dynamic value = match.Groups[2].Value;

                        // A value that names an existing file is replaced by that file's text.
                        if (System.IO.File.Exists(value))
                        {
                            value = File.ReadAllText(value);
                        }
                        // Text that starts with '{' and ends with '}' becomes a parsed JSON
                        // object. Singleline lets it span several lines.
                        if (value is String && Regex.IsMatch(value, "^{.*}$", RegexOptions.Singleline))
                        {
                            value = JsonConvert.DeserializeObject(value);
                        }
                        // Add throws if two defines use the same key.
                        definitions.Add(key, value);
                    }
                }
            }

            ProcessorContext result = await Process(loader, generateOptions.Path, definitions);

            // Logs may be null, so it is checked before it is enumerated.
            if (result.Logs != null && result.Logs.Any())
            {
                Console.WriteLine("Log:");
                foreach (LogEntry entry in result.Logs)
                {
                    Console.WriteLine(entry.ToString());
                }
            }

            Console.WriteLine("Pages Processed:");
            foreach (KeyValuePair<TraversablePath, PageContext> doc in result.Documents)
            {
                Console.WriteLine(doc.Key.Path);
                // Page content is printed only in verbose mode.
                if (generateOptions.Verbose)
                {
                    if (doc.Value.Content != null)
                    {
                        Console.WriteLine(doc.Value.ContentAsDocument.ToString());
                    }
                    else
                    {
                        Console.WriteLine("Page did not contain any content.");
                    }
                }
            }
            // Elapsed times are printed as milliseconds.
            Console.WriteLine(String.Format("Generation took {0}", (DateTime.Now - startTime).TotalMilliseconds));

            // PublishPath can come from the command options or, when those leave it unset, from
            // the sources file.
            if (generateOptions.PublishPath != null)
            {
                startTime = DateTime.Now;

                // The same file system loader is the publish target and then the optimizer's
                // input, so optimizing works on the files that were just published.
                FileSystemLoader storageLoader = new FileSystemLoader(generateOptions.PublishPath);

                Publisher.SitePublisher publisher = new Publisher.SitePublisher(result, loader, storageLoader, generateOptions, sources);
                await publisher.Publish();
                Console.WriteLine(String.Format("Publishing took {0}", (DateTime.Now - startTime).TotalMilliseconds));

                startTime = DateTime.Now;
                Soltelin.Generate.Optimizer.SiteOptimizer optimizer = new Soltelin.Generate.Optimizer.SiteOptimizer(storageLoader, generateOptions, sources);
                await optimizer.Optimize();
                Console.WriteLine(String.Format("Optimization took {0}", (DateTime.Now - startTime).TotalMilliseconds));
            }
        }

        public ILoader FindLoader()
        {
            HybridLoader hybridLoader = new HybridLoader(null);
            ILoader loader = hybridLoader;

            // Path.Combine returns Sources unchanged when it is an absolute path.
            String sourcesPath = Path.Combine(generateOptions.Root, generateOptions.Sources);
            if (File.Exists(sourcesPath))
            {
                Console.WriteLine("Using " + sourcesPath);
                sources = JsonConvert.DeserializeObject<SourcesObject>(File.ReadAllText(sourcesPath));

                // Every named source becomes a child loader of the hybrid loader.
                ConfigurePaths(hybridLoader, sources.Sources, generateOptions.Root);
                // Single values from the file fill only options that are still null, so values
                // given directly win. Collections are merged with Union instead, which drops
                // duplicates and lists the options' entries first.
                if (sources.Version != null && generateOptions.Version == null)
                {
                    generateOptions.Version = sources.Version;
                }
                if (sources.ResourceRules != null)
                {
                    if (generateOptions.ResourceRules == null)
                    {
                        generateOptions.ResourceRules = sources.ResourceRules;
                    }
                    else
                    {
                        generateOptions.ResourceRules = generateOptions.ResourceRules.Union(sources.ResourceRules);
                    }
                }
                if (sources.PageRules != null)
                {
                    if (generateOptions.TranformationRules == null)
                    {
                        generateOptions.TranformationRules = sources.PageRules;
                    }
                    else
                    {
                        generateOptions.TranformationRules = generateOptions.TranformationRules.Union(sources.PageRules);
                    }
                }
                if (sources.PublishPath != null && generateOptions.PublishPath == null)
                {
                    generateOptions.PublishPath = sources.PublishPath;
                }
                if (sources.Path != null && generateOptions.Path == null)
                {
                    generateOptions.Path = sources.Path;
                }

                if (sources.Resources != null)
                {
                    if (generateOptions.Resources == null)
                    {
                        generateOptions.Resources = sources.Resources;
                    }
                    else
                    {
                        generateOptions.Resources = generateOptions.Resources.Union(sources.Resources);
                    }
                }

                // Overrides wrap the hybrid loader, and that wrapper, not the hybrid loader,
                // becomes the returned loader.
                if (sources.Overrides != null && sources.Overrides.Any())
                {
                    OverrideLoader overrideLoader = new OverrideLoader(hybridLoader);
                    foreach (var sourceOverride in sources.Overrides)
                    {
                        overrideLoader.Override(new TraversablePath(sourceOverride.Key), new TraversablePath(sourceOverride.Value));
                    }

                    loader = overrideLoader;
                }
            }
            else
            {
                Dictionary<String, String> paths = new Dictionary<string, string>();
                foreach (String arg in generateOptions.Paths)
                {
                    String key = "local";
                    String source = null;
                    String[] data = arg.Split('@', StringSplitOptions.RemoveEmptyEntries);
                    if (data.Length == 2)
                    {
                        key = data[0];
                        source = data[1];
                    }
                    else if (data.Length == 1)
                    {
                        source = data[0];
                    }
                    paths[key] = source;
                }
                ConfigurePaths(hybridLoader, paths, generateOptions.Root);
            }

            return loader;
        }

        private static Regex uriExpression = new Regex("^(.*?)://(.*)$", RegexOptions.Compiled);
        private static void ConfigurePaths(HybridLoader loader, IDictionary<String, String> paths, String rootPath)
        {
            foreach (String loaderName in paths.Keys)
            {
                String value = paths[loaderName];
                Match match = uriExpression.Match(value);
                if (match.Success)
                {
                    String handler = match.Groups[1].Value;
                    String path = match.Groups[2].Value;
                    Console.WriteLine(value);
                    switch (handler)
                    {
                        case "file":
                            if (path.StartsWith("."))
                            {
                                path = Path.Combine(rootPath, path);
                            }
                            loader.Define(loaderName, new FileSystemLoader(path));
                            break;
                        case "github":
                            loader.Define(loaderName, new GitHubLoader(path));
                            break;
                        case "s3":
                            // S3 sources always use the host "s3.amazonaws.com".
                            loader.Define(loaderName, new AWSS3Loader(path, "s3.amazonaws.com"));
                            break;
                        default:
                            Console.WriteLine("warn\t" + value + "\tNo loader is capable of processing " + handler + ", ignoring.");
                            break;
                    }
                }
                else
                {
                    Console.WriteLine("warn\t" + value + "\tPath is not a valid URI, it is ignored.");
                }
            }
        }

        /// <summary>
        /// Turns the path string into a TraversablePath and uses a new ProcessorEngine for every
        /// call, so nothing is carried over between calls.
        /// </summary>
        public async Task<ProcessorContext> Process(ILoader loader, String path, IDictionary<String, Object> definitions)
        {
            TraversablePath traversable = TraversablePath.From(path);

            ProcessorEngine processorEngine = new ProcessorEngine();
            return await processorEngine.Process(loader, definitions, traversable);


        }
    }
}
