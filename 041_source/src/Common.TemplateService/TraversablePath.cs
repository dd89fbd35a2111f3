/*
 * Holds a slash-separated path as an array of segments plus a flag saying whether the last segment
 * is a file name, and rebuilds the text form on demand. Input strings have backslashes turned into
 * forward slashes and are split on '/', with empty segments dropped. Navigation members build new
 * instances from a copy of the segments, resolving "." and ".." against the folder part. Glob and
 * Transform turn glob patterns into regular expressions, cached in a static dictionary that every
 * instance shares.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace RadZen.Common.TemplateService
{


  public class TraversablePath
  {


    /// <summary>
    /// Matched against text that already uses '/', so "C:\x" is seen as "C:/x".
    /// </summary>
    private static Regex driveLetter = new Regex(@"^[a-z]:[/]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static char primaryPathSep = '/';
    private static char altPathSep = '\\';

    private static string[] relativeList = {".", ".."};

    private string[] items;
    private bool hasFilename;

    /// <summary>
    /// Keyed by the raw glob text; the shown code adds entries and never removes them.
    /// </summary>
    static IDictionary<string, Regex> compiledRegex = new Dictionary<string, Regex>();

    /// <summary>
    /// An explicit hasFile wins, then a trailing slash (folder), then a guess: the last segment
    /// contains '.' and is not "." or "..". For example, "a\b\f.txt" gives [a, b, f.txt] as a file,
    /// and "a/b/" gives [a, b] as a folder.
    /// </summary>
    public TraversablePath(string path, bool? hasFile = null, bool assumeRelative = false)
    {
      path = path.Replace(altPathSep, primaryPathSep);

      // The "./" prefix makes items[0] equal ".", so IsRelative holds and Path will not add a
      // leading '/'.
      if (assumeRelative && !path.StartsWith("/") && !path.StartsWith("./") && !driveLetter.IsMatch(path))
      {
        path = "./" + path;
      }

      bool? trusted = path.EndsWith($"{primaryPathSep}") ? false : (bool?)null;

      this.items = path.TrimEnd(primaryPathSep).Split(new char[] { primaryPathSep }, StringSplitOptions.RemoveEmptyEntries);
      this.hasFilename = hasFile ?? trusted ?? (items.Any() && items.Last().Contains(".") && !relativeList.Contains(items.Last()));
    }

    /// <summary>
    /// Segments are copied as given; they are not split or normalized here.
    /// </summary>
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

    public string Path
    {
      get
      {
        // For example, folder [a, b] gives "a/b/", then "/a/b/". Empty items give "/", then "//",
        // which the loop collapses back to "/".
        var t = string.Join($"{primaryPathSep}", items) + (hasFilename ? "" : $"{primaryPathSep}");
        if (!driveLetter.IsMatch(t) && !IsRelative)
        {
          t = "/" + t;
        }
        while (t.Contains("//"))
        {
          t = t.Replace("//", "/");
        }
        return t;
      }
    }

    public TraversablePath Transform(string v)
    {
      int fromIndex = 0;
      int toIndex = 0;

      var parts = v.Split('/');
      var outputs = new List<string>();
      while (toIndex < parts.Length)
      {
        var antecedants = parts[toIndex].Split(':');
        var glob = antecedants[0];
        var output = antecedants.Length > 1 ? antecedants[1] : null;
        int remainingTo = parts.Length - toIndex;
        int remainingFrom = items.Length - fromIndex;

        if (glob != "**" && fromIndex < items.Length && Glob(glob, items[fromIndex]))
        {
          var val = items[fromIndex];
          // A matched segment with no ":output" is consumed without being emitted.
          if (output != null)
          {
            val = GlobReplace(glob, val, output);
            if (!string.IsNullOrWhiteSpace(val))
            {
              outputs.Add(val);
            }
          }
          fromIndex++;
          toIndex++;
        }
        else if (glob == "**" && remainingTo <= remainingFrom)
        {
          var val = items[fromIndex];
          outputs.Add(val);
          fromIndex++;
        }
        else if (glob == "**" && remainingTo > remainingFrom)
        {
          toIndex++;
        }
        else if (glob == "" && !string.IsNullOrWhiteSpace(output))
        {
          outputs.Add(output);
          toIndex++;
        }
        else
        {
          // Any mismatch abandons the transform and returns this same instance. If the pattern
          // ends first, the input segments that are left are dropped.
          return this;
        }
      }
      return new TraversablePath(outputs);
    }

    private bool Glob(string glob, string input)
    {
      if (compiledRegex.ContainsKey(glob)) return compiledRegex[glob].IsMatch(input);

      StringBuilder regularExpression = new StringBuilder("^");
      var simplifiedExpression = glob.ToString();

      while (simplifiedExpression.Length > 0)
      {
        if (simplifiedExpression.StartsWith("*/"))
        {
          regularExpression.Append((".*?/"));
          simplifiedExpression = simplifiedExpression.Substring(2);
        }
        else if (simplifiedExpression.StartsWith("**/"))
        {
          regularExpression.Append("(.*/){0,1}");
          simplifiedExpression = simplifiedExpression.Substring(3);
        }
        else if (simplifiedExpression.StartsWith("."))
        {
          regularExpression.Append("[.]");
          simplifiedExpression = simplifiedExpression.Substring(1);
        }
        else if (simplifiedExpression.StartsWith("**"))
        {
          regularExpression.Append(".*");
          simplifiedExpression = simplifiedExpression.Substring(2);
        }
        else if (simplifiedExpression.StartsWith("*"))
        {
          regularExpression.Append(".*?");
          simplifiedExpression = simplifiedExpression.Substring(1);
        }
        else
        {
          regularExpression.Append(simplifiedExpression[0]);
          simplifiedExpression = simplifiedExpression.Substring(1);
        }

      }

      regularExpression.Append("$");

      compiledRegex[glob] = new Regex(regularExpression.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
      return compiledRegex[glob].IsMatch(input);
    }

    public bool Glob(string glob) => Glob(glob, Path);

    private string GlobReplace(string glob, string input, string output)
    {
      // Each '*' becomes a capture group; unlike Glob, this match is case-sensitive.
      var regularExpression = "^" + glob.Replace(".", @"[.]").Replace("*", @"(.*?)") + "$";
      var match = Regex.Match(input, regularExpression);

      // Passes the index of the first '*' in output and the next captured group to Splice, until
      // the groups run out or no '*' remains.
      for (int i = 1; i < match.Groups.Count && (output.IndexOf("*")) > -1; output = output.Splice(output.IndexOf("*"), 1, match.Groups[i++].Value)) ;
      return output;
    }

    public string SystemPath
    {
      get
      {
        return this.Path.Replace(primaryPathSep, System.IO.Path.DirectorySeparatorChar);
      }
    }
    /// <summary>
    /// True for no segments, or for a single file name with no folder.
    /// </summary>
    public bool Root => items.Length == 0 || (hasFilename && items.Length == 1);

    public bool HasFilename
    {
      get
      {
        return this.hasFilename;
      }

    }

    public ICollection<string> Items { get => items; }

    /**
     * Relate to another path.  "." points to the file, folder.
     */
    public TraversablePath Relative(string path, bool? hasFile = null) => Relative(new TraversablePath(path, hasFile));

    /// <summary>
    /// The file name is removed first, so "." means the containing folder. For example,
    /// "/a/b/f.txt" with "../c" gives [a, b], then [a], then [a, c]. A ".." on an empty list
    /// throws.
    /// </summary>
    public TraversablePath Relative(TraversablePath relativePath)
    {
      var l = new List<string>(items);
      if (hasFilename)
      {
        // cutoff file name
        l.RemoveAt(l.Count - 1);
      }

      foreach (string folder in relativePath.Items)
      {
        if (folder == "..")
        {
          if (l.Count == 0)
          {
            throw new RootTraversalException("Can not traverse backwards beyond the path root.");
          }

          l.RemoveAt(l.Count - 1);
        }
        else if (folder == ".")
        {
          // noop;
        }
        else
        {
          l.Add(folder);
        }
      }
      return new TraversablePath(l);
    }

    public TraversablePath RelativeTo(TraversablePath src)
    {
      // Compares the text forms by prefix, ignoring case. For example, "/a/b/c.txt" against "/a/"
      // gives "./b/c.txt". Otherwise an unchanged copy is returned.
      if (this.ToString().StartsWith(src.ToString(), StringComparison.CurrentCultureIgnoreCase))
      {
        return new TraversablePath("./" + this.ToString().Substring(src.ToString().Length));
      }
      return new TraversablePath(this);
    }

    /// <summary>
    /// A null left side is handled here; otherwise the comparison goes to Equals.
    /// </summary>
    public static bool operator ==(TraversablePath one, TraversablePath two)
    {
      if (one is null && two is null) return true;
      if (one is null && !(two is null)) return false;
      return one.Equals(two);
    }
    public static bool operator !=(TraversablePath one, TraversablePath two)
    {
      if (one is null && two is null) return false;
      if (one is null && !(two is null)) return true;
      return one.Equals(two) == false;
    }

    public override bool Equals(object obj)
    {
      if (obj is TraversablePath path)
      {
        return path.Items.SequenceEqual(this.Items) && path.HasFilename == this.HasFilename && path.Root == this.Root;
      }
      // Any non-path object falls back to object reference equality.
      return base.Equals(obj);
    }

    public override int GetHashCode()
    {
      // Sums the segment hashes and ignores hasFilename. Paths that are equal have equal segments,
      // so their hashes agree.
      var hashcode = 42;
      foreach (var item in items)
      {
        hashcode += item.GetHashCode();
      }
      return hashcode;
    }

    public override string ToString() => this.Path;

    public static TraversablePath From(string path) => new TraversablePath(path);

    public int Length => Items.Count;

    public string this[int index] => items[index];

    /**
     * gets the name without the path
     */
    public string Name => !Root ? items.Last() : "/";

    /**
     * gets the folder the current path is pointing to
     */
    public TraversablePath Folder => Relative(".");

    public TraversablePath Combine(TraversablePath path) => Relative(path);
    public TraversablePath Combine(string path) => Relative(path);

    /// <summary>
    /// True only for a direct child, with exactly one more segment than parent.
    /// </summary>
    public bool ContainedIn(TraversablePath parent)
    {
      if (parent.HasFilename) throw new Exception("Cant find subfolders of file paths.");
      if (parent.Length >= this.Length) return false;
      return this.items.Take(parent.Length).SequenceEqual(parent.Items) && this.Length == parent.Length + 1;
    }

    /// <summary>
    /// Like ContainedIn, but true at any depth below parent.
    /// </summary>
    public bool SubfolderOf(TraversablePath parent)
    {
      if (parent.HasFilename) throw new Exception("Cant find subfolders of file paths.");
      if (parent.Length >= this.Length) return false;
      return this.items.Take(parent.Length).SequenceEqual(parent.Items);
    }

    public bool EndsWith(string ending)
    {
      if (this.Length == 0) return false;
      return this.items.Last().EndsWith(ending);
    }

    /// <summary>
    /// Concatenates onto the text form and reparses, so folder "/a/" plus "b.txt" gives "/a/b.txt".
    /// </summary>
    public TraversablePath Append(string ending) => new TraversablePath(this.ToString() + ending);

    public static TraversablePath RootPath => From("/");

    public bool IsRelative => items.Length != 0 && relativeList.Contains(items[0]);

    public static implicit operator TraversablePath(string val) => new TraversablePath(val);

    /// <summary>
    /// For example, "/a/b.cs" with ".cs" and ".js" trims the ending to "b" and gives "/a/b.js" in
    /// the same folder.
    /// </summary>
    public TraversablePath ChangeExtension(string from, string to)
    {
      if (!HasFilename || !EndsWith(from)) throw new Exception("File does not have a filename or does not end with the extension");
      var x = items.Last();
      var val = x.Substring(0, x.Length - from.Length) + to;
      return Folder.Relative("./" + val);
    }
  }



  /// <summary>
  /// Thrown by Relative when ".." would go above the first segment.
  /// </summary>
  public class RootTraversalException : Exception
  {
    public RootTraversalException(string msg = null) : base(msg) { }
  }






}
