// Stand-in for the NiceIO library: only the members AlreTro calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum DeleteMode
    {
        Normal,
        Soft
    }

    public class NPath : IEquatable<NPath>
    {
        readonly string _path;

        public NPath(string path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            _path = Normalize(path);
        }

        static string Normalize(string path)
        {
            char sep = Path.DirectorySeparatorChar;
            path = path.Replace('\\', sep).Replace('/', sep);
            var root = Path.GetPathRoot(path) ?? "";
            var parts = new List<string>();
            foreach (var part in path.Substring(root.Length).Split(sep))
            {
                if (part == "" || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[^1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".." || root == "")
                    parts.Add(part);
            }
            var result = root + string.Join(sep, parts);
            return result == "" ? "." : result;
        }

        public static NPath CurrentDirectory => new NPath(Directory.GetCurrentDirectory());
        public static NPath SystemTemp => new NPath(Path.GetTempPath());

        public NPath Parent
        {
            get
            {
                var parent = Path.GetDirectoryName(_path);
                if (parent == null)
                    throw new InvalidOperationException($"{_path} has no parent");
                return new NPath(parent == "" ? "." : parent);
            }
        }

        public string FileName => Path.GetFileName(_path);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(_path);
        public string ExtensionWithDot => Path.GetExtension(_path);
        public bool IsRelative => !Path.IsPathRooted(_path);
        public int Depth => _path == "." ? 0 : _path.Substring((Path.GetPathRoot(_path) ?? "").Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Length;

        public NPath Combine(params string[] parts) => new NPath(parts.Aggregate(_path, Path.Combine));
        public NPath Combine(params NPath[] parts) => Combine(parts.Select(p => p._path).ToArray());
        public NPath MakeAbsolute() => IsRelative ? CurrentDirectory.Combine(this) : this;
        public NPath RelativeTo(NPath basePath) => new NPath(Path.GetRelativePath(basePath.MakeAbsolute()._path, MakeAbsolute()._path));

        public bool Exists() => FileExists() || DirectoryExists();
        public bool FileExists() => File.Exists(_path);
        public bool DirectoryExists() => Directory.Exists(_path);

        public NPath FileMustExist()
        {
            if (!FileExists())
                throw new FileNotFoundException($"File was expected to exist: {_path}", _path);
            return this;
        }

        public NPath EnsureDirectoryExists()
        {
            Directory.CreateDirectory(_path);
            return this;
        }

        public NPath EnsureParentDirectoryExists()
        {
            Parent.EnsureDirectoryExists();
            return this;
        }

        public NPath DeleteIfExists()
        {
            if (FileExists())
                File.Delete(_path);
            else if (DirectoryExists())
                Directory.Delete(_path, true);
            return this;
        }

        /// <summary>
        /// Leaves an empty directory behind, creating it if needed. Soft skips entries that cannot
        /// be deleted instead of throwing.
        /// </summary>
        public NPath DeleteContents(DeleteMode mode = DeleteMode.Normal)
        {
            EnsureDirectoryExists();
            foreach (var entry in Files().Concat(Directories()))
            {
                try
                {
                    entry.DeleteIfExists();
                }
                catch (Exception e) when (mode == DeleteMode.Soft && (e is IOException || e is UnauthorizedAccessException))
                {
                }
            }
            return this;
        }

        /// <summary>
        /// Copies a file to dest, or a directory with everything below it to dest, overwriting and
        /// creating the folders needed.
        /// </summary>
        public NPath Copy(NPath dest)
        {
            if (FileExists())
            {
                dest.EnsureParentDirectoryExists();
                File.Copy(_path, dest._path, true);
            }
            else if (DirectoryExists())
            {
                dest.EnsureDirectoryExists();
                Files().Concat(Directories()).Copy(dest);
            }
            else
                throw new FileNotFoundException($"Cannot copy missing {_path}", _path);
            return dest;
        }

        public IEnumerable<NPath> Files(string filter = "*") =>
            Directory.GetFiles(_path, filter).OrderBy(f => f, StringComparer.Ordinal).Select(f => new NPath(f));

        public IEnumerable<NPath> Directories() =>
            Directory.GetDirectories(_path).OrderBy(d => d, StringComparer.Ordinal).Select(d => new NPath(d));

        public string ReadAllText() => File.ReadAllText(_path);

        public NPath WriteAllText(string contents)
        {
            EnsureParentDirectoryExists();
            File.WriteAllText(_path, contents);
            return this;
        }

        public NPath WriteAllLines(string[] lines)
        {
            EnsureParentDirectoryExists();
            File.WriteAllLines(_path, lines);
            return this;
        }

        public string InQuotes() => "\"" + _path + "\"";

        public override string ToString() => _path;
        public bool Equals(NPath other) => other is not null && _path == other._path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => _path.GetHashCode();

        public static implicit operator string(NPath path) => path?._path;
        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path == null ? null : new NPath(path);
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => p.ToNPath());
        public static IEnumerable<string> ToStringPaths(this IEnumerable<NPath> paths) => paths.Select(p => p.ToString());

        /// <summary>
        /// Copies each file or directory into destDirectory under its own name.
        /// </summary>
        public static NPath[] Copy(this IEnumerable<NPath> items, NPath destDirectory) =>
            items.ToArray().Select(item => item.Copy(destDirectory.Combine(item.FileName))).ToArray();
    }
}
