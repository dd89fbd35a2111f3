/*
 * Models a slash-separated path as an array of segments plus a flag telling whether the last
 * segment is a file name. The constructor turns backslashes into forward slashes and splits the
 * text, and Path rebuilds text from the segments, adding a leading slash for absolute paths and a
 * trailing one for folders. Relative and its wrappers walk "." and ".." segments against the
 * current folder, while Transform rewrites segments with colon-separated glob rules. Glob patterns
 * become regular expressions cached in a static dictionary shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Soltelin.Common
{
    public class TraversablePath
    {
        static Regex driveLetter = new Regex("^[a-z]:[/]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static char primaryPathSep = '/';
        static char altPathSep = '\\';
        static string[] relativeList = new string[] { ".", ".." };
        /// <summary>
        /// Maps each glob pattern string to its compiled case-insensitive regex, filled on first
        /// use by Glob.
        /// </summary>
        static IDictionary<string, Regex> compiledRegex = new Dictionary<string, Regex>();

        private string[] items;
        private bool hasFilename;

        public TraversablePath(string path, bool? hasFile = null, bool assumeRelative = false)
        {
            path = path.Replace(altPathSep, primaryPathSep);

            // With assumeRelative, "a/b" becomes "./a/b", so IsRelative later sees the "."
            // segment; absolute and drive-letter paths are left as they are.
            if (assumeRelative && !path.StartsWith("/") && !path.StartsWith("./") && !driveLetter.IsMatch(path))
            {
                path = "./" + path;
            }

            var trailingSep = path.EndsWith($"{primaryPathSep}");
            // Empty segments are dropped, so "/a//b" gives [a, b] and "/" gives no items.
            items = path.TrimEnd(primaryPathSep).Split(primaryPathSep, StringSplitOptions.RemoveEmptyEntries);
            // A file name is inferred when the text has no trailing slash and the last segment
            // contains a dot but is not "." or "..": "docs/readme.md" gives true, while "docs/"
            // and "a/.." give false.
            hasFilename = hasFile ?? (trailingSep ? false : items.Any() && items.Last().Contains(".") && !relativeList.Contains(items.Last()));
        }

        public TraversablePath(ICollection<string> items, bool? hasFile = null)
        {
            this.items = items.ToArray();
            this.hasFilename = hasFile ?? (items.Any() && items.Last().Contains(".") && !relativeList.Contains(items.Last()));
        }

        public TraversablePath(TraversablePath path)
        {
            this.items = path.items.ToArray();
            this.hasFilename = path.hasFilename;
        }

        /// <summary>
        /// Rebuilds the text: items [home, user] as a folder give "home/user/", then "/home/user/";
        /// [".", "a"] stays "./a/", and "c:/x/" keeps its drive letter without a leading slash.
        /// </summary>
        public string Path
        {
            get
            {
                var path = string.Join($"{primaryPathSep}", items) + (hasFilename ? "" : $"{primaryPathSep}");

                if (!driveLetter.IsMatch(path) && !IsRelative)
                {
                    path = "/" + path;
                }

                // Needed for the empty path, which yields "/" and then "//" after the prefix, and
                // ends as "/".
                while (path.Contains("//"))
                    path = path.Replace("//", "/");

                return path;
            }
        }

        public TraversablePath Transform(string rule)
        {
            int idx = 0;
            int jdx = 0;

            var glob_list = rule.Split('/');
            var path_list = new List<string>();

            while (jdx < glob_list.Length)
            {
                var token = glob_list[jdx].Split(':');

                var glob = token[0];
                var repl = token.Length > 1 ? token[1] : null;

                var glob_rem = glob_list.Length - jdx;
                var path_rem = items.Length - idx;

                if (glob != "**" && idx < items.Length && Glob(glob, items[idx]))
                {
                    var path = items[idx];

                    if (repl != null)
                    {
                        path = GlobReplace(glob, path, repl);

                        if (!string.IsNullOrWhiteSpace(path))
                            path_list.Add(path);
                    }

                    idx++;
                    jdx++;
                }
                else if (glob == "**" && glob_rem <= path_rem)
                {
                    // Here idx is below items.Length because glob_rem is at least 1 and not above
                    // path_rem; jdx stays put, so "**" keeps consuming segments.
                    var path = items[idx];
                    path_list.Add(path); idx++;
                }
                else if (glob == "**" && glob_rem > path_rem)
                {
                    jdx++;
                }
                else if (glob == "" && !string.IsNullOrWhiteSpace(repl))
                {
                    path_list.Add(repl);
                    jdx++;
                }
                else
                {
                    return this;
                }
            }

            return new TraversablePath(path_list);
        }

        /// <summary>
        /// Translates the glob into a regex once and caches it: "*" becomes a lazy ".*?", "**"
        /// becomes ".*", "." is escaped, and other characters pass through. The pattern is anchored
        /// only at its end with "$", and matching ignores case.
        /// </summary>
        bool Glob(string glob, string input)
        {
            if (compiledRegex.ContainsKey(glob))
            {
                return compiledRegex[glob].IsMatch(input);
            }
            else
            {
                var sb = new System.Text.StringBuilder();

                var rest = glob;
                while (rest.Length > 0)
                {
                    if (rest.StartsWith("*/"))
                    {
                        sb.Append(".*?/");
                        rest = rest.Substring(2);
                    }
                    else if (rest.StartsWith("**/"))
                    {
                        sb.Append("(.*/){0,1}");
                        rest = rest.Substring(3);
                    }
                    else if (rest.StartsWith("."))
                    {
                        sb.Append("[.]");
                        rest = rest.Substring(1);
                    }
                    else if (rest.StartsWith("**"))
                    {
                        sb.Append(".*");
                        rest = rest.Substring(2);
                    }
                    else if (rest.StartsWith("*"))
                    {
                        sb.Append(".*?");
                        rest = rest.Substring(1);
                    }
                    else
                    {
                        sb.Append(rest[0]);
                        rest = rest.Substring(1);
                    }
                }

                sb.Append("$");

                compiledRegex[glob] = new Regex(sb.ToString(), RegexOptions.Compiled | RegexOptions.IgnoreCase);

                return compiledRegex[glob].IsMatch(input);
            }
        }

        public bool Glob(string glob)
        {
            return Glob(glob, Path);
        }

        /// <summary>
        /// Turns each "*" of glob into a capture group and substitutes the captures, in order, for
        /// the "*" characters of output: glob "*.txt", input "a.txt" and output "*.md" give "a.md".
        /// If the match fails there are no groups, so output comes back with its "*" untouched.
        /// </summary>
        string GlobReplace(string glob, string input, string output)
        {
            var regex = "^" + glob.Replace(".", "[.]").Replace("*", "(.*?)") + "$";

            var match = Regex.Match(input, regex);

            var nth_glob = 1;

            int output_glob;
            while (nth_glob < match.Groups.Count && (output_glob = output.IndexOf("*")) > -1)
            {
                output = output.Splice(output_glob, 1, match.Groups[nth_glob].Value);
                nth_glob++;
            }

            return output;
        }

        public string SystemPath { get { return Path.Replace(primaryPathSep, System.IO.Path.DirectorySeparatorChar); } }
        /// <summary>
        /// True for the empty path and for a single file name with no folder.
        /// </summary>
        public bool Root { get { return items.Length == 0 || (hasFilename && items.Length == 1); } }
        public bool HasFilename { get { return hasFilename; } }
        public ICollection<string> Items => items;
        public TraversablePath Relative(string path, bool? hasFile = null)
        {
            return Relative(new TraversablePath(path, hasFile));
        }

        /// <summary>
        /// Starts from the folder of this path, dropping a file name, then appends each segment of
        /// relativePath, skipping "." and popping one segment on "..". From "/a/b.txt", "../c"
        /// gives [c]; a ".." with nothing left throws RootTraversalException. Leading slashes in
        /// relativePath have no effect, since the split drops empty segments.
        /// </summary>
        public TraversablePath Relative(TraversablePath relativePath)
        {
            var resultPath = new List<string>(items);
            if (hasFilename)
            {
                resultPath.RemoveAt(resultPath.Count - 1);
            }

            foreach (var one in relativePath.Items)
            {
                if (one == "..")
                {
                    if (resultPath.Count == 0)
                        throw new RootTraversalException("Can not traverse backwards beyond the path root.");
                    else
                        resultPath.RemoveAt(resultPath.Count - 1);
                }
                else if (one == ".")
                {
                }
                else
                {
                    resultPath.Add(one);
                }
            }

            return new TraversablePath(resultPath);
        }

        public TraversablePath RelativeTo(TraversablePath src)
        {
            // Compares the rendered texts by prefix, ignoring case: "/a/b/c.txt" relative to "/a/"
            // gives "./b/c.txt"; without that prefix a copy of this path is returned.
            if (this.ToString().StartsWith(src.ToString(), StringComparison.CurrentCultureIgnoreCase))
            {
                return new TraversablePath("./" + this.ToString().Substring(src.ToString().Length));
            }
            return new TraversablePath(this);
        }

        /// <summary>
        /// Two nulls are equal and a null left side differs from any non-null right side; otherwise
        /// Equals decides, and it returns false for a null argument.
        /// </summary>
        public static bool operator ==(TraversablePath one, TraversablePath two)
        {
            if (Object.Equals(one, null) && Object.Equals(two, null))
                return true;
            else if (Object.Equals(one, null) && !Object.Equals(two, null))
                return false;
            else
                return one.Equals(two);
        }
        public static bool operator !=(TraversablePath one, TraversablePath two)
        {
            if (Object.Equals(one, null) && Object.Equals(two, null))
                return false;
            else if (Object.Equals(one, null) && !Object.Equals(two, null))
                return true;
            else
                return !one.Equals(two);
        }
        public override bool Equals(object obj)
        {
            if (obj is TraversablePath)
            {
                var parameter = obj as TraversablePath;

                return parameter.Items.SequenceEqual(this.Items) && parameter.HasFilename == this.HasFilename && parameter.Root == this.Root;
            }
            else
                return base.Equals(obj);
        }
        /// <summary>
        /// Sums the segment hashes, so equal segment sequences always hash alike, while the order
        /// of segments does not affect the result.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = 42;
            foreach (var item in items)
                hash += item.GetHashCode();
            return hash;
        }

        public override string ToString()
        {
            return Path;
        }

        public static TraversablePath From(string path) => new TraversablePath(path);

        public int Length => Items.Count;

        public string this[int index] => items[index];

        public string Name => Root ? "/" : items.Last();
        /// <summary>
        /// Relative(".") keeps only the folder segments; the result's file flag is inferred again
        /// from its last segment.
        /// </summary>
        public TraversablePath Folder => Relative(".");

        public TraversablePath Combine(TraversablePath path) => Relative(path);
        public TraversablePath Combine(string path) => Relative(path);

        public bool ContainedIn(TraversablePath parent)
        {
            if (parent.HasFilename)
                throw new Exception($"Cant find subfolders of file paths.");
            // Only a direct child matches, with exactly one segment more than parent; SubfolderOf
            // below accepts any depth.
            return parent.Length < Length && Items.Take(parent.Length).SequenceEqual(parent.Items) && Length == parent.Length + 1;
        }

        public bool SubfolderOf(TraversablePath parent)
        {
            if (parent.HasFilename)
                throw new Exception($"Cant find subfolders of file paths.");
            return parent.Length < Length && Items.Take(parent.Length).SequenceEqual(parent.Items);
        }

        public bool EndsWith(string ending) => Length > 0 && items.Last().EndsWith(ending);

        /// <summary>
        /// Concatenates text, so "/a/" plus "b.txt" gives "/a/b.txt", which the constructor then
        /// reads as a file.
        /// </summary>
        public TraversablePath Append(string ending) => new TraversablePath(ToString() + ending);

        public static TraversablePath RootPath => From("/");

        public bool IsRelative => items.Length > 0 && relativeList.Contains(items[0]);

        public static implicit operator TraversablePath(string val) => new TraversablePath(val);

        public TraversablePath ChangeExtension(string from, string to)
        {
            if (!HasFilename || !EndsWith(from))
                throw new Exception("File does not have a filename or does not end with the extension");

            var filename = items.Last();
            // For "/a/b.txt" with from ".txt" and to ".md", "b" plus ".md" gives "b.md", which is
            // placed back into folder [a].
            var newFilename = filename.Substring(0, filename.Length - from.Length) + to;

            return Folder.Relative("./" + newFilename);
        }
    }

    public class RootTraversalException : Exception
    {
        public RootTraversalException(string msg = null) : base(msg) { }
    }
}
