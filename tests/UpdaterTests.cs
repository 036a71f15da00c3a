/*
 * Runs the Updater against a site served over loopback and checks each UpdateOutcome: a full
 * download followed by an up-to-date rerun, the cases that stop before any download, a file that
 * fails its hash, the launcher replacing itself, and a dll kept only for some adapters. Run builds
 * a fresh Updater every time, so state between runs carries over only through files on disk such
 * as the hash cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GardaLin.Launcher.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// selfUpdate defaults to true. Passing false makes the updater leave the launcher file
        /// alone, as it does after a restart.
        /// </summary>
        static UpdateResult Run(string game, string url, bool selfUpdate = true)
        {
            return new Updater(game, url, Path.Combine(game, "RalmeNia.exe"), selfUpdate).Run();
        }

        [Fact]
        public void UpdateFetchesTheListedFilesThenIsUpToDate()
        {
            string game = Stand.Game(), site = Stand.NewDir();
            Stand.Publish(site, new Dictionary<string, string> { { "a.dat", "one" }, { "data/b.dat", "two" } });
            string url = Stand.Serve(site);

            // Both published files are missing from the game folder, so both count as updated. The
            // second run against the same site finds nothing to fetch.
            UpdateResult r = Run(game, url);

            Assert.Equal(UpdateOutcome.Updated, r.Outcome);
            Assert.Equal(2, r.FilesUpdated);
            Assert.Equal("one", File.ReadAllText(Path.Combine(game, "a.dat")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(game, "data", "b.dat")));
            Assert.True(File.Exists(Path.Combine(game, "RalmeNia.cache")));
            Assert.Equal(UpdateOutcome.UpToDate, Run(game, url).Outcome);
        }

        [Fact]
        public void OutcomesThatStopBeforeAnyDownload()
        {
            string empty = Stand.NewDir();
            // An empty folder is not a game folder, so Run reports NoGame.
            Assert.Equal(UpdateOutcome.NoGame, Run(empty, Stand.Serve(empty)).Outcome);

            // No list published.
            string game = Stand.Game();
            // A site that publishes no list counts as up to date, not as an error.
            Assert.Equal(UpdateOutcome.UpToDate, Run(game, Stand.Serve(empty)).Outcome);

            // Port 0 asks the system for a free port, which is released at once, so the later
            // connection is refused and Run reports Offline.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Equal(UpdateOutcome.Offline, Run(game, "http://127.0.0.1:" + port).Outcome);

            string site = Stand.NewDir();
            // A listed path that climbs out of the game folder fails the whole run, with "unsafe
            // path" in the message.
            File.WriteAllText(Path.Combine(site, "manifest.json"),
                "{\"files\": [{\"path\": \"../evil.dll\", \"size\": 1, \"sha256\": \"" + Stand.Sha("x") + "\"}]}");
            UpdateResult r = Run(game, Stand.Serve(site));
            Assert.Equal(UpdateOutcome.Failed, r.Outcome);
            Assert.Contains("unsafe path", r.Message);

            // The game executable is started with a 30-second setting so that it is still running
            // during Run, which must report GameRunning. The process is killed in finally either
            // way.
            var start = new ProcessStartInfo(Path.Combine(game, "Conquer.exe")) { UseShellExecute = false, WorkingDirectory = game };
            start.EnvironmentVariables["STANDIN_SECONDS"] = "30";
            using (Process p = Process.Start(start))
            {
                try { Assert.Equal(UpdateOutcome.GameRunning, Run(game, Stand.Serve(site)).Outcome); }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void AFileThatFailsItsHashIsCountedAndLeavesNoTemporaryFile()
        {
            string game = Stand.Game(), site = Stand.NewDir();
            Stand.Publish(site, new Dictionary<string, string> { { "good.dat", "fine" }, { "bad.dat", "right" } });
            // The served bad.dat no longer matches its published hash. It is counted as failed and
            // named in the message, and neither it nor its temporary file is left behind, while
            // good.dat still counts as updated.
            File.WriteAllText(Path.Combine(site, "files", "bad.dat"), "wrong");

            UpdateResult r = Run(game, Stand.Serve(site));

            Assert.Equal(UpdateOutcome.Updated, r.Outcome);
            Assert.Equal(1, r.FilesUpdated);
            Assert.Equal(1, r.FilesFailed);
            Assert.Contains("bad.dat", r.Message);
            Assert.False(File.Exists(Path.Combine(game, "bad.dat")));
            Assert.False(File.Exists(Path.Combine(game, "bad.dat" + Updater.TempSuffix)));
        }

        [Fact]
        public void SelfUpdateSwapsTheLauncherOnlyWhenAllowed()
        {
            string site = Stand.NewDir();
            Stand.Publish(site, new Dictionary<string, string> { { "RalmeNia.exe", "new launcher" } });
            string url = Stand.Serve(site);

            string game = Stand.Game();
            File.WriteAllText(Path.Combine(game, "RalmeNia.exe"), "old launcher");
            // When the listed launcher differs from the one on disk, the new file replaces it, the
            // old one is kept with .old appended, and Run asks for a restart.
            Assert.Equal(UpdateOutcome.RestartForSelfUpdate, Run(game, url).Outcome);
            Assert.Equal("new launcher", File.ReadAllText(Path.Combine(game, "RalmeNia.exe")));
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(game, "RalmeNia.exe.old")));

            string restarted = Stand.Game();
            File.WriteAllText(Path.Combine(restarted, "RalmeNia.exe"), "old launcher");
            // With self-update off, the launcher entry is skipped, so the run is up to date and
            // the old file stays.
            Assert.Equal(UpdateOutcome.UpToDate, Run(restarted, url, false).Outcome);
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(restarted, "RalmeNia.exe")));
        }

        [Fact]
        public void D3d8IsKeptOnlyWhereTheAdapterNeedsIt()
        {
            string site = Stand.NewDir();
            Stand.Publish(site, new Dictionary<string, string> { { "d3d8.dll", "wrapper" } });
            string url = Stand.Serve(site), game = Stand.Game();
            try
            {
                // The adapter name set in the environment decides whether the dll is needed. With
                // the first name it is installed; with the second it is removed, and the run still
                // counts as up to date. The variable is cleared in finally.
                Environment.SetEnvironmentVariable("STUB_GPU", "Intel(R) UHD Graphics 620");
                Run(game, url);
                Assert.Equal("wrapper", File.ReadAllText(Path.Combine(game, "d3d8.dll")));

                Environment.SetEnvironmentVariable("STUB_GPU", "NVIDIA GeForce RTX 3060");
                Assert.Equal(UpdateOutcome.UpToDate, Run(game, url).Outcome);
                Assert.False(File.Exists(Path.Combine(game, "d3d8.dll")));
            }
            finally { Environment.SetEnvironmentVariable("STUB_GPU", null); }
        }
    }
}
