/*
 * Reads, lists and writes template files under a root folder on the local disk. Each
 * TraversablePath is combined with the root to get a disk path, and the listing methods map disk
 * paths back through the given path's Combine. SaveStream creates the target folder before handing
 * a fresh file stream to the caller's writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Soltelin.Common.Generate.Loaders
{
    public class FileSystemLoader : BaseLoader
    {
        string path = null;

        public FileSystemLoader(string path)
        {
            this.path = path;

            // The root must already exist; a null or missing folder throws here rather than on
            // first use.
            if(Directory.Exists(path) == false)
            {
                throw new Exception($"Path is a required option for the filesystem, or the folder {path} does not exist.");
            }
        }

        public override bool CanFind => true;

        public override bool CanSave => true;

        public override bool CanWatch => true;

        public string ProcessPath { get { return path; } }

        public override async Task<IEnumerable<TraversablePath>> Files(TraversablePath path, string pattern = "^.*$")
        {
            // The pattern is matched against the full disk path returned by EnumerateFiles, root
            // included, so an anchored pattern must allow for that prefix.
            return Directory.EnumerateFiles(Path.Combine(ProcessPath, path.SystemPath)).Where(r => Regex.IsMatch(r, pattern)).Select(r => path.Combine(r));
        }

        public override async Task<IEnumerable<TraversablePath>> Folders(TraversablePath path, string pattern = "^.*$")
        {
            return Directory.EnumerateDirectories(Path.Combine(ProcessPath, path.SystemPath)).Where(r => Regex.IsMatch(r, pattern)).Select(r => path.Combine(r));
        }

        public override async Task<IEnumerable<TraversablePath>> Find(TraversablePath path, string pattern = "^.*$")
        {
            // Searches all subfolders, then strips the root and surrounding separators before
            // matching, e.g. root "/srv/t" and file "/srv/t/a/b.html" give "a/b.html".
            return Directory.GetFiles(Path.Combine(ProcessPath, path.SystemPath.TrimStart('/', '\\')), "*.*", SearchOption.AllDirectories).Select(r => r.Substring(ProcessPath.Length).Trim('/', '\\')).Where(r => Regex.IsMatch(r, pattern)).Select(r => path.Combine(r));
        }

        public override async Task<Stream> LoadStream(TraversablePath file)
        {
            // Leading separators are trimmed so Path.Combine does not treat the second part as
            // rooted and discard ProcessPath.
            var fileProcessPath = Path.Combine(ProcessPath, file.SystemPath.TrimStart('/', '\\'));

            if (File.Exists(fileProcessPath) == false)
            {
                // The message shows the TraversablePath, not the disk path.
                throw new FileNotFoundException($"The file {file.ToString()} could not be found.");
            }

            // Opened read-only; the caller owns and disposes the stream, as BaseLoader.Load does.
            return new FileStream(fileProcessPath, FileMode.Open, FileAccess.Read);
        }

        public override async Task<bool> SaveStream(TraversablePath file, Func<Stream, Task<bool>> write)
        {
            var path = new TraversablePath(file);
            // When the path names a file, Relative(".") gives the folder that is created below.
            if(path.HasFilename == true)
            {
                path = path.Relative(".");
            }

            // Prefixing "." keeps a leading separator from making the combined path rooted, so it
            // stays under ProcessPath.
            var savePath = Path.Combine(ProcessPath, "." + path.SystemPath);
            if (Directory.Exists(savePath) == false)
            {
                Directory.CreateDirectory(savePath);
            }

            var fileProcessPath = Path.Combine(ProcessPath, "." + file.SystemPath);
            // FileMode.Create replaces an existing file, and the writer's result becomes the
            // return value.
            using (var stream = new FileStream(fileProcessPath, FileMode.Create, FileAccess.Write))
            {
                return await write(stream);
            }
        }
    }
}
