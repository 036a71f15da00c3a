using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GardaLin.Launcher
{
    /// <summary>
    /// Keyed by full path, case-insensitive. An entry counts only while the file's size and
    /// last-write time still match it.
    /// </summary>
    sealed class HashCache
    {
        readonly string file;
        readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        sealed class Entry
        {
            public long Size, Ticks;
            public string Sha;
        }

        HashCache(string file) { this.file = file; }

        public static HashCache Load(string file)
        {
            var c = new HashCache(file);
            try
            {
                if (File.Exists(file))
                    foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        // Line format: sha, size, ticks, path, separated by tabs. Lines that don't
                        // fit are skipped, and a later line for the same path wins.
                        string[] f = line.Split('\t');
                        long size, ticks;
                        if (f.Length == 4 && long.TryParse(f[1], out size) && long.TryParse(f[2], out ticks))
                            c.map[f[3]] = new Entry { Sha = f[0], Size = size, Ticks = ticks };
                    }
            }
            catch { /* unreadable cache is just a cold cache */ }
            return c;
        }

        /// <summary>Null means the file doesn't exist - and the answer "size:N" means it does but its length differs from what the manifest lists, so no hash was needed to say so.</summary>
        public string HashOf(string full, long expectedSize)
        {
            var fi = new FileInfo(full);
            if (!fi.Exists) return null;
            // "size:N" can never equal a 64-hex manifest hash, so a length mismatch alone marks
            // the file as changed.
            if (fi.Length != expectedSize) return "size:" + fi.Length;

            long ticks = fi.LastWriteTimeUtc.Ticks;
            Entry e;
            if (map.TryGetValue(full, out e) && e.Size == fi.Length && e.Ticks == ticks) return e.Sha;

            string h;
            // The share flags let hashing proceed while another process has the file open.
            using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                h = Updater.Hex(sha.ComputeHash(fs));

            map[full] = new Entry { Sha = h, Size = fi.Length, Ticks = ticks };
            return h;
        }

        /// <summary>For a file we just downloaded and verified ourselves - the next scan need not hash it again.</summary>
        public void Remember(string full, string sha)
        {
            // Size and time are read after the file is in place, so the entry matches what the
            // next scan will see.
            var fi = new FileInfo(full);
            map[full] = new Entry { Sha = sha, Size = fi.Length, Ticks = fi.LastWriteTimeUtc.Ticks };
        }

        /// <summary>
        /// Best effort: a right we don't have (Program Files) means the next run re-hashes, which is a slower run, not a failed one.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var kv in map)
            {
                Entry e = kv.Value;
                sb.Append(e.Sha).Append('\t').Append(e.Size).Append('\t').Append(e.Ticks).Append('\t').Append(kv.Key).Append("\r\n");
            }
            // UTF-8 without a byte-order mark. Any write failure is swallowed.
            try { File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false)); }
            catch { }
        }
    }
}
