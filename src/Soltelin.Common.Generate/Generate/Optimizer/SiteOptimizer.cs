using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NUglify;
using Soltelin.Common;
using Soltelin.Common.Generate;
using Soltelin.Common.Generate.HTML;
using Soltelin.Common.Generate.Loaders;

namespace Soltelin.Generate.Optimizer
{
	using Encode;

	// The SiteOptimizer gets closer to maximum compression by minifying CSS and JS and optionally including it
    // locally or placing it into another namespace for deduplication.
    // It may also embed CSS for the sake of efficiency.
	public class SiteOptimizer
	{
		// The storage model that is being parsed looking for HTML documents and initial resource documents to load.
		private FileSystemLoader storageLoader;

		private GenerationOptions generateOptions;
		private SourcesObject sources;

		private HashSet<string> writtenConsolidations = new HashSet<string>();

		public SiteOptimizer(FileSystemLoader storageLoader, GenerationOptions generateOptions, SourcesObject sources)
		{
			this.storageLoader = storageLoader;
			this.generateOptions = generateOptions;
			this.sources = sources;
		}

        // Selects the <link rel="stylesheet"> elements that point to internal resources.
        protected IEnumerable<HTMLElement> StyleNodes(HTMLDocument htmlDocument)
        {
            return htmlDocument.Descendants()
                            .Where(n => n is HTMLElement).Select(n => n as HTMLElement).Where(n => n.Name.Equals("link", StringComparison.CurrentCultureIgnoreCase))
                            .Where(n => n.Attribute("href") != null)
							.Where(n => Regex.IsMatch(n.Attribute("href").Value, @"^(?![a-z]+://).*[.]css$", RegexOptions.IgnoreCase));
        }

        // Selects the <script src> elements that point to internal resources.
        protected IEnumerable<HTMLElement> ScriptNodes(HTMLDocument htmlDocument)
        {
            // Same rule for script src values ending in .js.
            return htmlDocument.Descendants()
                            .Where(n => n is HTMLElement).Select(n => n as HTMLElement).Where(n => n.Name.Equals("script", StringComparison.CurrentCultureIgnoreCase))
                            .Where(n => n.Attribute("src") != null)
							.Where(n => Regex.IsMatch(n.Attribute("src").Value, @"^(?![a-z]+://).*[.]js$", RegexOptions.IgnoreCase));
        }


		/// <summary>
		/// Steps run in a fixed order per document: minify, then embed, then consolidate. Embedded
		/// and combined files are therefore already minified, and consolidation sees only the links
		/// embedding left behind.
		/// </summary>
		public async Task Optimize()
		{
			// Find all HTML documents.
			var documentsToParse = await this.storageLoader.Find(new TraversablePath("/"), @"^.*[.]html");

			foreach (var htmlFile in documentsToParse) {
				
                Console.WriteLine($"Optimize {htmlFile}.");

                // For each HTML document found, load the resources that are compressable but not compressed.
                var htmlDocument = HTMLDocument.Parse(await this.storageLoader.Load(htmlFile));
				// Documents without a root element are skipped entirely.
				if (htmlDocument.Root != null) {

					// Futz with the stylesheets.
					if (sources.Optimizer.MinifyCSS) {
                        
                        // Find all the style links with local resources.
                        var styleNodes = StyleNodes(htmlDocument);
                        
						foreach (var styleNode in styleNodes) {
							var href = styleNode.Attribute("href").Value;
							var cssPath = new TraversablePath(href);
							// A null Exclusions list excludes nothing. Otherwise any matching glob
							// leaves the file untouched.
							if (sources.Optimizer.Exclusions == null || !sources.Optimizer.Exclusions.Where(glob => cssPath.Glob(glob)).Any()) {
								
								// Load the CSS and save it under the same name.
								try {
									// The minified file overwrites the source under the same path.
									// On errors the file is left as it was.
									var result = Uglify.Css(await this.storageLoader.Load(href));
									if (!result.HasErrors) {
										await this.storageLoader.Save(href, result.Code);
									} else {
										Console.WriteLine("Errors compressing " + href.ToString());
										foreach (var error in result.Errors) {
											Console.WriteLine(" *  " + error.ToString());
										}
									}
								}
								catch (FileNotFoundException) {
									// Don't attempt to process any file not found but in this case there are no global files referencing
									// external resources.
								}
							}
						}
					}

					if (sources.Optimizer.MinifyJS) {

                        // Find all the script references with local resources.
                        var scriptNodes = ScriptNodes(htmlDocument);
                        
						foreach (var scriptNode in scriptNodes) {
							var href = scriptNode.Attribute("src").Value;
							var jsPath = new TraversablePath(href);
							if (sources.Optimizer.Exclusions == null || !sources.Optimizer.Exclusions.Where(glob => jsPath.Glob(glob)).Any()) {

								// Load the script and save it under the same name.
								try {
									var result = Uglify.Js(await this.storageLoader.Load(href));
									if (!result.HasErrors) {
										await this.storageLoader.Save(href, result.Code);
									} else {
										Console.WriteLine("Errors compressing " + href.ToString());
										foreach (var error in result.Errors) {
											Console.WriteLine(" *  " + error.ToString());
										}
									}
								}
								catch (FileNotFoundException) {
									// Don't attempt to process any file not found but in this case there are no global files referencing
									// external resources.
								}
							}
						}
					}

					// A MaxEmbedCharacters of zero or less turns embedding off.
					if (sources.Optimizer.EmbedCSS && sources.Optimizer.MaxEmbedCharacters > 0) {

                        // Find all the style links with local resources.
                        var styleNodes = StyleNodes(htmlDocument);
                        
						foreach (var styleNode in styleNodes) {
							var href = styleNode.Attribute("href").Value;
							var cssPath = new TraversablePath(href);

							if (sources.Optimizer.Exclusions == null || !sources.Optimizer.Exclusions.Where(glob => cssPath.Glob(glob)).Any()) {
								try {
									// Only inline CSS if it's smaller in character count than the configured limit.
									var contents = await this.storageLoader.Load(href);
									// The limit is strict: a file of exactly MaxEmbedCharacters
									// characters stays linked.
									if (contents.Length < sources.Optimizer.MaxEmbedCharacters)
									{
										styleNode.Remove();

										// Select head tag.
										var headTag = htmlDocument.Find(new string[]{"head"});

										// Create a style tag and place it in the head.
										var styleTag = new HTMLElement("style", false);
										styleTag.AddAttribute(new HTMLAttribute("type", "text/css", QuoteStyleEnum.doubleQuote));
										styleTag.Add(new HTMLText(contents));
										headTag.Add(styleTag);
									}
								}
								catch (FileNotFoundException) {
									// Don't attempt to process any file not found but in this case there are no global files referencing
									// external resources.
								}
							}
						}

						// Save document.
						await this.storageLoader.Save(htmlFile, htmlDocument.ToString());
					}

					if (sources.Optimizer.ConsolidateCSS) {
						
                        // Find all the style links with local resources.
                        var styleNodes = StyleNodes(htmlDocument);

						// Collect CSS to consolidate. Load it and concatenate it together on the fly.
						if (styleNodes.Any()) {
							var builder = new StringBuilder();
							foreach (var styleNode in styleNodes) {
								var href = styleNode.Attribute("href").Value;
								var cssPath = new TraversablePath(href);

								if (sources.Optimizer.Exclusions == null || !sources.Optimizer.Exclusions.Where(glob => cssPath.Glob(glob)).Any()) {
									try {
										var contents = await this.storageLoader.Load(href);
										// AppendLine keeps the last line of one file from running
										// into the first line of the next.
										builder.AppendLine(contents);
										// The link is removed only after its file has loaded, so a
										// missing file keeps its link.
										styleNode.Remove();
									}
									catch (FileNotFoundException) {
										// Don't attempt to process any file not found but in this case there are no global files referencing
										// external resources.
									}
								}
							}

							// Create the hash name.
							var combinedContent = builder.ToString();
							if (!string.IsNullOrWhiteSpace(combinedContent)) {
								// The name is the Base62 form of the SHA-1 of the combined text.
								// Pages that pull in the same files in the same order share one
								// output file.
								var fileName = Base62.Encode(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(combinedContent)));

								// combinedOutputPath is the output file path (hashed still).
								var combinedOutputPath = new TraversablePath(sources.Optimizer.ConsolidatePath).Combine($"{fileName}.css");

								// Select head tag.
								var headTag = htmlDocument.Find(new string[] {"head"});

								// Create a link and place it in the head.
								var linkElement = new HTMLElement("link", true);
								linkElement.AddAttribute(new HTMLAttribute("rel", "stylesheet", QuoteStyleEnum.doubleQuote));
								linkElement.AddAttribute(new HTMLAttribute("type", "text/css", QuoteStyleEnum.doubleQuote));
								linkElement.AddAttribute(new HTMLAttribute("href", combinedOutputPath.ToString(), QuoteStyleEnum.doubleQuote));
								// The combined link goes at the end of head, after any excluded
								// stylesheet links that stayed.
								headTag.Add(linkElement);

								// Save combined CSS document.
								await this.storageLoader.Save(combinedOutputPath, combinedContent);

								// Save document.
								await this.storageLoader.Save(htmlFile, htmlDocument.ToString());
							}
						}
					}

					if (sources.Optimizer.ConsolidateJS) {
						
                        // Find all the script references with local resources.
                        var scriptNodes = ScriptNodes(htmlDocument);

						// Collect scripts to consolidate. Load them and concatenate them together on the fly.
						if (scriptNodes.Any()) {
							var builder = new StringBuilder();
							foreach (var scriptNode in scriptNodes) {
								var href = scriptNode.Attribute("src").Value;
								var jsPath = new TraversablePath(href);

								if (sources.Optimizer.Exclusions == null || !sources.Optimizer.Exclusions.Where(glob => jsPath.Glob(glob)).Any()) {
									try {
										var contents = await this.storageLoader.Load(href);
										builder.AppendLine(contents);
										scriptNode.Remove();
									}
									catch (FileNotFoundException) {
										// Don't attempt to process any file not found but in this case there are no global files referencing
										// external resources.
									}
								}
							}

							// Create the hash name.
							var combinedContent = builder.ToString();
							if (!string.IsNullOrWhiteSpace(combinedContent)) {
								var fileName = Base62.Encode(System.Security.Cryptography.SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(combinedContent)));

								// combinedOutputPath is the output file path (hashed still).
								var combinedOutputPath = new TraversablePath(sources.Optimizer.ConsolidatePath).Combine($"{fileName}.js");

								// Select body tag.
								var bodyTag = htmlDocument.Find(new string[] {"body"});

								// Create a script and place it in the body.
								var scriptElement = new HTMLElement("script", false);
								scriptElement.AddAttribute(new HTMLAttribute("type", "text/javascript", QuoteStyleEnum.doubleQuote));
								scriptElement.AddAttribute(new HTMLAttribute("src", combinedOutputPath.ToString(), QuoteStyleEnum.doubleQuote));
								// The combined script is appended as the last child of body, after
								// the body's other content.
								bodyTag.Add(scriptElement);

								scriptElement.ToString();

								// Save combined script document.
								await this.storageLoader.Save(combinedOutputPath, combinedContent);

								// Save document.
								await this.storageLoader.Save(htmlFile, htmlDocument.ToString());
							}
						}
					}
				}
			}
		}
	}
}
