using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GardaLin.Launcher
{
    /// <summary>
    /// Of sets only the outcome and message; both file counts stay 0.
    /// </summary>
    sealed class UpdateResult
    {
        public UpdateOutcome Outcome;
        public int FilesUpdated;
        public int FilesFailed;
        public string Message = "";

        public static UpdateResult Of(UpdateOutcome o, string msg = "") { return new UpdateResult { Outcome = o, Message = msg }; }
    }

    sealed class Updater
    {
        /// <summary>
        /// The temporary file sits next to its target, so the final move stays on the same volume.
        /// </summary>
        public const string TempSuffix = ".cu-download";

        // The work is network-bound, so parallel transfers are faster even though hashing and writing are still done per file.
        const int DOWNLOAD_THREADS = 6;

        const string CacheName = "RalmeNia.cache";

        readonly string clientDir;
        readonly string baseUrl;
        readonly string selfExe;
        readonly bool allowSelfUpdate;

        /// <summary>
        /// Also called from the download worker threads, not only from the thread that calls Run.
        /// </summary>
        public Action<string, int> Progress = (t, p) => { }; // percent -1 = indeterminate

        public Updater(string clientDir, string baseUrl, string selfExe, bool allowSelfUpdate)
        {
            // Stored without a trailing backslash. SafePath.Resolve adds its own.
            this.clientDir = Path.GetFullPath(clientDir).TrimEnd('\\');
            this.baseUrl = baseUrl.TrimEnd('/');
            // Full path, so the comparison with SafePath.Resolve output in Run matches.
            this.selfExe = Path.GetFullPath(selfExe);
            this.allowSelfUpdate = allowSelfUpdate;
        }

        /// <summary>
        /// HTTPS is accepted anywhere; plain HTTP only for literal loopback addresses (127.0.0.0/8, ::1).
        ///   A scheme prefix alone is not enough: "http://127.0.0.1.evil.example/x" starts with the string "http://127." but it is a real hostname an attacker's DNS can point anywhere.
        ///   Uri.IsLoopback only answers true for addresses that actually are loopback, so it is the test, and it rejects hostnames that merely look like one.
        /// </summary>
        public static bool IsAllowedUrl(Uri u)
        {
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
        }

        /// <summary>
        /// Order matters: game present, not running, list fetched and parsed, folder writable,
        /// scan, then either a self-update or the downloads. Network, IO and data errors become a
        /// result. Other exceptions propagate.
        /// </summary>
        public UpdateResult Run()
        {
            if (!File.Exists(Path.Combine(clientDir, "Conquer.exe")))
                return UpdateResult.Of(UpdateOutcome.NoGame);

            if (IsGameRunning())
                return UpdateResult.Of(UpdateOutcome.GameRunning);

            Progress("Checking for updates…", -1);

            string json;
            // 256 MiB cap, the same as the MaxJsonLength Manifest.Parse allows.
            try { json = Encoding.UTF8.GetString(Download(baseUrl + "/manifest.json", 256 * 1024 * 1024)); }
            catch (WebException e)
            {
                // No update list published means there is nothing to update
                var r = e.Response as HttpWebResponse;
                if (r != null && r.StatusCode == HttpStatusCode.NotFound) return UpdateResult.Of(UpdateOutcome.UpToDate);
                return UpdateResult.Of(UpdateOutcome.Offline, e.Message);
            }
            catch (IOException e) { return UpdateResult.Of(UpdateOutcome.Offline, e.Message); }

            Manifest man;
            try { man = Manifest.Parse(json, clientDir); }
            catch (InvalidDataException e) { return UpdateResult.Of(UpdateOutcome.Failed, e.Message); }

            // Rejected up front rather than failing halfway through the downloads.
            if (!IsWritable())
                return UpdateResult.Of(UpdateOutcome.NotWritable);

            HashCache cache = HashCache.Load(Path.Combine(clientDir, CacheName));
            try
            {
                var todo = new List<ManifestFile>();
                ManifestFile self = null;

                // Report every 250 files so the bar moves during a long scan.
                int seen = 0;
                foreach (var f in man.Files)
                {
                    // Checked before the increment, so reports come at files 0, 250, 500 and so
                    // on.
                    if (seen % 250 == 0) Progress("Checking files… " + f.Path, 100 * seen / Math.Max(1, man.Files.Count));
                    seen++;

                    // Parse has already accepted this path, so Resolve only supplies the full path
                    // here.
                    string full = SafePath.Resolve(clientDir, f.Path);
                    bool isSelf = string.Equals(full, selfExe, StringComparison.OrdinalIgnoreCase);

                    // Drop d3d8.dll unless this machine needs it.
                    if (string.Equals(f.Path, "d3d8.dll", StringComparison.OrdinalIgnoreCase) && !Gpu.NeedsD3d8(clientDir))
                    {
                        Gpu.RemoveD3d8(full);
                        continue;
                    }

                    string have = cache.HashOf(full, f.Size);

                    if (have != f.Sha256)
                    {
                        if (isSelf)
                        {
                            // With self-update off, a changed launcher entry is skipped entirely
                            // rather than downloaded with the others.
                            if (allowSelfUpdate) self = f;
                        }
                        else todo.Add(f);
                    }
                }

                // Replace ourselves first, relaunch, and let the fresh copy do the rest: Windows won't overwrite a running image, but it will rename it, so this process can move out of the way and the new one move in.
                // Doing the other files first would mean a second launcher process still holding old code while the game files change under it.
                if (self != null)
                {
                    Progress("Updating the launcher…", 0);
                    string newExe = selfExe + ".new";
                    DownloadVerified(self, newExe, done => Progress("Updating the launcher…", (int)(100 * done / Math.Max(1, self.Size))));
                    string oldExe = selfExe + ".old";
                    // File.Move fails when the destination exists, so a leftover ".old" must go
                    // first.
                    if (File.Exists(oldExe)) File.Delete(oldExe);
                    File.Move(selfExe, oldExe);
                    // If the new copy can't be moved in, the old one is moved back so the launcher
                    // path is not left empty.
                    try { File.Move(newExe, selfExe); }
                    catch { File.Move(oldExe, selfExe); throw; }
                    return UpdateResult.Of(UpdateOutcome.RestartForSelfUpdate);
                }

                if (todo.Count == 0)
                {
                    cache.Save();
                    return UpdateResult.Of(UpdateOutcome.UpToDate);
                }

                // credited holds the bytes shown on the bar across all workers; total is the sum of
                // listed sizes.
                long total = 0, credited = 0;
                foreach (var f in todo) total += f.Size;
                int okCount = 0, started = 0, finished = 0;
                var failed = new List<string>();
                var gate = new object();
                long lastUi = 0;
                Action<string, bool> report = (label, force) =>
                {
                    long now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                    // At most about one UI update per 100 ms unless forced.
                    if (!force && now - Interlocked.Read(ref lastUi) < 100) return;
                    Interlocked.Exchange(ref lastUi, now);
                    Progress(label, (int)(100 * Interlocked.Read(ref credited) / Math.Max(1L, total)));
                };

                Action worker = () =>
                {
                    for (;;)
                    {
                        int mine;
                        // The lock hands each index to exactly one worker, so no file is fetched
                        // twice.
                        lock (gate) { if (started >= todo.Count) break; mine = started++; }
                        ManifestFile f = todo[mine];
                        // counted is this file's share already added to credited. The finally tops
                        // it up to f.Size, so a failed file still fills its part and credited ends
                        // equal to total.
                        long counted = 0;
                        Action<long> onBytes = done =>
                        {
                            // onBytes receives a running total for the file. Only the difference
                            // is added, so credited stays the sum over all files.
                            long delta = done - counted; counted = done;
                            Interlocked.Add(ref credited, delta);
                            report("Downloading " + (Volatile.Read(ref finished) + 1) + " of " + todo.Count + ": " + f.Path + " (" + FormatSize(f.Size) + ")", false);
                        };
                        try
                        {
                            string target = SafePath.Resolve(clientDir, f.Path);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            string tmp = target + TempSuffix;
                            for (int attempt = 1;; attempt++)
                            {
                                try { DownloadVerified(f, tmp, onBytes); break; }
                                // A missing file won't appear on a retry
                                catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) { throw; }
                                // On the third failure the error reaches the outer catch.
                                catch (Exception e) when (attempt < 3 && (e is WebException || e is IOException || e is InvalidDataException))
                                {
                                    // Takes back what the failed attempt added, so a retried file
                                    // is not counted twice.
                                    Interlocked.Add(ref credited, -counted); counted = 0;
                                    report("Downloading " + f.Path + " - retrying", true);
                                    // Waits 2 s after the first failure and 4 s after the second.
                                    Thread.Sleep(2000 * attempt);
                                }
                            }
                            // Reached only after DownloadVerified has checked both size and hash.
                            ReplaceFile(tmp, target);
                            // The cache's dictionary is shared by all workers, so it is only
                            // touched under gate.
                            lock (gate) { cache.Remember(target, f.Sha256); okCount++; }
                        }
                        catch (Exception e) when (e is WebException || e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
                        {
                            // One failed file does not stop the others. The run still ends as
                            // Updated, with the failure counted.
                            lock (gate) failed.Add(f.Path);
                            try { File.Delete(SafePath.Resolve(clientDir, f.Path) + TempSuffix); } catch { }
                        }
                        finally { Interlocked.Add(ref credited, f.Size - counted); Interlocked.Increment(ref finished); }
                    }
                };

                // Between 1 and 6 threads, never more than there are files.
                int threads = Math.Max(1, Math.Min(DOWNLOAD_THREADS, todo.Count));

                // DefaultConnectionLimit is 2 by default, which would leave the parallel downloads running two at a time.
                if (ServicePointManager.DefaultConnectionLimit < threads + 2)
                    ServicePointManager.DefaultConnectionLimit = threads + 2;

                var pool = new List<Thread>();
                Exception crash = null;
                for (int t = 0; t < threads; t++)
                {
                    // An exception escaping a thread would end the process. The first one is kept
                    // and rethrown here after every thread has joined.
                    var th = new Thread(() => { try { worker(); } catch (Exception e) { lock (gate) crash = crash ?? e; } }) { IsBackground = true };
                    pool.Add(th); th.Start();
                }
                foreach (var th in pool) th.Join();
                if (crash != null) throw crash;

                report("Downloading " + todo.Count + " of " + todo.Count, true);
                cache.Save();
                // The message names the first three failed paths, then "..." when there are more.
                return new UpdateResult { Outcome = UpdateOutcome.Updated, FilesUpdated = okCount, FilesFailed = failed.Count, Message = failed.Count == 0 ? "" : string.Join(", ", failed.Take(3)) + (failed.Count > 3 ? " ..." : "") };
            }
            catch (Exception e) when (e is WebException || e is IOException || e is UnauthorizedAccessException || e is InvalidDataException)
            {
                // Save before reporting, so an interrupted update still keeps the hashes it already paid for and shows the user what stopped it.
                try { cache.Save(); } catch { }
                return UpdateResult.Of(UpdateOutcome.Failed, e.Message);
            }
        }

        static HttpWebRequest Request(string url, int timeoutMs = 20000)
        {
            var uri = new Uri(url);
            // Checked before any connection is opened.
            if (!IsAllowedUrl(uri)) throw new WebException("refusing non-HTTPS address " + url);
            var q = (HttpWebRequest)WebRequest.Create(uri);
            q.UserAgent = "RalmeNiaLauncher/" + typeof(Updater).Assembly.GetName().Version;
            q.Timeout = timeoutMs; // connect
            // Example: the default 20000 ms gives a 30000 ms read timeout, while 5000 ms gives
            // 5000 ms for both.
            q.ReadWriteTimeout = timeoutMs < 20000 ? timeoutMs : 30000;
            // A cached copy never stands in for the server's current list or file.
            q.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            q.AllowAutoRedirect = true;
            q.MaximumAutomaticRedirections = 3;
            return q;
        }

        static HttpWebResponse Open(string url, int timeoutMs = 20000)
        {
            var r = (HttpWebResponse)Request(url, timeoutMs).GetResponse();
            // A redirect target is not validated by HttpWebRequest itself, and "MaximumAutomaticRedirections" would otherwise let a server that proxies an http:// path downgrade a download that started as https://
            // ResponseUri is the address that actually answered, after every hop
            if (!IsAllowedUrl(r.ResponseUri)) { r.Close(); throw new WebException("redirected to a non-HTTPS address"); }
            return r;
        }

        /// <summary>
        /// Holds the whole body in memory. The check after each write keeps it to at most maxBytes
        /// plus one buffer.
        /// </summary>
        internal static byte[] Download(string url, int maxBytes, int timeoutMs = 20000)
        {
            using (var r = Open(url, timeoutMs))
            using (var s = r.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                // 81920 bytes is the usual Stream.CopyTo buffer and stays below the 85000-byte
                // large-object threshold.
                var b = new byte[81920];
                int n;
                while ((n = s.Read(b, 0, b.Length)) > 0)
                {
                    ms.Write(b, 0, n);
                    if (ms.Length > maxBytes) throw new IOException("update list too large");
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Hashes while streaming, so the file is never read back. On any failure the temporary
        /// file is deleted and the exception rethrown.
        /// </summary>
        void DownloadVerified(ManifestFile f, string tmp, Action<long> onBytes)
        {
            try
            {
                using (var r = Open(SafePath.FileUrl(baseUrl, f.Path)))
                using (var s = r.GetResponseStream())
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var sha = SHA256.Create())
                {
                    var b = new byte[81920];
                    long got = 0, lastNotify = 0;
                    int n;
                    while ((n = s.Read(b, 0, b.Length)) > 0)
                    {
                        got += n;
                        // Stops as soon as the body passes the listed size, before writing the
                        // extra bytes.
                        if (got > f.Size) throw new InvalidDataException(f.Path + ": download is larger than expected");
                        sha.TransformBlock(b, 0, n, null, 0);
                        fs.Write(b, 0, n);
                        // Progress about every 256 KiB. The final count is reported only after all
                        // checks pass.
                        if (got - lastNotify > 256 * 1024) { onBytes(got); lastNotify = got; }
                    }
                    // An empty final block just completes the hash over what TransformBlock has
                    // already seen.
                    sha.TransformFinalBlock(b, 0, 0);
                    if (got != f.Size) throw new InvalidDataException(f.Path + ": download is incomplete");
                    if (Hex(sha.Hash) != f.Sha256) throw new InvalidDataException(f.Path + ": downloaded file failed the SHA-256 check");
                    onBytes(got);
                }
            }
            catch { try { File.Delete(tmp); } catch { } throw; }
        }

        /// <summary>
        /// Overwrites an existing target, clearing its read-only flag first.
        /// </summary>
        static void ReplaceFile(string tmp, string target)
        {
            // A new file needs no replace, just a move.
            if (!File.Exists(target)) { File.Move(tmp, target); return; }
            var attrs = File.GetAttributes(target);
            if ((attrs & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(target, attrs & ~FileAttributes.ReadOnly);
            try
            {
                // No backup file is kept; metadata errors on the target are ignored.
                File.Replace(tmp, target, null, true);
            }
            catch (IOException)
            {
                // Replace failed - delete and place by hand.
                File.Delete(target);
                File.Move(tmp, target);
            }
        }

        /// <summary>
        /// Writes and deletes a probe file. Only access and IO errors count as not writable;
        /// anything else propagates.
        /// </summary>
        bool IsWritable()
        {
            string probe = Path.Combine(clientDir, "RalmeNia.write-test");
            try
            {
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr h);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

        /// <summary>
        /// Matches by process name, then by full image path, so a game started from another folder
        /// does not count as running when its path can be read.
        /// </summary>
        bool IsGameRunning()
        {
            string gameExe = Path.Combine(clientDir, "Conquer.exe");
            foreach (var p in Process.GetProcessesByName("Conquer"))
            {
                using (p)
                {
                    string path = ProcessPath(p.Id);
                    // An unreadable path (another drive's game, or one running as a different user) counts as running - fail closed
                    if (path == null || string.Equals(Path.GetFullPath(path), gameExe, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        static string ProcessPath(int pid)
        {
            // Path-only access: PROCESS_QUERY_INFORMATION is refused for processes owned by another user or running with a higher integrity level
            const int QUERY_LIMITED_INFORMATION = 0x1000;
            IntPtr h = OpenProcess(QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                // 1024 characters. On success size holds the written length without the
                // terminator; a longer path fails and the process counts as running.
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }

        /// <summary>
        /// Lowercase, the same form Manifest.Parse stores, so the plain string comparisons
        /// elsewhere are exact.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static string FormatSize(long bytes)
        {
            // Example: 1572864 gives "1.5 MB" and 2048 gives "2 KB". Invariant culture keeps the
            // decimal point a dot.
            if (bytes >= 1048576) return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
            return bytes + " B";
        }
    }
}
