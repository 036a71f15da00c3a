/*
 * Checks how the launcher reads the account from the game's ini file and how portal JSON replies
 * become contest, vote, login-streak and double-EXP models, including replies that are rejected or
 * fall back to defaults. It also checks the wording of ContestInfo.TimeText. Each reply is
 * registered with Stand.Answer for a path before the matching Fetch, so a later Answer for the
 * same path replaces what an earlier Fetch saw.
 */
using System;
using System.IO;
using Xunit;

namespace GardaLin.Launcher.Tests
{
    public class PortalTests
    {
        [Fact]
        public void ThePortalFillsEachPartForTheAccountInTheIni()
        {
            string game = Stand.Game();
            Directory.CreateDirectory(Path.Combine(game, "ini"));
            // The account value has spaces around it and one inside. The expected "hero 7" shows
            // that ReadAccount trims the ends, keeps the inner space, and skips the [Display]
            // section that comes before [account].
            File.WriteAllText(Path.Combine(game, "ini", "GameSetup.Ini"), "[Display]\r\nX=1\r\n[account]\r\nAccountRecord = hero 7 \r\n");
            Stand.Answer("api/contest", "{\"ok\": true, \"phase\": \"voting\", \"prizeCps\": 5000, \"contestants\": 4, \"winner\": {\"name\": \"Aria\"}}");
            // These paths embed the account exactly as it was read, inner space included, so the
            // fetches below must use that same string.
            Stand.Answer("api/vote/progress/hero 7", "{\"votes\": 3, \"goal\": 10, \"daysLeft\": 4, \"month\": \"May\"}");
            Stand.Answer("api/login/streak/hero 7", "{\"days\": 12}");
            // The end time is two hours ahead, written in round-trip format, so the event counts
            // as running and produces a notice.
            Stand.Answer("api/events", "{\"doubleExpEnd\": \"" + DateTime.UtcNow.AddHours(2).ToString("o") + "\", \"announceUrl\": \"https://game-site.example/news.html\"}");

            string account = VoteProgress.ReadAccount(game);
            Assert.Equal("hero 7", account);

            ContestInfo c = ContestInfo.Fetch();
            Assert.Equal("voting", c.Phase);
            Assert.Equal(5000, c.PrizeCps);
            Assert.Equal(4, c.Contestants);
            Assert.Equal("Aria", c.Winner);

            VoteProgress v = VoteProgress.Fetch(account);
            Assert.Equal(3, v.Votes);
            Assert.Equal(10, v.Goal);
            Assert.Equal("May", v.Month);

            Assert.Equal(12, LoginStreak.Fetch(account).Days);

            DoubleExpEvent ev = DoubleExpEvent.Fetch();
            Assert.StartsWith("Double EXP is on until ", ev.Notice);
            Assert.Equal("https://game-site.example/news.html", ev.AnnounceUrl);
            Assert.Null(ev.AnnounceImage);
        }

        [Fact]
        public void RepliesThatDoNotCount()
        {
            // A goal of zero rejects the whole reply. A non-numeric reward or a negative total
            // only falls back to the defaults.
            Stand.Answer("api/vote/progress/none", "{\"votes\": 2, \"goal\": 0}");
            Assert.Null(VoteProgress.Fetch("none"));
            Stand.Answer("api/vote/progress/odd", "{\"votes\": 2, \"goal\": 5, \"reward\": \"lots\", \"total\": -1}");
            VoteProgress v = VoteProgress.Fetch("odd");
            Assert.Equal(VoteProgress.DefaultReward, v.Reward);
            Assert.Equal(VoteProgress.DefaultTotal, v.Total);

            // A negative day count, a day count sent as a string, and an account with no answer
            // all give null.
            Stand.Answer("api/login/streak/minus", "{\"days\": -3}");
            Assert.Null(LoginStreak.Fetch("minus"));
            Stand.Answer("api/login/streak/text", "{\"days\": \"7\"}");
            Assert.Null(LoginStreak.Fetch("text"));
            Assert.Null(LoginStreak.Fetch("nobody"));   // 404

            // ok must be the JSON boolean true; a string does not count.
            Stand.Answer("api/contest", "{\"ok\": \"yes\"}");
            Assert.Null(ContestInfo.Fetch());
            // A JSON null keeps the default.
            Stand.Answer("api/contest", "{\"ok\": true, \"phase\": null, \"winner\": {\"name\": null}}");
            ContestInfo c = ContestInfo.Fetch();
            // "open" is the phase ContestInfo keeps when the reply gives null, and a null winner
            // name leaves Winner null.
            Assert.Equal("open", c.Phase);
            Assert.Null(c.Winner);

            // A top-level array is not an events object and gives null. A missing or null
            // announceUrl gives a null URL, and an end date in the past gives no notice.
            Stand.Answer("api/events", "[1, 2]");
            Assert.Null(DoubleExpEvent.Fetch());
            Stand.Answer("api/events", "{\"announceUrl\": null}");
            Assert.Null(DoubleExpEvent.Fetch().AnnounceUrl);
            Stand.Answer("api/events", "{\"doubleExpEnd\": \"2020-01-01T00:00:00Z\"}");
            Assert.Null(DoubleExpEvent.Fetch().Notice);
        }

        [Fact]
        public void ContestTimeTextForms()
        {
            DateTime now = DateTime.UtcNow;
            // The countdown truncates to its two largest units: 2 days 5 h 30 m becomes "2d 5h"
            // and 3 h 20 m 30 s becomes "3h 20m". Seconds appear only under an hour, and they are
            // matched loosely because a little time passes before the call.
            var c = new ContestInfo { StartUtc = now.AddDays(-1) };
            c.EndUtc = now.AddDays(2).AddHours(5).AddMinutes(30);
            Assert.Equal("2d 5h left", c.TimeText());
            c.EndUtc = now.AddHours(3).AddMinutes(20).AddSeconds(30);
            Assert.Equal("3h 20m left", c.TimeText());
            c.EndUtc = now.AddMinutes(45).AddSeconds(30);
            Assert.Matches("^45m \\d+s left$", c.TimeText());
            // Before StartUtc the text counts down to the start rather than to EndUtc. An ended
            // phase, or an end that is already past, gives the empty string that the stage skips.
            c = new ContestInfo { StartUtc = now.AddDays(1).AddHours(1).AddMinutes(30), EndUtc = now.AddDays(9) };
            Assert.Equal("voting in 1d 1h", c.TimeText());
            c.Phase = "ended";
            Assert.Equal("", c.TimeText());
            c = new ContestInfo { EndUtc = now.AddMinutes(-1) };
            Assert.Equal("", c.TimeText());
        }
    }
}
