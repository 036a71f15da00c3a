/*
 * Drives the launcher's screen and form with no user. Clicks are sent to LauncherStage's protected
 * OnMouseClick by reflection. Main is run in preview mode to write a PNG. A full LauncherForm is
 * shown, pumped with Application.DoEvents until Play is enabled, started with Enter, and expected
 * to dispose itself once the game ends. Private members are found by name, so renaming play,
 * OnKeyDown or OnMouseClick breaks these tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GardaLin.Launcher.Tests
{
    public class ScreenTests
    {
        /// <summary>
        /// Inside finds the non-public instance members that the tests reach by name.
        /// </summary>
        const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void EachPartRaisesItsEventAndPlayOnlyWhileEnabled()
        {
            var raised = new List<string>();
            bool canPlay = false;
            // The preview's size: every point is twice the 600 x 548 layout.
            using (var stage = new LauncherStage { Width = 1200, Height = 1096 })
            {
                stage.PlayEnabled = () => canPlay;
                stage.Vote = () => new VoteProgress { Votes = 1, Goal = 2 };
                stage.Contest = () => ContestInfo.Defaults();
                stage.Streak = () => new LoginStreak { Days = 3 };
                stage.PlayClicked += () => raised.Add("play");
                stage.FullScreenToggled += () => raised.Add("full");
                stage.AnnounceClicked += () => raised.Add("announce");
                stage.VoteClicked += () => raised.Add("vote");
                stage.ReferClicked += () => raised.Add("refer");
                stage.AuctionClicked += () => raised.Add("auction");
                stage.StreakClicked += () => raised.Add("streak");
                stage.ContestClicked += () => raised.Add("contest");
                MethodInfo click = typeof(LauncherStage).GetMethod("OnMouseClick", Inside);
                // at takes layout units and doubles them into pixels for the 1200 x 1096 stage.
                // Example: (520, 447) becomes pixel (1040, 894), inside PlayBox.
                Action<int, int> at = (x, y) => click.Invoke(stage, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 2 * x, 2 * y, 0) });

                // This first Play click comes while canPlay is false and must raise nothing, which
                // is why "play" appears only once, at the end.
                at(520, 447);
                canPlay = true;
                // One point lies inside each region in turn: Rail, VoteBox, ContestBox, StreakBox,
                // ReferLink, AuctionLink, FullBox and PlayBox. The expected list follows this
                // order.
                foreach (var p in new[] { new Point(300, 100), new Point(150, 260), new Point(440, 300), new Point(150, 338),
                                          new Point(340, 378), new Point(480, 378), new Point(470, 503), new Point(520, 447) })
                    at(p.X, p.Y);
                // With Streak returning null the streak box is hidden, so the same click adds
                // nothing.
                stage.Streak = () => null;
                at(150, 338);
            }
            Assert.Equal(new[] { "announce", "vote", "contest", "streak", "refer", "auction", "full", "play" }, raised);
        }

        [Fact]
        public void PreviewWritesThePictureAndNothingElse()
        {
            string dir = Stand.NewDir(), png = Path.Combine(dir, "x.png");
            // Main is private and static, so it is called by reflection with the preview
            // arguments. The PNG must then be the only file in the directory.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { "--preview-png", png } });

            Assert.Equal(new[] { png }, Directory.GetFiles(dir));
            using (var bmp = new Bitmap(png))
            {
                // 1200 x 1096 is twice the layout size. Pixel (400, 1006) maps to layout (200,
                // 503), which is inside BarBox, so it must show the bar's gold when the bar is
                // full.
                Assert.Equal(new Size(1200, 1096), bmp.Size);
                // The full progress bar is drawn in gold.
                Assert.Equal(Color.FromArgb(230, 190, 100).ToArgb(), bmp.GetPixel(400, 1006).ToArgb());
            }
        }

        /// <summary>
        /// Pump runs the message loop in 20 ms steps until done returns true or the time limit
        /// passes. It returns in either case, so the assertion that follows is what reports a
        /// timeout.
        /// </summary>
        static void Pump(Func<bool> done, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void EnterPlaysTheGameAndTheLauncherClosesWhenItEnds()
        {
            string game = Stand.Game(), log = Path.Combine(game, "Conquer.exe.log");
            Directory.CreateDirectory(Path.Combine(game, "ini"));
            File.WriteAllText(Path.Combine(game, "ini", "GameSetup.Ini"), "[Display]\r\nX=1\r\n");
            Directory.CreateDirectory(Path.Combine(game, "Magpie"));
            File.Copy(Path.Combine(Stand.Out, "Magpie.exe"), Path.Combine(game, "Magpie", "Magpie.exe"));
            string songs = Path.Combine(game, "sound", "login");
            Directory.CreateDirectory(songs);
            File.WriteAllText(Path.Combine(songs, "a.mp3"), "song a");
            File.WriteAllText(Path.Combine(songs, "b.mp3"), "song bb");
            // The seconds variable is set to 1 for this test only and cleared in finally.
            Environment.SetEnvironmentVariable("STANDIN_SECONDS", "1");
            SynchronizationContext before = SynchronizationContext.Current;
            // Installing a WindowsFormsSynchronizationContext makes work the form posts back run
            // on this thread's message loop, which Pump drives. The previous context is restored
            // in finally.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                var form = new LauncherForm(game, Path.Combine(game, "RalmeNia.exe"), Stand.Serve(Stand.NewDir()), false, new string[0]);
                var play = (Button)typeof(LauncherForm).GetField("play", Inside).GetValue(form);
                form.Show();
                // The test waits for Play to become enabled before it presses Enter, then waits
                // for the form to dispose itself.
                Pump(() => play.Enabled, 30);
                typeof(LauncherForm).GetMethod("OnKeyDown", Inside).Invoke(form, new object[] { new KeyEventArgs(Keys.Return) });
                Pump(() => form.IsDisposed, 30);

                Assert.True(form.IsDisposed);
                // The two logs, the ScreenModeRecord=3 line in the ini, and the music file show
                // what launching did. Either login song may be chosen, so music.mp3 only has to
                // match one of them.
                Assert.StartsWith("cou_launcher", File.ReadAllText(log));
                Assert.StartsWith("-t", File.ReadAllText(Path.Combine(game, "Magpie", "Magpie.exe.log")));
                Assert.Contains("[ScreenMode]\r\nScreenModeRecord=3", File.ReadAllText(Path.Combine(game, "ini", "GameSetup.Ini")));
                Assert.Contains(File.ReadAllText(Path.Combine(game, "sound", "music.mp3")), new[] { "song a", "song bb" });
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(before);
                Environment.SetEnvironmentVariable("STANDIN_SECONDS", null);
            }
        }
    }
}
