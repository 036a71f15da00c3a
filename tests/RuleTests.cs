/*
 * Checks the rules the launcher applies to its inputs: manifest parsing and path checks, the hash
 * cache's reuse of stored hashes, the URLs the updater accepts, and putting back a changed display
 * mode. Each case makes its own directory through Stand.NewDir, so tests share no files.
 */
using System;
using System.IO;
using Xunit;

namespace GardaLin.Launcher.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// size is spliced in unquoted, so a caller can pass a quoted or negative value. sha
        /// defaults to Stand.Sha of "x".
        /// </summary>
        static string Entry(string path, string size = "1", string sha = null)
        {
            return "{\"path\": \"" + path + "\", \"size\": " + size + ", \"sha256\": \"" + (sha ?? Stand.Sha("x")) + "\"}";
        }

        [Fact]
        public void ManifestParseRejectsBadListsAndAcceptsAGoodOne()
        {
            string game = Stand.NewDir();
            // Each string breaks one rule: not JSON, not an object, no files list, a missing,
            // quoted or negative size, a short hash, two paths that differ only in case, a parent
            // step, a rooted path, a drive-relative path, a backslash, an empty segment, a segment
            // ending in a dot, and a control character. Every one must raise InvalidDataException.
            string[] bad =
            {
                "not json",
                "[1]",
                "{\"version\": \"1\"}",
                "{\"files\": [" + Entry("a.dat").Replace("\"size\": 1, ", "") + "]}",
                "{\"files\": [" + Entry("a.dat", "\"1\"") + "]}",
                "{\"files\": [" + Entry("a.dat", "-1") + "]}",
                "{\"files\": [" + Entry("a.dat", "1", "abc") + "]}",
                "{\"files\": [" + Entry("a.dat") + ", " + Entry("A.DAT") + "]}",
                "{\"files\": [" + Entry("../a.dat") + "]}",
                "{\"files\": [" + Entry("/etc/a.dat") + "]}",
                "{\"files\": [" + Entry("C:a.dat") + "]}",
                "{\"files\": [" + Entry("a\\\\b.dat") + "]}",
                "{\"files\": [" + Entry("a//b.dat") + "]}",
                "{\"files\": [" + Entry("dir./a.dat") + "]}",
                "{\"files\": [" + Entry("a\\u0001.dat") + "]}",
            };
            foreach (string json in bad)
                Assert.Throws<InvalidDataException>(() => Manifest.Parse(json, game));

            // An uppercase hash is accepted and stored in the form Stand.Sha returns. A
            // forward-slash path resolves under the game folder with the platform's separators.
            Manifest m = Manifest.Parse("{\"version\": \"7\", \"files\": [" + Entry("data/a.dat", "3", Stand.Sha("x").ToUpperInvariant()) + "]}", game);
            Assert.Equal("7", m.Version);
            Assert.Equal("data/a.dat", m.Files[0].Path);
            Assert.Equal(3, m.Files[0].Size);
            Assert.Equal(Stand.Sha("x"), m.Files[0].Sha256);
            Assert.Equal(Path.Combine(game, "data", "a.dat"), SafePath.Resolve(game, "data/a.dat"));
        }

        [Fact]
        public void HashCacheReusesAHashUntilTheFileChanges()
        {
            string dir = Stand.NewDir(), file = Path.Combine(dir, "a.dat"), store = Path.Combine(dir, "RalmeNia.cache");
            File.WriteAllText(file, "abc");
            string remembered = new string('0', 64);
            HashCache cache = HashCache.Load(store);
            cache.Remember(file, remembered);
            cache.Save();

            cache = HashCache.Load(store);
            // The cached value comes back while the size matches and the file is untouched. A size
            // that differs gives "size:" followed by the actual size instead of a hash. A changed
            // write time forces a real hash of the contents, and a missing file gives null.
            Assert.Equal(remembered, cache.HashOf(file, 3));
            Assert.Equal("size:3", cache.HashOf(file, 4));
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-5));
            Assert.Equal(Stand.Sha("abc"), cache.HashOf(file, 3));
            Assert.Null(cache.HashOf(Path.Combine(dir, "missing.dat"), 3));
        }

        [Fact]
        public void OnlyHttpsOrLoopbackHttpIsAllowed()
        {
            Assert.True(Updater.IsAllowedUrl(new Uri("https://ralmenia.example/client-update")));
            Assert.True(Updater.IsAllowedUrl(new Uri("http://127.0.0.1:8080/x")));
            Assert.True(Updater.IsAllowedUrl(new Uri("http://[::1]/x")));
            Assert.False(Updater.IsAllowedUrl(new Uri("http://127.0.0.1.evil.example/x")));
            Assert.False(Updater.IsAllowedUrl(new Uri("http://ralmenia.example/x")));
            Assert.False(Updater.IsAllowedUrl(new Uri("ftp://127.0.0.1/x")));
        }

        [Fact]
        public void AChangedDisplayModeIsPutBack()
        {
            string file = Path.Combine(Stand.NewDir(), "display");
            // The file holds two modes, one per line. After the call it must begin with the second
            // line, the mode that was put back. The environment variable is cleared in finally so
            // later tests are unaffected.
            File.WriteAllText(file, "800 600 16 60\n1920 1080 32 60\n");
            try
            {
                Environment.SetEnvironmentVariable("STUB_DISPLAY", file);
                DisplayMode.RestoreIfChanged();
                Assert.StartsWith("1920 1080 32 60", File.ReadAllText(file));
            }
            finally { Environment.SetEnvironmentVariable("STUB_DISPLAY", null); }
        }
    }
}
