using System.Collections.Generic;

namespace Soltelin.Common.Generate
{
    // Configures the indexing of the documents.
    public class IndexOptions
    {
        // Glob expression that matches the paths of the documents to be indexed.
        public ICollection<string> Paths { get; set; }

        // Where to output the index files.
        public string Output { get; set; }

        // The minimum length of a word to be indexed.
        // Typically stop-words are short words like "a" and "the" which are usually too general to be indexed as-is.
        public int MinimumWordLength { get; set; }

        // Allows some words to be excluded as they are used too prolifically.
        public ICollection<string> ExcludedWords { get; set; }
    }
}
