/*
 * Parses the JSON update list into a version string and a list of file entries, checking every
 * entry before any of them is used. Each entry must have a string path, a numeric size within 0 to
 * 4 GiB and a 64-character hex SHA-256, and no path may appear twice. SafePath.Resolve maps a
 * slash-separated relative path to a full path inside the client folder or throws. FileUrl builds
 * the download address for a path. Every rejection is an InvalidDataException, so a caller catches
 * a single exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GardaLin.Launcher
{
    sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    sealed class Manifest
    {
        public string Version;
        public List<ManifestFile> Files = new List<ManifestFile>();

        static readonly Regex HexSha = new Regex("^[0-9a-f]{64}$");

        public static Manifest Parse(string json, string clientDir)
        {
            object doc;
            try
            {
                // The serializer's default length limit is far smaller than a large update list;
                // 256 MB matches the byte cap Updater puts on the download.
                var ser = new JavaScriptSerializer { MaxJsonLength = 256 * 1024 * 1024 };
                doc = ser.DeserializeObject(json);
            }
            catch (Exception e)
            {
                throw new InvalidDataException("update list is not valid JSON (" + e.Message + ")");
            }

            var root = doc as IDictionary<string, object>;
            if (root == null) throw new InvalidDataException("update list is not a JSON object");

            var m = new Manifest();
            object v;
            // A missing or non-string version becomes an empty string instead of an error.
            m.Version = root.TryGetValue("version", out v) && v is string ? (string)v : "";

            object files;
            if (!root.TryGetValue("files", out files) || !(files is System.Collections.IList))
                throw new InvalidDataException("update list has no \"files\" array");

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in (System.Collections.IList)files)
            {
                var e = o as IDictionary<string, object>;
                if (e == null) throw new InvalidDataException("bad entry in update list");

                object path, size, sha;
                if (!e.TryGetValue("path", out path) || !(path is string))
                    throw new InvalidDataException("entry without a path");
                // JavaScriptSerializer gives JSON numbers as int, long or decimal depending on
                // their magnitude and form, so all three are accepted.
                if (!e.TryGetValue("size", out size) || !(size is int || size is long || size is decimal))
                    throw new InvalidDataException("entry without a size: " + path);
                if (!e.TryGetValue("sha256", out sha) || !(sha is string))
                    throw new InvalidDataException("entry without a sha256: " + path);

                var f = new ManifestFile
                {
                    Path = (string)path,
                    Size = Convert.ToInt64(size),
                    Sha256 = ((string)sha).ToLowerInvariant(),
                };

                // 4L << 30 is 4,294,967,296 bytes, the largest size accepted.
                if (f.Size < 0 || f.Size > 4L << 30)
                    throw new InvalidDataException("bad size for " + f.Path);
                if (!HexSha.IsMatch(f.Sha256))
                    throw new InvalidDataException("bad sha256 for " + f.Path);

                SafePath.Resolve(clientDir, f.Path); // throws for anything suspicious

                // Case-insensitive, as Windows paths are, so "Data/a.dat" and "data/A.DAT" count
                // as the same file.
                if (!seen.Add(f.Path))
                    throw new InvalidDataException("file listed twice: " + f.Path);

                m.Files.Add(f);
            }
            return m;
        }
    }

    static class SafePath
    {
        /// <summary>
        /// Backslash is refused so '/' is the only separator; a colon would allow a drive letter or
        /// an alternate data stream.
        /// </summary>
        static readonly char[] Bad = new char[] { '\\', ':', '*', '?', '"', '<', '>', '|' };

        public static string Resolve(string clientDir, string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.Length > 240) throw Reject(rel, "empty or too long");
            if (rel.StartsWith("/")) throw Reject(rel, "rooted");
            if (rel.IndexOfAny(Bad) >= 0) throw Reject(rel, "bad character");
            foreach (char c in rel) if (c < 0x20) throw Reject(rel, "control character");

            foreach (string s in rel.Split('/'))
            {
                // "a//b" has an empty segment and is rejected here.
                if (s.Length == 0 || s == "." || s == "..") throw Reject(rel, "empty, '.' or '..' segment");
                // Windows drops trailing dots and spaces from names, so "map." would open the same
                // file as "map" and slip past the duplicate check.
                if (s.EndsWith(".") || s.EndsWith(" ") || s.StartsWith(" ")) throw Reject(rel, "segment ends with a dot or space");
                if (s.Contains("..")) throw Reject(rel, "contains '..'");
            }

            // The trailing separator keeps "C:\Game2\x" from passing the prefix test for
            // "C:\Game".
            string root = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Even after the checks above, the combined path is normalised and tested against the
            // root as a final guard.
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw Reject(rel, "outside the game folder");
            return full;
        }

        /// <summary>Escaped per segment so the separators survive and nothing else gets encoded-looking.</summary>
        public static string FileUrl(string baseUrl, string rel)
        {
            var parts = rel.Split('/');
            // For example "maps/new map.dmap" becomes "maps/new%20map.dmap".
            for (int i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
            return baseUrl + "/files/" + string.Join("/", parts);
        }

        static InvalidDataException Reject(string rel, string why)
        {
            return new InvalidDataException("unsafe path in update list (" + why + "): " + rel);
        }
    }
}
