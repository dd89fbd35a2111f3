/*
 * Resolves named template definitions and formats from configured options, loads templates through
 * repository loaders, renders them with a model into HTML documents, and turns those documents
 * into SMS text, email messages or PDF streams. Loaders are built per combination of repository
 * type, store and endpoint, and they are kept in the memory cache with a sliding expiry. The
 * constructor fills that cache for each configured definition. Rendering first resolves the
 * definition and format, then fetches the loader. PDF conversion is passed to the document service
 * client, optionally with the PDF settings of a format.
 */
using Soltelin.Common.Generate.HTML;
using Soltelin.Common.Generate.Loaders;
using Soltelin.Common.Generate.OptionsModels;
using Soltelin.Common.Generate.Processors;
using Soltelin.Common.Models.EmailNotification;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Services.Templates
{
    public class TemplatesService : ITemplatesService
    {
        private readonly ILogger logger;
        private readonly DocumentServices.ApiClient.IDocumentServiceClient documentService;
        private readonly TemplateDefinitionsOptions options;
        private readonly IMemoryCache cache;
        protected readonly IHttpClientFactory httpClientFactory;

        public TemplatesService(ILogger<TemplatesService> logger,
                                IMemoryCache cache,
                                IHttpClientFactory httpClientFactory,
                                DocumentServices.ApiClient.IDocumentServiceClient documentService,
                                Microsoft.Extensions.Options.IOptions<TemplateDefinitionsOptions> templateOptions)
        {
            this.logger = logger;
            this.cache = cache;
            this.httpClientFactory = httpClientFactory;
            this.documentService = documentService;
            this.options = templateOptions.Value;

            logger.LogDebug("Template Service initialising. Caching loaders.");

            // Building every loader here fills the cache early. It also means an unsupported
            // repository type in any definition throws during construction rather than at first
            // render.
            foreach (var def in options.Definitions)
            {
                GetLoader(def);
            }
        }

        /// <summary>
        /// Matching is case-insensitive and returns the first definition whose Type matches, or
        /// null when none does. Passing a null name throws a NullReferenceException.
        /// </summary>
        public TemplateDefinitionsOptions.TemplateDefinition GetDefinition(string name)
        {
            return options.Definitions
                            .Where(t => t.Type.ToLowerInvariant() == name.ToLowerInvariant())
                            .FirstOrDefault();
        }

        /// <summary>
        /// A non-null result is guaranteed, because the method throws when the definition is
        /// missing, when it has no formats, or when no format ID matches. For example, defName
        /// "Notification" with name "EMAIL" finds the format with ID "email".
        /// </summary>
        public TemplateDefinitionsOptions.TemplateFormat GetFormat(string defName, string name)
        {
            var def = GetDefinition(defName);
            TemplateDefinitionsOptions.TemplateFormat format = null;

            if (def != null && def.Formats != null && def.Formats.Count > 0)
            {
                format = def.Formats.Where(f => f.ID.ToLowerInvariant() == name.ToLowerInvariant())
                                    .FirstOrDefault();

                if (format == null)
                {
                    throw new Exception(defName + " template format " + name + " could not be found.");
                }
            }
            else
            {
                throw new Exception("No " + defName + " templates are available.");
            }

            return format;
        }

        /// <summary>Lists available template definitions for use with notification generation.</summary>
        /// <remarks>This lists definition details and does not request actual template files.</remarks>
        /// <param name="tags">Optional set of metadata tags to use for filtering/selection of definitions.</param>
        /// <returns>List of template definition details.</returns>
        public IEnumerable<TemplateDefinitionsOptions.TemplateDefinition> ListDefinitions(string[] tags = null)
        {
            // Definitions are gathered once per matching tag, so a definition carrying two
            // requested tags is added twice before Distinct collapses it. A null array returns all
            // definitions, while an empty array returns none.
            if (tags != null)
            {
                var defs = new List<TemplateDefinitionsOptions.TemplateDefinition>();
                foreach (var tag in tags)
                {
                    var selected = options.Definitions.Where(d => d.Tags != null && d.Tags.Contains(tag));
                    if (selected != null && selected.Any())
                    {
                        defs.AddRange(selected);
                    }
                }
                return defs.Distinct().AsEnumerable();
            }
      
            return this.options.Definitions;    
        }

        private ILoader GetLoader(TemplateDefinitionsOptions.TemplateDefinition def)
        {
            // Per-definition repository settings override the global ones. For example, type "s3",
            // store "docs" and a null endpoint give the cache key "s3::docs::", since a null
            // concatenates as an empty string.
            var type = def.RepositoryType ?? options.RepositoryType;
            var store = def.RepositoryStore ?? options.RepositoryStore;
            var endpoint = def.RepositoryEndpoint ?? options.RepositoryEndpoint;
            var cacheKey = type + "::" + store + "::" + endpoint;

            if (!cache.TryGetValue(cacheKey, out ILoader loader))
            {
                logger.LogDebug("Loader cache miss. Caching new loader: " + cacheKey);

                // The type comparison is case-sensitive, so "S3" or "File" falls through to the
                // unsupported-type exception.
                if (type == "s3")
                {
                    if (!string.IsNullOrEmpty(endpoint))
                    {
                        loader = new AWSS3Loader(store, endpoint);
                    }
                    else
                    {
                        // S3 repositories without an endpoint use the default public S3 host.
                        loader = new AWSS3Loader(store, "s3.amazonaws.com");
                    }
                }
                else if (type == "file")
                {
                    loader = new FileSystemLoader(store);
                }
                else
                {
                    throw new Exception("Unsupported repository type.");
                }

                // LoaderCachePeriod is in minutes, and a value of zero or below falls back to 15.
                // Because the expiration is sliding, each cache hit extends the loader's lifetime.
                var cacheEntryOptions = new MemoryCacheEntryOptions()
                                                .SetSlidingExpiration(TimeSpan
                                                    .FromMinutes(options.LoaderCachePeriod > 0 ? options.LoaderCachePeriod : 15));

                cache.Set(cacheKey, loader, cacheEntryOptions);
            }
            else
            {
                logger.LogDebug("Loader cache hit.");
            }

            return loader;
        }

        /// <summary>Renders the specified template using the provided model.</summary>
        /// <param name="defName">Template definition name such as notification.</param>
        /// <param name="formatName">Template interpretation name such as email.</param>
        /// <param name="model">Dynamic model containing values used by all locations in the template.</param>
        /// <returns>HTML document containing interpreted notification result.</returns>
        public async Task<HTMLDocument> RenderTemplate(string defName, string formatName, dynamic model)
        {
            // GetFormat throws when the definition is unknown, so by the time GetLoader runs, def
            // is known to be non-null.
            var def = GetDefinition(defName);
            var format = GetFormat(defName, formatName);

            var loader = GetLoader(def);

            if (loader != null)
            {
                var engine = new ProcessorEngine();
                // The model is handed to the processor under the single key "model".
                var modelObject = new Dictionary<string, object>();
                modelObject.Add("model", model);
                var docs = await engine.Process(loader, modelObject, new TraversablePath(format.Path, true));

                // Only the first produced document is returned, and First throws if processing
                // produced no documents.
                return docs.Documents.First().Value.ContentAsDocument;
            }

            throw new Exception("Unsupported repository type [" + def.RepositoryType + "].");
        }

        public string CreateSMSFromSMSDocument(HTMLDocument smsDoc)
        {
            // The first element named "sms" anywhere in the tree is used. A missing element yields
            // an empty string, while an element without a value yields null.
            var smsElement = smsDoc.Root.Descendents().Where(d => d is HTMLElement && ((HTMLElement)d).Name == ("sms")).FirstOrDefault();
            if (smsElement == null)
            {
                return string.Empty;
            }

            return ((HTMLElement)smsElement).Value?.Trim();
        }

        public EmailMessage CreateEmailMessageFromEmailDocument(HTMLDocument emailDoc)
        {
            // The document must contain an email-body element, because its children and value are
            // read without a null check.
            var bodyElement = (HTMLElement)emailDoc.Root.Descendents().Where(d => d is HTMLElement && ((HTMLElement)d).Name == ("email-body")).FirstOrDefault();
            var content = string.Empty;
            var contentType = EmailContentType.Text;
            // A body with child elements is placed under a new html/body wrapper and serialised as
            // HTML content. A body with no child elements is sent as its trimmed text value with
            // the Text content type.
            if (bodyElement.Elements().Any())
            {
                var distillate = new HTMLDocument(new HTMLElement("html", false));
                var body = new HTMLElement("body", false);
                distillate.Root.Add(body);

                foreach (var child in bodyElement.Children)
                {
                    body.Add(child);
                }
                content = distillate.ToString();
                contentType = EmailContentType.HTML;
            }
            else
            {
                content = bodyElement.Value?.Trim();
            }


            var subjectElement = (HTMLElement)emailDoc.Root.Descendents().Where(d => d is HTMLElement && ((HTMLElement)d).Name == ("email-subject")).FirstOrDefault();
            
            var subject = string.Empty;
            // Each child node of the subject is serialised with a newline appended, so children
            // "A" and "B" give "A\nB\n". Without children, the subject is the trimmed value, or an
            // empty string when there is no subject element.
            if (subjectElement != null && subjectElement.Children.Any())
            {
                foreach (var subjectChild in subjectElement.Children)
                {
                    subject += subjectChild.ToString() + "\n";
                }
            }
            else
            {
                subject = subjectElement != null ? subjectElement.Value?.Trim() : string.Empty;
            }

            return new EmailMessage(subject, content, contentType);
        }

        public async Task<Stream> ConvertToPdf(HTMLDocument htmlDoc, string outputFilename, string defName = null, string format = null)
        {
            try
            {
                logger.LogDebug("Converting document to PDF. outputFilename=" + outputFilename + "; defName=" + defName + "; format=" + format + ";");

                if (htmlDoc == null)
                {
                    throw new Exception("HTML document is missing.");
                }

                var contentAsString = htmlDoc.ToString();

                TemplateDefinitionsOptions.TemplateFormat formatModel = null;
                // PDF settings are looked up only when a definition name is given. In that case,
                // an unknown definition or format makes GetFormat throw, and that exception is
                // logged and rethrown by the catch below.
                if (!string.IsNullOrEmpty(defName))
                {
                    formatModel = GetFormat(defName, format);
                }

                // When no definition name is given, null PDF settings are passed to the document
                // service.
                return await documentService.ConvertToPdf(contentAsString, outputFilename, formatModel?.PdfSettings);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Failed to convert document to PDF.");
                throw ex;
            }
        }
    }
}
