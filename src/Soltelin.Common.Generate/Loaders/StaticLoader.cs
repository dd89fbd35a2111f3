/*
 * Keeps files in memory as a list of path and byte pairs and answers the loader's listing, search,
 * load and save calls from that list. Add seeds entries from UTF-8 text, SaveStream stores
 * whatever a callback writes, and LoadStream hands back a stream over the stored bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;

namespace Soltelin.Common.Generate.Loaders
{
    public class StaticContent
    {
        private TraversablePath path;

        public TraversablePath Path { get => this.path; set => this.path = value; }
        public byte[] Content { get; set; }
    }

    public class StaticLoader : BaseLoader
    {
        public override bool CanFind => true;

        public override bool CanSave => true;

        private IList<StaticContent> contents = new List<StaticContent>();

        public override async Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$")
        {
            return this.contents
                .Where(s => Regex.IsMatch(s.Path.Name, pattern) && s.Path.ContainedIn(path))
                .Select(s => s.Path);
        }

        public override async Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$")
        {
            // Entries deeper than one level below path are cut to their first path.Length + 1
            // items, giving the immediate child folder; e.g. path a/b with entry a/b/c/d.txt
            // yields a/b/c. Distinct merges children shared by several entries using
            // TraversablePath equality.
            return this.contents
                .Where(c => c.Path.SubfolderOf(path) && c.Path.Length > path.Length + 1)
                .Select(c => new TraversablePath(c.Path.Items.Take(path.Length + 1).ToList(), false))
                .Where(f => Regex.IsMatch(f.Name, pattern))
                .Distinct();
        }

        public override async Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$")
        {
            // Unlike Files, this uses SubfolderOf and keeps only paths that have a filename.
            return this.contents
                .Where(s => s.Path.SubfolderOf(path) && s.Path.HasFilename)
                .Where(s => Regex.IsMatch(s.Path.Name, pattern))
                .Select(s => s.Path);
        }

        public override async Task<Stream> LoadStream(TraversablePath file)
        {
            // Add never checks for duplicates, so the earliest matching entry wins.
            foreach (var r in this.contents)
            {
                if (r.Path == file)
                {
                    return new MemoryStream(r.Content);
                }
            }

            // Thrown when no stored path equals file.
            throw new FileNotFoundException();
        }

        public override async Task<bool> SaveStream(TraversablePath file, Func<Stream, Task<bool>> write)
        {
            var stream = new MemoryStream();

            // If write returns false, nothing is stored. TryGetBuffer exposes the stream's
            // internal array, which can be longer than the data, so only buffer.Count bytes are
            // copied.
            if (await write(stream) && stream.TryGetBuffer(out var buffer))
            {
                var content = new StaticContent()
                {
                    Path = file,
                    Content = new byte[buffer.Count]
                };

                Array.Copy(buffer.Array, content.Content, buffer.Count);

                // An existing entry keeps its list position and only gets the new bytes.
                var existing = this.contents.FirstOrDefault(c => c.Path == file);

                if (existing != null)
                {
                    existing.Content = content.Content;
                }
                else
                {
                    this.contents.Add(content);
                }

                return true;
            }

            return false;
        }

        public void Add(string folder, string file, string content)
        {
            Add(TraversablePath.From(folder).Combine(file), content);
        }

        public void Add(TraversablePath path, string content)
        {
            StaticContent c = new StaticContent();

            c.Path = path;

            // Text is stored as UTF-8, so LoadStream returns those bytes.
            c.Content = Encoding.UTF8.GetBytes(content);

            this.contents.Add(c);
        }
    }
}
