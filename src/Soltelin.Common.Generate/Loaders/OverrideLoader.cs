/*
 * Wraps another loader and swaps selected paths for replacement paths before forwarding each file
 * or listing call. Capability flags, Watch and Dispose pass straight through. A path is redirected
 * only if it is equal, as a dictionary key under TraversablePath's equality, to a registered path.
 * Paths below a redirected folder are therefore forwarded unchanged.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Loaders
{
    public class OverrideLoader : ILoader
    {
        private ILoader underlyingLoader;
        /// <summary>
        /// Maps a requested path to its replacement. The lookup happens once, so a replacement that
        /// is itself a key is not followed further.
        /// </summary>
        private IDictionary<TraversablePath, TraversablePath> overrides = new Dictionary<TraversablePath, TraversablePath>();

        public OverrideLoader(ILoader loader)
        {
            this.underlyingLoader = loader;
        }

        /// <summary>
        /// Calling this again for the same path replaces the earlier redirection.
        /// </summary>
        public void Override(TraversablePath path, TraversablePath redirection)
        {
            this.overrides[path] = redirection;
        }

        /// <summary>
        /// Returns the path unchanged when it has no entry.
        /// </summary>
        private TraversablePath FindOverride(TraversablePath path)
        {
            if (overrides.ContainsKey(path))
            {
                return overrides[path];
            }

            return path;
        }

        public bool CanFind => this.underlyingLoader.CanFind;

        public bool CanSave => this.underlyingLoader.CanSave;

        public bool CanWatch => this.underlyingLoader.CanWatch;

        public Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$")
        {
            return this.underlyingLoader.Files(FindOverride(path), pattern);
        }

        public Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$")
        {
            return this.underlyingLoader.Find(FindOverride(path), pattern);
        }

        public Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$")
        {
            return this.underlyingLoader.Folders(FindOverride(path), pattern);
        }

        public Task<string> Load(TraversablePath file)
        {
            return this.underlyingLoader.Load(FindOverride(file));
        }

        public Task<Stream> LoadStream(TraversablePath file)
        {
            return this.underlyingLoader.LoadStream(FindOverride(file));
        }

        public Task<bool> Save(TraversablePath file, string content)
        {
            return this.underlyingLoader.Save(FindOverride(file), content);
        }

        public Task<bool> SaveStream(TraversablePath file, System.Func<Stream, Task<bool>> write)
        {
            return this.underlyingLoader.SaveStream(FindOverride(file), write);
        }

        public Task Watch(System.Action changed)
        {
            return this.underlyingLoader.Watch(changed);
        }

        /// <summary>
        /// Disposing the wrapper disposes the wrapped loader too.
        /// </summary>
        public void Dispose()
        {
            this.underlyingLoader.Dispose();
        }
    }
}
