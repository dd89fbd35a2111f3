/*
 * Declares a disposable loader that reads and writes text or streams at TraversablePath locations,
 * lists files and folders, and signals changes through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Loaders
{
    public interface ILoader : IDisposable
    {
        Task<string> Load(TraversablePath file);
        Task<Stream> LoadStream(TraversablePath file);
        Task<bool> Save(TraversablePath file, string content);
        /// <summary>
        /// Writing goes through a caller-supplied delegate that receives the stream and returns its
        /// own success flag.
        /// </summary>
        Task<bool> SaveStream(TraversablePath file, Func<Stream, Task<bool>> write);
        /// <summary>
        /// The default pattern "^.*$" is anchored at both ends and matches any name.
        /// </summary>
        Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$");
        Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$");
        Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$");
        bool CanFind { get; }
        bool CanSave { get; }
        bool CanWatch { get; }
        Task Watch(Action changed);
    }
}
