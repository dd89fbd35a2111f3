/*
 * Publishes a generated site through a storage loader. It copies resource files, rewrites and
 * saves each HTML document, and then writes search indexes. All resource work goes through a
 * single queue, and the queue can grow while it is being drained. Probing a `.js`, `.css` or
 * `.map` file enqueues its source map, the files its CSS `url(...)` references point to, or the
 * sources listed in the map. Documents are rewritten before they are saved. Their script, link and
 * img paths get the resource rules, anchors get the page rules, and CSS in style elements and
 * attributes is rewritten and enqueued. Resources found during document rewriting go out in a
 * second publishing pass.
 */
using Newtonsoft.Json;
using Soltelin.Common.Generate.Loaders;
using Soltelin.Common.Generate.Processors;
using Soltelin.Generate.Publisher;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;

namespace Soltelin.Common.Generate.Publisher
{
    public class SitePublisher
    {
        private ILoader storageLoader;
        private ILoader resourceLoader;
        private ProcessorContext context;
        private GenerationOptions options;
        private SourcesObject sources;
        private static IEnumerable<string> nonSourceGlobs = new string[] { "*.map", "*.ts" };
        /// <summary>
        /// Applied before `options.TranformationRules` to document and link paths. The array is
        /// empty, so those loops currently change nothing.
        /// </summary>
        private static string[] staticRules = new string[] { };
        /// <summary>
        /// Static, so the cached file listing for each top-level folder is shared by every
        /// publisher instance for the life of the process.
        /// </summary>
        private static IDictionary<string, IEnumerable<TraversablePath>> fileLists = new Dictionary<string, IEnumerable<TraversablePath>>();

        /// <summary>
        /// These three patterns capture the URL inside CSS `url(...)` written with single quotes,
        /// double quotes or no quotes. The unquoted pattern cannot start its capture with a quote,
        /// so it never matches the quoted forms.
        /// </summary>
        private static Regex singleQuoteUrl = new Regex(@"url[(]\s*[']([^'"")]+?)[']\s*[)]", RegexOptions.Compiled);
        private static Regex doubleQuoteUrl = new Regex(@"url[(]\s*[""]([^'"")]+?)[""]\s*[)]", RegexOptions.Compiled);

        private static Regex noQuoteUrl = new Regex(@"url[(]\s*([^'"")]+?)\s*[)]", RegexOptions.Compiled);
        /// <summary>
        /// Splits a reference at the first `#` or `?`. For example, `docs/guide?x#y` gives group 1
        /// `docs/guide` and group 2 `?x#y`, and a reference without either character gives an empty
        /// group 2.
        /// </summary>
        private static Regex resourceMatch = new Regex(@"^(.+?)([#?].*$|$)", RegexOptions.Compiled);

        public SitePublisher(ProcessorContext context, ILoader resourceLoader, ILoader storageLoader, GenerationOptions options, SourcesObject sources)
        {
            this.context = context;
            this.resourceLoader = resourceLoader;
            this.storageLoader = storageLoader;
            this.options = options;
            this.sources = sources;
            // Publishing needs a loader that can write, so construction fails early instead of at
            // the first save.
            if (!this.storageLoader.CanSave)
            {
                throw new Exception($"{this.storageLoader.GetType().ToString()} does not implement storage publishing.");
            }
        }

        /// <summary>
        /// Order matters here. Declared and probed resources are drained first. Each document is
        /// then rewritten, saved with a doctype prefix and indexed. Resources enqueued by CSS
        /// inside documents are drained afterwards, and the indexes are written last.
        /// </summary>
        public async Task<bool> Publish()
        {
            Queue<PublishableItem> resourceQueue = new Queue<PublishableItem>(context.Resources.Select(path => new PublishableItem(path, ItemRequirementEnum.required)));
            DocumentIndexer documentIndexer = new DocumentIndexer(sources);

            await ProbeResources(resourceQueue);

            await PublishResources(resourceQueue);

            foreach (var document in context.Documents)
            {
                var path = document.Key;
                // Document output paths use the same rule sequence that `TransformPageAttribute`
                // applies to anchors, which keeps links pointing at the saved files.
                foreach (var rule in staticRules)
                {
                    path = path.Transform(rule);
                }
                if (options.TranformationRules != null)
                {
                    foreach (var rule in options.TranformationRules)
                    {
                        path = path.Transform(rule);
                    }
                }

                HTML.HTMLDocument content = document.Value.ContentAsDocument;
                // Documents with no parsed HTML content are not saved or indexed.
                if(content != null)
                {
                    await TransformDocument(document.Value.Path, context.Resources, content, resourceQueue);


                    await storageLoader.Save(path, "<!DOCTYPE html>\r\n" + content.ToString());

                    await documentIndexer.IndexDocument(content, path);
                }
            }

            if (resourceQueue.Any())
            {
                await PublishResources(resourceQueue);
            }

            await documentIndexer.PublishIndexes(storageLoader);

            return true;
        }

        /// <summary>
        /// Expands each configured resource glob into concrete files. A leading `/` is stripped,
        /// and the first path segment selects which folder is listed. That folder's full listing is
        /// fetched once with the match-all pattern `^.*$` and then filtered by the glob.
        /// </summary>
        private async Task ProbeResources(Queue<PublishableItem> resourceQueue)
        {
            if (options.Resources != null)
            {
                foreach (var item in options.Resources)
                {
                    string glob = item.TrimStart('/');
                    TraversablePath path = new TraversablePath(glob);
                    string loader = path[0];
                    IEnumerable<TraversablePath> filePaths;

                    if (fileLists.ContainsKey(loader))
                    {
                        filePaths = fileLists[loader];
                    }
                    else
                    {
                        filePaths = await resourceLoader.Find(new TraversablePath("/" + loader), "^.*$");
                        fileLists[loader] = filePaths;
                    }
                    foreach (var filePath in filePaths)
                    {
                        if (filePath.Glob(glob))
                        {
                            resourceQueue.Enqueue(new PublishableItem(filePath, ItemRequirementEnum.required));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drains the queue until it is empty, including items the probing step adds while this
        /// loop runs. Each target path is the source path with every resource rule applied in
        /// order.
        /// </summary>
        private async Task PublishResources(Queue<PublishableItem> queue)
        {
            while (queue.Any())
            {
                PublishableItem item = queue.Dequeue();
                var targetPath = item.Path;
                if (options.ResourceRules != null)
                {
                    foreach (var rule in options.ResourceRules)
                    {
                        targetPath = targetPath.Transform(rule);
                    }
                }
                try
                {
                    using (Stream sourceStream = await resourceLoader.LoadStream(item.Path))
                    {
                        // The source stream is probed inside the save callback, so CSS and map
                        // files are written in their rewritten form.
                        await storageLoader.SaveStream(targetPath, async stream =>
                        {
                            Stream probedStream = await ProbeResources(sourceStream, item.Path, queue);
                            await probedStream.CopyToAsync(stream);
                            return true;
                        });
                    }
                }
                catch (FileNotFoundException ex)
                {
                    // A `FileNotFoundException` from loading is ignored for optional items, such
                    // as a guessed `.map` file that does not exist. For required items it is
                    // rethrown and stops publishing.
                    if (item.Requirement == ItemRequirementEnum.required)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Inspects a resource by extension, may enqueue related files, and returns the stream to
        /// be saved. That is either the original stream or a fresh UTF-8 copy of content that had
        /// to be read in full.
        /// </summary>
        private async Task<Stream> ProbeResources(Stream sourceStream, TraversablePath sourcePath, Queue<PublishableItem> queue)
        {
            if (sourcePath.HasFilename && sourcePath.Glob("*.js"))
            {
                var sourceMapPath = sourcePath.Append(".map");
                queue.Enqueue(new PublishableItem(sourceMapPath, ItemRequirementEnum.optional));
            }

            if (sourcePath.HasFilename && sourcePath.Glob("*.css"))
            {
                string cssContent;
                // Disposing the reader also closes `sourceStream`, which is why the rewritten
                // content is wrapped in a new `MemoryStream` below.
                using (StreamReader reader = new StreamReader(sourceStream))
                {
                    cssContent = await reader.ReadToEndAsync();
                }
                var content = await ParseCSSURLs(sourcePath, queue, cssContent);

                sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(content.ToString()));

                var sourceMapPath = sourcePath.Append(".map");
                queue.Enqueue(new PublishableItem(sourceMapPath, ItemRequirementEnum.optional));
            }

            // Source map sources are followed only when `options.MapFiles` is set. Otherwise the
            // map is copied as is.
            if(options.MapFiles && sourcePath.HasFilename && sourcePath.Glob("*.map"))
            {
                string mapContent;
                using (StreamReader reader = new StreamReader(sourceStream))
                {
                    mapContent = await reader.ReadToEndAsync();
                }
                dynamic json = JsonConvert.DeserializeObject<object>(mapContent);
                if (json?.sources != null)
                {
                    string sourceRoot = json.sourceRoot?.ToString() ?? "";
                    TraversablePath sourceRootPath = new TraversablePath(sourceRoot);
                    foreach (var assetPath in json.sources)
                    {
                        string assetPathStr = (string)assetPath;
                        // Each source entry is resolved by chaining `Relative` from the map's
                        // folder through `sourceRoot` to the entry, and it is enqueued as
                        // optional.
                        TraversablePath enqueuePath = sourcePath.Folder.Relative(sourceRootPath).Relative(assetPathStr);
                        queue.Enqueue(new PublishableItem(enqueuePath, ItemRequirementEnum.optional));
                    }
                }
                // The original stream was consumed by the reader, so the map text is saved again
                // from a new stream.
                sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(mapContent));
            }

            return sourceStream;
        }

        /// <summary>
        /// The unquoted pass runs first on purpose. Every replacement is written unquoted, so
        /// quoted URLs rewritten by the later passes are never matched and rewritten a second time.
        /// </summary>
        private async Task<StringBuilder> ParseCSSURLs(TraversablePath sourcePath, Queue<PublishableItem> queue, string cssContent)
        {
            StringBuilder contentBuilder = new StringBuilder(cssContent);
            await ProcessMatches(noQuoteUrl, contentBuilder, list =>
            {
                return ReplaceCSSPath(list, queue, sourcePath);
            });
            await ProcessMatches(singleQuoteUrl, contentBuilder, list =>
            {
                return ReplaceCSSPath(list, queue, sourcePath);
            });
            await ProcessMatches(doubleQuoteUrl, contentBuilder, list =>
            {
                return ReplaceCSSPath(list, queue, sourcePath);
            });
            return contentBuilder;
        }

        /// <summary>
        /// `list[1]` is the captured URL. Absolute and protocol-relative URLs are returned
        /// unchanged, but any quotes around them are dropped.
        /// </summary>
        private string ReplaceCSSPath(IList<string> list, Queue<PublishableItem> queue, TraversablePath cssPath)
        {
            string sourcePath = list[1];
            if (!sourcePath.Contains("://") && !sourcePath.StartsWith("//"))
            {
                string remainder = "";
                string contentPath = list[1];
                // The split happens at `?` if one exists, and otherwise at `#`. For example,
                // `font.woff?v=2#iefix` gives the path `font.woff` and the remainder `?v=2#iefix`.
                if (contentPath.Contains("?") || contentPath.Contains("#"))
                {
                    int remainderPos = contentPath.IndexOf("?");
                    if (remainderPos == -1)
                    {
                        remainderPos = contentPath.IndexOf("#");
                    }
                    remainder = contentPath.Substring(remainderPos);
                    contentPath = contentPath.Substring(0, remainderPos);
                }
                TraversablePath relativePath = new TraversablePath(contentPath);
                if (relativePath.IsRelative)
                {
                    // Relative URLs resolve against `cssPath`. For a CSS file that is the file's
                    // own path, and for inline styles it is the document's path.
                    relativePath = cssPath.Relative(relativePath);
                }
                TraversablePath newPath = new TraversablePath(relativePath);
                try
                {
                    if (options.ResourceRules != null)
                    {
                        foreach (var rule in options.ResourceRules)
                        {
                            newPath = newPath.Transform(rule);
                        }
                    }
                    // The resolved source path is queued so the referenced file gets published.
                    // The CSS text receives the rule-transformed path with the query or fragment
                    // reattached.
                    queue.Enqueue(new PublishableItem(relativePath, ItemRequirementEnum.required));
                    sourcePath = newPath.ToString();
                    if (!string.IsNullOrWhiteSpace(remainder))
                    {
                        sourcePath += remainder;
                    }
                }
                catch (FileNotFoundException)
                {
                }
            }
            return $"url({sourcePath})";
        }

        /// <summary>
        /// Rewrites every match in place. Each new search starts just after the inserted
        /// replacement, so replaced text is never scanned again and a replacement that contains its
        /// own pattern cannot loop.
        /// </summary>
        private async Task ProcessMatches(Regex expression, StringBuilder contentBuilder, Func<IList<string>, string> matcher )
        {
            Match match = expression.Match(contentBuilder.ToString());
            while (match.Success)
            {
                List<string> list = new List<string>();
                foreach (Group group in match.Groups)
                {
                    list.Add(group.Value);
                }
                string replacement = matcher(list);
                contentBuilder.Remove(match.Index, match.Length);
                contentBuilder.Insert(match.Index, replacement);
                match = expression.Match(contentBuilder.ToString(), match.Index + replacement.Length);
            }
        }

        /// <summary>
        /// Rewrites resource and page references in a parsed document. Inline CSS URLs are also
        /// enqueued on `queue` so the files they point to are published.
        /// </summary>
        private async Task TransformDocument(TraversablePath sourcePath, IEnumerable<TraversablePath> resources, HTML.HTMLDocument document, Queue<PublishableItem> queue)
        {
            // A single set covers both script `src` and link `href` values. A later script or link
            // with an already seen original value is removed from the document.
            HashSet<string> scriptInclusions = new HashSet<string>();

            var containerList = document.Descendants();
            foreach (var container in containerList)
            {
                var checkElement = container as HTML.HTMLElement;
                if (checkElement != null && checkElement.Name.Equals("script", StringComparison.CurrentCultureIgnoreCase))
                {
                    var srcAttribute = checkElement.Attribute("src");
                    if (srcAttribute != null)
                    {
                        if (!scriptInclusions.Contains(srcAttribute.Value))
                        {
                            // `TransformResourceAttribute` changes only paths that appear in
                            // `resources`, so unknown references pass through untouched.
                            TransformResourceAttribute(resources, srcAttribute);
                            scriptInclusions.Add(srcAttribute.Value);
                        }
                        else
                        {
                            checkElement.Remove();
                        }
                    }
                }
                if (checkElement != null && checkElement.Name.Equals("link", StringComparison.CurrentCultureIgnoreCase))
                {
                    var hrefAttribute = checkElement.Attribute("href");
                    if (hrefAttribute != null)
                    {
                        if (!scriptInclusions.Contains(hrefAttribute.Value))
                        {
                            TransformResourceAttribute(resources, hrefAttribute);
                            scriptInclusions.Add(hrefAttribute.Value);
                        }
                        else
                        {
                            checkElement.Remove();
                        }
                    }
                }
                if (checkElement != null && checkElement.Name.Equals("img", StringComparison.CurrentCultureIgnoreCase))
                {
                    var srcAttribute = checkElement.Attribute("src");
                    if (srcAttribute != null)
                    {
                        TransformResourceAttribute(resources, srcAttribute);
                    }
                }
                if (checkElement != null && checkElement.Name.Equals("style", StringComparison.CurrentCultureIgnoreCase))
                {
                    string cssContent = checkElement.Value;
                    StringBuilder contentBuilder = await ParseCSSURLs(sourcePath, queue, cssContent);

                    // The style element's children are replaced by one text node holding the
                    // rewritten CSS.
                    checkElement.ClearChildren();
                    checkElement.Add(new HTML.HTMLText(contentBuilder.ToString()));
                }
                if (checkElement != null && checkElement.Attribute("style") != null)
                {
                    string cssContent = checkElement.Attribute("style").Value;
                    StringBuilder contentBuilder = await ParseCSSURLs(sourcePath, queue, cssContent);

                    checkElement.SetAttribute("style", contentBuilder.ToString());
                }
                if (checkElement != null && checkElement.Name.Equals("a", StringComparison.CurrentCultureIgnoreCase))
                {
                    var hrefAttribute = checkElement.Attribute("href");
                    if (hrefAttribute != null)
                    {
                        await TransformPageAttribute(sourcePath, hrefAttribute);
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites an anchor `href` to the published HTML path. Absolute, protocol-relative and
        /// fragment-only links are left alone. A leading `@` marks a literal link and is only
        /// stripped.
        /// </summary>
        private async Task TransformPageAttribute(TraversablePath sourcePath, HTML.HTMLAttribute attribute)
        {
            string href = attribute.Value;
            if (href.Contains("://") || href.StartsWith("//") || href.StartsWith("#"))
            {
                return;
            }
            if (href.StartsWith("@"))
            {
                attribute.SetValue(href.Substring(1));
                return;
            }
            var match = resourceMatch.Match(href);
            if (match.Success)
            {
                var key = match.Groups[1].Value;
                var remainder = match.Groups[2].Value;
                TraversablePath path = new TraversablePath(key);
                TraversablePath probePath = new TraversablePath(key, null, true);
                if (probePath.IsRelative)
                {
                    probePath = sourcePath.Folder.Relative(probePath);
                }
                // A folder link is taken to mean that folder's `index.page.html`. For example,
                // `docs/` becomes `docs/index.page.html`.
                if (!probePath.HasFilename)
                {
                    probePath = probePath.Relative("index.page.html");
                }

                try
                {
                    // The target page must be loadable, so any link to a page that does not exist
                    // aborts publishing with the probed path in the message.
                    await resourceLoader.Load(probePath);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Target {probePath} does not exist. ", ex);
                }

                // A source name ending in `.page.html` is published as `.html`. For example,
                // `docs/index.page.html` becomes `docs/index.html` before the document rules run.
                var newTargetPath = new TraversablePath((probePath.ToString().Replace(".page.html", ".html")));
                foreach (var rule in staticRules)
                {
                    newTargetPath = newTargetPath.Transform(rule);
                }
                if (options.TranformationRules != null)
                {
                    foreach (var rule in options.TranformationRules)
                    {
                        newTargetPath = newTargetPath.Transform(rule);
                    }
                }
                // A link that resolves to the site root with no filename is reduced to its query
                // or fragment remainder, or to an empty string when there is none.
                if (newTargetPath.Root && !newTargetPath.HasFilename)
                {
                    attribute.SetValue(remainder ?? "");
                }
                else
                {
                    attribute.SetValue(newTargetPath.ToString() + remainder);
                }
            }
        }

        /// <summary>
        /// Rewrites a script, link or img reference only when its path, without query or fragment,
        /// equals one of the known resources. The resource rules are applied the same way
        /// `PublishResources` applies them, so the reference points at the published copy.
        /// </summary>
        private void TransformResourceAttribute(IEnumerable<TraversablePath> resources, HTML.HTMLAttribute attribute)
        {
            string href = attribute.Value;
            if (href.Contains("://") || href.StartsWith("//"))
            {
                return;
            }
            var match = resourceMatch.Match(href);
            if (match.Success)
            {
                var key = match.Groups[1].Value;
                var remainder = match.Groups[2].Value;
                TraversablePath path = new TraversablePath(key);
                foreach (var resourcePath in resources)
                {
                    if (path == resourcePath)
                    {
                        TraversablePath newTargetpath = new TraversablePath(path);
                        if (options.ResourceRules != null)
                        {
                            foreach (var rule in options.ResourceRules)
                            {
                                newTargetpath = newTargetpath.Transform(rule);
                            }
                        }
                        attribute.SetValue(newTargetpath.ToString() + remainder);
                    }
                }
            }
        }
    }
}
