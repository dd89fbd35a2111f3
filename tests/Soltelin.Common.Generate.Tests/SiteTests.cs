/*
 * Three end-to-end tests, each writing into its own new temp folder, which is not deleted
 * afterwards. One generates a whole site from the test data and checks the published HTML, CSS and
 * image. One indexes a parsed document and publishes one JSON file per term plus a document list.
 * One runs the optimiser over hand-written files and checks that CSS and JS are minified into
 * single files referenced from the page.
 */
using Soltelin.Common.Generate.HTML;
using Soltelin.Common.Generate.Loaders;
using Soltelin.Generate.Optimizer;
using Soltelin.Generate.Publisher;
using Xunit;

namespace Soltelin.Common.Generate.Tests
{
    public class SiteTests
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every call gets a new folder.
        /// </summary>
        private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "generate-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public async Task Generate_PublishesSiteFromSources()
        {
            var output = TempFolder();
            // Sources come from the Data/site folder copied next to the test assembly.
            await new GenerationHandler(new GenerationOptions { Root = Path.Combine(AppContext.BaseDirectory, "Data", "site"), PublishPath = output }).Generate();

            var index = File.ReadAllText(Path.Combine(output, "index.html"));
            Assert.StartsWith("<!DOCTYPE html>", index);
            Assert.Contains("<title>Home</title>", index);
            Assert.Contains("<link rel=\"stylesheet\" href=\"/css/site.css\">", index);
            // One Contains over the whole fragment checks that the rendered parts appear next to
            // each other and in this order, not just that each is present.
            Assert.Contains("<div class=\"card\"><h2>Fruit</h2><ul><li class=\"odd\">Apples<b>*</b></li><li>Pears</li></ul></div><p>Row 2</p><p>Row 3</p><footer>Footer text</footer><a href=\"/about.html\">About</a>"
                + "<img src=\"data:image/gif;base64,R0lGODlhAQABAAAAACw=\"><span title=\"a/b\">Note</span>", index);
            Assert.Contains("<p>About us</p>", File.ReadAllText(Path.Combine(output, "about.html")));
            // Published CSS is expected to refer to the image by a root-relative path.
            Assert.Contains("url(/img/logo.png)", File.ReadAllText(Path.Combine(output, "css", "site.css")));
            Assert.True(File.Exists(Path.Combine(output, "img", "logo.png")));
        }

        [Fact]
        public async Task IndexDocument_PublishesTermsAndDocuments()
        {
            var output = TempFolder();
            var indexer = new DocumentIndexer(new SourcesObject
            {
                Indexes = new[] { new IndexOptions { Paths = new[] { "/**" }, Output = "/search", MinimumWordLength = 3, ExcludedWords = new[] { "and" } } }
            });
            var document = HTMLDocument.Parse("<html><head><title>Pets</title><meta name=\"description\" content=\"All pets\"/></head><body><p>Cats and dogs</p><script>var hidden;</script></body></html>");

            await indexer.IndexDocument(document, "/pets.html");
            await indexer.PublishIndexes(new FileSystemLoader(output));

            // Terms are stored lower-case, one file per term. "and" is excluded, and text inside
            // the script is not indexed.
            Assert.Contains("\"term\":\"cats\"", File.ReadAllText(Path.Combine(output, "search", "cats.json")));
            Assert.False(File.Exists(Path.Combine(output, "search", "and.json")));
            Assert.False(File.Exists(Path.Combine(output, "search", "hidden.json")));
            // The page's description meta becomes the document summary.
            Assert.Contains("\"summary\": \"All pets\"", File.ReadAllText(Path.Combine(output, "search", "_documents.json")));
            // Indexing the same path a second time throws.
            await Assert.ThrowsAsync<Exception>(() => indexer.IndexDocument(document, "/pets.html"));
        }

        [Fact]
        public async Task Optimize_MinifiesAndConsolidatesCssAndJs()
        {
            var output = TempFolder();
            Directory.CreateDirectory(Path.Combine(output, "css"));
            Directory.CreateDirectory(Path.Combine(output, "js"));
            File.WriteAllText(Path.Combine(output, "css", "a.css"), "body {\n  color: #ff0000;\n}\n");
            File.WriteAllText(Path.Combine(output, "css", "b.css"), "p {  margin: 0px; }");
            File.WriteAllText(Path.Combine(output, "js", "a.js"), "function add(first, second) {\n  return first + second;\n}\nadd(1, 2);\n");
            File.WriteAllText(Path.Combine(output, "index.html"), "<html><head><link rel=\"stylesheet\" href=\"/css/a.css\"/><link rel=\"stylesheet\" href=\"/css/b.css\"/></head><body><script src=\"/js/a.js\"></script></body></html>");

            await new SiteOptimizer(new FileSystemLoader(output), new GenerationOptions(), new SourcesObject
            {
                Optimizer = new OptimizerOptions { MinifyCSS = true, MinifyJS = true, ConsolidateCSS = true, ConsolidateJS = true }
            }).Optimize();

            var page = HTMLDocument.Parse(File.ReadAllText(Path.Combine(output, "index.html")));
            // After consolidation, exactly one link and one script should remain in the page.
            var link = Assert.Single(page.Descendants().OfType<HTMLElement>(), e => e.Name == "link");
            var script = Assert.Single(page.Descendants().OfType<HTMLElement>(), e => e.Name == "script");
            Assert.StartsWith("/cons/", link.Attribute("href").Value);
            // Shows the minified result: "#ff0000" becomes "#f00", "0px" becomes "0", whitespace
            // is dropped, and a.css comes before b.css on separate lines, as the links were
            // ordered.
            Assert.Equal("body{color:#f00}\np{margin:0}", File.ReadAllText(Path.Combine(output, link.Attribute("href").Value.TrimStart('/'))).Trim());
            // Parameters are renamed to n and t, and the trailing semicolon is dropped.
            Assert.Equal("function add(n,t){return n+t}add(1,2)", File.ReadAllText(Path.Combine(output, script.Attribute("src").Value.TrimStart('/'))).Trim());
        }
    }
}
