/*
 * Serves template definitions from configured options and renders them to HTML documents.
 * Definitions and formats are matched by case-insensitive name. Each definition's repository
 * settings, falling back to the global ones, select a loader that is built once and kept in the
 * memory cache under its type, store and endpoint. The constructor resolves a loader for every
 * definition up front, so an unsupported repository type fails at startup. RenderTemplate resolves
 * definition and format, fetches the loader, and runs a ProcessorEngine from the format's path
 * with the caller's model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RadZen.Common.TemplateService.OptionsModels;
using Microsoft.Extensions.Options;
using System.Net.Http;
using RadZen.Common.TemplateService.Processors;
using RadZen.Common.TemplateService.HTML;
using RadZen.Common.TemplateService.Loaders;
using Microsoft.Extensions.Caching.Memory;

namespace RadZen.Common.TemplateService
{
    public class TemplatesService : ITemplatesService
    {
        private readonly ILogger logger;
        private readonly TemplateDefinitionsOptions options;
        private readonly IMemoryCache cache;
        protected readonly IHttpClientFactory httpClientFactory;

        public TemplatesService(ILogger<TemplatesService> logger, IMemoryCache cache, IHttpClientFactory httpClientFactory, IOptions<TemplateDefinitionsOptions> templateOptions)
        {
            this.logger = logger;
            this.cache = cache;
            this.httpClientFactory = httpClientFactory;
            this.options = templateOptions.Value;

            logger.LogDebug("Template Service initialising. Caching loaders.");

            // Cache entries still expire after the sliding period and are then rebuilt on demand
            // by GetLoader.
            foreach(var def in options.Definitions)
            {
                GetLoader(def);
            }
        }

        public TemplateDefinitionsOptions.TemplateDefinition? GetDefinition(string name)
        {
            // Returns the first definition whose Type matches case-insensitively, or null when
            // none does.
            return options.Definitions.Where(t => t.Type.ToLowerInvariant() == name.ToLowerInvariant()).FirstOrDefault();
        }

        public TemplateDefinitionsOptions.TemplateFormat? GetFormat(string defName, string name) {
            TemplateDefinitionsOptions.TemplateDefinition def = GetDefinition(defName);
            TemplateDefinitionsOptions.TemplateFormat? result = null;

            // Every failure path throws, so a returned format is never null; a missing definition
            // is reported as no templates being available.
            if (def != null && def.Formats != null && def.Formats.Count > 0)
            {
                result = def.Formats.Where(f => f.ID.ToLowerInvariant() == name.ToLowerInvariant()).FirstOrDefault();
                if (result == null) { throw new Exception($"{defName} template format {name} could not be found."); }
            } else {
                throw new Exception($"No {defName} templates are available.");
            }

            return result;
        }

        public IEnumerable<TemplateDefinitionsOptions.TemplateDefinition> ListDefinitions(string[]? tags = null)
        {
            List<TemplateDefinitionsOptions.TemplateDefinition> filtered = new List<TemplateDefinitionsOptions.TemplateDefinition>();

            // A definition is kept if it carries any of the tags, and Distinct drops those picked
            // up by more than one tag. An empty array yields an empty list, while null returns
            // every definition.
            if (tags != null)
            {
                foreach (var tag in tags)
                {
                    IEnumerable<TemplateDefinitionsOptions.TemplateDefinition>? group = options.Definitions.Where(d => d.Tags != null && d.Tags.Contains(tag));

                    if(group != null && group.Any())
                    {
                        filtered.AddRange(group);
                    }
                }

                return filtered.Distinct().AsEnumerable();
            }

            return options.Definitions;
        }

        private ILoader GetLoader(TemplateDefinitionsOptions.TemplateDefinition def)
        {
            // Each setting on the definition overrides the global one only when it is non-null.
            string type = def.RepositoryType == null ? options.RepositoryType : def.RepositoryType;
            string store = def.RepositoryStore == null ? options.RepositoryStore : def.RepositoryStore;
            string? endpoint = def.RepositoryEndpoint == null ? options.RepositoryEndpoint : def.RepositoryEndpoint;

            // Definitions sharing type, store and endpoint share one loader; a null endpoint
            // formats as empty, giving a key such as "s3::store::".
            string cacheKey = $"{type}::{store}::{endpoint}";

            ILoader loader;
            if (!cache.TryGetValue(cacheKey, out loader))
            {
                logger.LogDebug("Loader cache miss. Caching new loader: " + cacheKey.ToString());

                // Type matching is case-sensitive; an S3 loader without an endpoint uses the
                // s3.amazonaws.com host.
                switch (type)
                {
                    case "s3":
                        if (!String.IsNullOrEmpty(endpoint))
                        {
                            loader = new AWSS3Loader(store, endpoint);
                        }
                        else {
                            loader = new AWSS3Loader(store, "s3.amazonaws.com");
                        }
                        break;
                    case "file":
                        loader = new FileSystemLoader(store);
                        break;
                    default:
                        throw new Exception("Unsupported repository type.");
                }

                // LoaderCachePeriod is in minutes and restarts on each hit; zero or a negative
                // value falls back to 15 minutes.
                MemoryCacheEntryOptions entryOpts = new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromMinutes(options.LoaderCachePeriod > 0 ? options.LoaderCachePeriod : 15));

                cache.Set(cacheKey, loader, entryOpts);
            }
            else
            {
                logger.LogDebug("Loader cache hit.");
            }

            return loader;
        }

        public async Task<HTMLDocument> RenderTemplate(string defName, string formatName, dynamic model)
        {
            TemplateDefinitionsOptions.TemplateDefinition def = GetDefinition(defName);
            // GetFormat throws when the definition is missing, so def is non-null by the time
            // GetLoader reads it.
            TemplateDefinitionsOptions.TemplateFormat format = GetFormat(defName, formatName);

            ILoader loader = GetLoader(def);

            if (loader != null)
            {
                ProcessorEngine engine = new ProcessorEngine();

                // Templates see the caller's object under the input name "model".
                Dictionary<string, object> inputs = new Dictionary<string, object>();
                inputs.Add("model", model);

                PageResult<KeyValuePair<TraversablePath, PageContext>> renderResults = await engine.Process(loader, inputs, new TraversablePath(format.Path, true));

                // Only the first processed document is returned; First throws if the engine
                // produced none.
                return renderResults.Documents.First().Value.ContentAsDocument;
            }
            else
            {
                throw new Exception($"Unsupported repository type [{def.RepositoryType}].");
            }
        }
    }
}
