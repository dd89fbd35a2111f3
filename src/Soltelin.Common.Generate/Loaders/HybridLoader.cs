/*
 * Combines several loaders into one path tree, each mounted under a top-level folder name. Each
 * call takes the first segment of the path as the mount key and turns the rest into a path from
 * that loader's root. It then forwards the call, and the listing methods put the key back in front
 * of every returned path. A path with no segments or with an undefined key throws. Dispose and
 * Watch go out to every sub-loader.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace Soltelin.Common.Generate.Loaders
{
    public class HybridLoader : BaseLoader, ILoader
    {
        /// <summary>
        /// Maps each mount folder name to the loader that serves paths under it.
        /// </summary>
        private IDictionary<string, ILoader> subLoaders = new ConcurrentDictionary<string, ILoader>();

        public HybridLoader(IDictionary<string, ILoader> loaders = null)
        {
            if (loaders != null)
            {
                foreach (KeyValuePair<string, ILoader> loader in loaders)
                {
                    this.Define(loader.Key, loader.Value);
                }
            }
        }

        /// <summary>
        /// The result of splitting a path: its first segment, the loader mounted there (null if
        /// none), and the remaining path.
        /// </summary>
        public class HybridKey
        {
            public string Key { get; set; }
            public ILoader Loader { get; set; }
            public TraversablePath Path { get; set; }
        }

        public override bool CanFind => true;

        public override bool CanSave => true;

        private static Regex nameExpression = new Regex(@"^(?:\\|\/){0,1}(.*?)(?:\\|\/|$)(.*)", RegexOptions.Compiled);

        public ICollection<ILoader> Loaders => this.subLoaders.Values;

        /// <summary>
        /// Names containing "/" or "\" are rejected, and defining the same name twice throws. For
        /// example, after Define("templates", x), the path templates/a/b.txt is served by x.
        /// </summary>
        public void Define(string folder, ILoader loader)
        {
            if (folder.Contains("/") || folder.Contains(@"\"))
            {
                throw new Exception("Path root must not contain a folder structure.");
            }

            if (this.subLoaders.ContainsKey(folder))
            {
                throw new Exception($"A loader is already defined for loader key {folder}.");
            }

            folder = folder.Trim(new char[] { '/', '\\' });

            this.subLoaders[folder] = loader;
        }

        /// <summary>
        /// Returns null for an empty path, so every caller throws. For the items templates, a,
        /// b.txt, Key is "templates" and Path is RootPath combined with the items ".", "a",
        /// "b.txt". Loader stays null when no loader is defined for the key.
        /// </summary>
        private HybridKey GetKey(TraversablePath path)
        {
            if (path.Items.Count < 1)
            {
                return null;
            }

            var list = new List<string>(new string[] { "." });
            list.AddRange(path.Items.Skip(1));

            var hybridKey = new HybridKey()
            {
                Key = path.Items.First(),
                Path = TraversablePath.RootPath.Combine(new TraversablePath(list))
            };

            if (this.subLoaders.ContainsKey(hybridKey.Key))
            {
                hybridKey.Loader = this.subLoaders[hybridKey.Key];
            }

            return hybridKey;
        }

        public async override Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$")
        {
            var key = GetKey(path);

            if (key != null && key.Loader != null)
            {
                var result = await key.Loader.Files(key.Path, pattern);

                // The sub-loader returns paths relative to its own root; putting the key back in
                // front makes them usable with this loader again.
                return result.Select(f => TraversablePath.From(key.Key).Combine(f));
            }

            throw new Exception($"Loader for {path} not defined.");
        }

        public async override Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$")
        {
            var key = GetKey(path);

            if (key != null && key.Loader != null)
            {
                var result = await key.Loader.Find(key.Path, pattern);

                return result.Select(f => TraversablePath.From(key.Key).Combine(f));
            }

            throw new Exception($"Loader for {path} not defined.");
        }

        public async override Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$")
        {
            var key = GetKey(path);

            if (key != null && key.Loader != null)
            {
                var result = await key.Loader.Folders(key.Path, pattern);

                return result.Select(f => TraversablePath.From(key.Key).Combine(f));
            }

            throw new Exception($"Loader for {path} not defined.");
        }
        public async override Task<Stream> LoadStream(TraversablePath file)
        {
            var key = GetKey(file);

            if (key != null && key.Loader != null)
            {
                // Single-file calls return the sub-loader's result unchanged, since no path comes
                // back.
                return await key.Loader.LoadStream(key.Path);
            }

            throw new Exception($"Loader for {file} not defined.");
        }

        public async override Task<bool> SaveStream(TraversablePath file, Func<Stream, Task<bool>> write)
        {
            var key = GetKey(file);

            if (key != null && key.Loader != null)
            {
                return await key.Loader.SaveStream(key.Path, write);
            }

            throw new Exception($"Loader for {file} not defined.");
        }

        /// <summary>
        /// The hybrid disposes every loader it holds, so loaders passed to it should not be
        /// disposed elsewhere.
        /// </summary>
        public override void Dispose()
        {
            foreach (var r in this.subLoaders.Values)
            {
                r.Dispose();
            }
        }

        /// <summary>
        /// Only loaders whose CanWatch is true are watched. They run one after another: each Watch
        /// starts only after the previous task completes.
        /// </summary>
        public async override Task Watch(Action changed)
        {
            foreach (var loader in subLoaders.Values.Where(r => r.CanWatch))
            {
                await loader.Watch(changed);
            }
        }
    }
}
