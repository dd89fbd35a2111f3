/*
 * Supplies default behaviour for loaders: text loading and saving are built on the stream methods,
 * while the capability flags, saving and watching default to unsupported, so a subclass only has
 * to provide LoadStream and the three listing methods.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Loaders
{
    public abstract class BaseLoader : ILoader
    {
        /// <summary>
        /// Callers can check these flags before calling Find, SaveStream or Watch; a subclass that
        /// supports one overrides both the flag and the method.
        /// </summary>
        public virtual bool CanFind => false;

        public virtual bool CanSave => false;

        public virtual bool CanWatch => false;

        /// <summary>
        /// Reads the whole stream from LoadStream as text, and disposes both reader and stream
        /// before returning.
        /// </summary>
        public virtual async Task<string> Load(TraversablePath file)
        {
            using (var stream = await LoadStream(file))
            {
                using (var sr = new StreamReader(stream))
                {
                    return await sr.ReadToEndAsync();
                }
            }
        }

        public virtual async Task<bool> Save(TraversablePath file, string content)
        {
            // Wraps content in a StreamWriter callback; because SaveStream throws here, Save
            // throws unless a subclass overrides SaveStream. Disposing the writer also closes the
            // stream it was given.
            return await SaveStream(file, async (stream) =>
            {
                using (var sr = new StreamWriter(stream))
                {
                    await sr.WriteAsync(content);

                    return true;
                }
            });
        }

        public virtual Task<bool> SaveStream(TraversablePath file, Func<Stream, Task<bool>> write)
        {
            throw new NotSupportedException();
        }

        public virtual Task Watch(Action changed)
        {
            throw new NotSupportedException();
        }

        public virtual void Dispose()
        {
        }

        public abstract Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$");

        public abstract Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$");

        public abstract Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$");

        public abstract Task<Stream> LoadStream(TraversablePath file);
    }
}
