using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Soltelin.Common;
using Soltelin.Common.Generate.HTML;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Soltelin.Common.Generate.Loaders;

namespace Soltelin.Generate.Publisher
{
    // Indexer holds collections of indexes on address words to build a document that can be searched in a simplistic but effecient manner.
	public class DocumentIndexer
	{
        private Soltelin.Common.Generate.SourcesObject options;
        private Regex titleFilter;
        
        /// <summary>
        /// Keyed by the published URI. Each URI can hold at most one entry, and a second
        /// IndexDocument call for an indexed URI throws.
        /// </summary>
        private IDictionary<TraversablePath, DocumentIndex> indexes = new ConcurrentDictionary<TraversablePath, DocumentIndex>();

        public DocumentIndexer(Soltelin.Common.Generate.SourcesObject options)
        {
            this.options = options;
            // Compiled once per indexer. When TitleFilter matches a page title, its first
            // capturing group becomes the title, so the pattern needs at least one group.
            this.titleFilter = new Regex(options.TitleFilter, RegexOptions.Compiled | RegexOptions.Singleline);
        }

        /// <summary>
        /// A word is a run of ASCII letters or apostrophes. Digits, hyphens and accented letters
        /// break words apart or are dropped.
        /// </summary>
        private static Regex wordExpression = new Regex(@"[a-zA-Z']+", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        // Indexes a document according to the options provided to the onbject.
        public async Task IndexDocument(HTMLDocument document, TraversablePath path)
        {
            // Returns early only when Indexes is an empty list. If Indexes is null, the comparison
            // gives null rather than false, so indexing continues.
            if (options.Indexes?.Any() == false) { return; }

            // UrlPath is a format string in which {0} is the source path. For example, "/docs/{0}"
            // with "a.html" gives "/docs/a.html".
            var uri = new TraversablePath(string.Format(options.UrlPath, path.ToString()));

            // Start with the HTML.
            var textNodes = document.Descendants().Where(descendent => descendent is HTMLText).Select(descendent => descendent as HTMLText).Where(text => !new[] { "script", "style" }.Contains((text.Parent as HTMLElement)?.Name));
			// Text that sits directly inside script and style elements has been left out.
			// Apostrophes are removed before matching, so "don't" becomes the single word "dont".
			var documentWordSource = string.Join(" ", textNodes.Select(r => r.Value.Replace("'", "")));

            // Construct a set of words from the web page.
            var wordMatches = wordExpression.Matches(documentWordSource);
            var words = new HashSet<string>();

            // Create a collection of unique words and store them in the words hashset with no duplicates.
            foreach (var word in wordMatches) {
                // Words are lowercased, so "River" and "river" count as one word.
                var trimmedWord = (word as Match).Value.ToLower();
                if (!words.Contains(trimmedWord)) {
                    words.Add(trimmedWord);
                }
            }

            // Search for a title or a summary specified in the meta section of the header.

            #region Title and Summary

            // Get the HTML content of the title tag and set that as the index's title.
            var titleText = document.Find("head","title")?.Value;
            if (titleText != null) {
                // If the title tag exists, cut off the description at the delimiter.
                if (titleFilter.Match(titleText) is var matchesDelimiter && matchesDelimiter.Success) {
                    // Only a successful match replaces the title. Otherwise the full title text is
                    // kept.
                    titleText = matchesDelimiter.Groups[1].Value;
                }
            }

            // The description is no more than the search result.
            var title = (titleText ?? uri.ToString()).Trim();

            // The summary comes from the content of meta name="description" in the head. If that
            // is absent, NoDescriptionProvided is used, and then a fixed text.
            var summary = document.Find(new HTMLDocument.NodeCondition("head"), new HTMLDocument.NodeCondition("meta", element => element.Attribute("name")?.Value.Equals("description", StringComparison.CurrentCultureIgnoreCase) ?? false))?
                   .Attribute("content").Value ?? options.NoDescriptionProvided ?? "No description was provided.";

            #endregion

            // If the document is not to be indexed, do not index it.
            var isDocumentHidden = (document.Find(new HTMLDocument.NodeCondition("head"), new HTMLDocument.NodeCondition("meta", element => element.Attribute("name")?.Value.Equals("tags", StringComparison.CurrentCultureIgnoreCase) ?? false))?.Attribute("content").Value ?? "").Split(new[] { ',', ' ' }).Contains("noIndex");

			// Index the document and standard tags being cautious about white space.
			foreach (var tagOrKeyword in (document.Find(new HTMLDocument.NodeCondition("head"), new HTMLDocument.NodeCondition("meta", element => element.Attribute("name")?.Value.Equals("keywords", StringComparison.CurrentCultureIgnoreCase) ?? false))?.Attribute("content").Value ?? "").Split(new[] { ',', ' '}).Where(word => !string.IsNullOrWhiteSpace(word)))
			{   
				// Keywords are split on commas and spaces, and blank pieces are skipped, so "a, b"
				// adds "a" and "b". They skip the word pattern, so they may contain digits or
				// hyphens.
				words.Add(tagOrKeyword.ToLower());
			}

			Console.WriteLine("Words for " + title + ":" + summary + " are (" + string.Join(", ", words) + ")");

			// A document skipped for being hidden or having no words leaves no entry. A later call
			// for the same URI is therefore not treated as a duplicate.
			if (!indexes.ContainsKey(uri))
			{
				// Only documents with words need to be indexed.
				if (words.Any() && !isDocumentHidden)
				{
					// Only indexed documents take a running number, so skipped pages leave no
					// gaps.
					var indexedDocument = new DocumentIndex(uri, title, summary, words);
					indexes[uri] = indexedDocument;
				}
			}
			else {
                throw new Exception("Document " + uri + " can not be indexed twice.");
			}
		}
        
		/// <summary>
		/// Each configured index writes one JSON file per term plus a _documents.json. All of them
		/// go under that index's Output path.
		/// </summary>
		public async Task PublishIndexes(ILoader storageLoader)
        {
            // Indexer has nothing to do.
            if (options.Indexes == null) { return; }

            // Build a set of term definitions that link to specific URIs (the index of URIs are determined at publishing time).
            foreach (var index in options.Indexes) {
                var termDocumentIndexes = new Dictionary<string, HashSet<long>>();
                
                // Select only the documents that glob the the expression.
                var targetIndexes = indexes.Where(r => index.Paths.Where(path => r.Value.Uri.Glob(path)).Any());
                foreach (var documentIndex in targetIndexes) {
                    foreach (var word in documentIndex.Value.Words) {
                        // Words are already lowercase, so ExcludedWords entries must be lowercase
                        // to take effect.
                        if (word.Length >= index.MinimumWordLength && !index.ExcludedWords.Contains(word)) {
                            if (!termDocumentIndexes.ContainsKey(word)) {
                                termDocumentIndexes[word] = new HashSet<long>();
                            }
                            if (!termDocumentIndexes[word].Contains(documentIndex.Value.Index)) {
                                termDocumentIndexes[word].Add(documentIndex.Value.Index);
                            }
                        }
                    }
                }

                // Save individual term files that reference document indexes.
                foreach (var termDefinition in termDocumentIndexes) {
                    // The file name is the term itself, e.g. "river.json". Unindented output keeps
                    // the many term files small.
                    var termFilePath = new TraversablePath(index.Output).Combine($"{termDefinition.Key}.json");
                    var termJson = JsonConvert.SerializeObject(new TermDefinition(termDefinition.Key, termDefinition.Value), Newtonsoft.Json.Formatting.None);
                    await storageLoader.Save(termFilePath, termJson);
                }

                // Document references are important to útilize.
                var documents = new DocumentDefinitionIndex();
                foreach (var documentIndex in targetIndexes) {
                    documents.refs.Add(new DocumentDefinition(documentIndex.Value));
                }

                // Save the index. This should be one gigantic document that contains the title and description for each document (but nothing more).
                var fileDefinitionOutputFilePath = new TraversablePath(index.Output).Combine($"_documents.json");
                var documentsDefinition = JsonConvert.SerializeObject(documents, Newtonsoft.Json.Formatting.Indented);
                await storageLoader.Save(fileDefinitionOutputFilePath, documentsDefinition);
            }
        }
    }

    // Used to build a document with term references.
    class TermDefinition
    {
        /// <summary>
        /// The lowercase property names are written as the JSON keys.
        /// </summary>
        public List<long> refs { get; } = new List<long>();

        public TermDefinition(string term, ICollection<long> refs)
        {
            this.term = term;
            this.refs = refs.ToList();
        }

        public string term { get; private set; }
    }

    class DocumentDefinition
    {
        public DocumentDefinition(DocumentIndex index)
        {
            // ix is the same number listed in the term files' refs, which links a term to a
            // document.
            this.ix = index.Index;
            this.uri = index.Uri.ToString();
            this.title = index.Title;
            this.summary = index.Summary;
        }

        // Index interval is the index from the index document (redundant but smaller output size).
        public long ix { get; private set; }
        public string uri { get; private set; }
        public string title { get; private set; }
        public string summary { get; private set; }
    }

    // Used to build a list of Documents (used when the JSON file is serialized).
    class DocumentDefinitionIndex
    {
        public DocumentDefinitionIndex()
        { 

        }
        public List<DocumentDefinition> refs { get; set; } = new List<DocumentDefinition>();
    }

    // Used internally to hold the documen definition.
    class DocumentIndex
    {
        /// <summary>
        /// Shared by every indexer in the process. Numbers start at 1 and are never reused while
        /// the process runs.
        /// </summary>
        private static long runningIndex = 0;

        public DocumentIndex(TraversablePath uri, string title, string summary, IEnumerable<string> words)
        {
            this.Index = DocumentIndex.runningIndex = DocumentIndex.runningIndex + 1;
            this.Uri = uri;
            this.Title = title;
            this.Summary = summary;
            this.Words = words;
        }
        public long Index { get; private set; }
        public TraversablePath Uri { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
        public IEnumerable<string> Words { get; set; }
    }

    // Used to build a list of Documents.
    class DocumentList
    {
        public DocumentList()
        {
            Documents = new List<DocumentIndex>();
        }
        public List<DocumentIndex> Documents { get; private set; }
    }
}
