/*
 * Holds the contest state (phase, start and end times, prize, live counts and winner), fills it
 * from the contest JSON endpoint, and turns the times into a countdown string. The field
 * initialisers are the fallback values: Fetch starts from them and overwrites only keys the
 * response supplies, and Defaults returns them untouched. Fetch returns null on any failure, so
 * Defaults is the substitute a caller can use. TimeText compares Phase, StartUtc and EndUtc with
 * the current UTC clock, so its text changes between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace GardaLin.Launcher
{
    internal sealed class ContestInfo
    {
        public const string ApiUrl = "https://game-portal.example/api/contest";
        public const string PageUrl = "https://game-portal.example/contest.html";

        public string Phase = "open";
        public DateTime EndUtc = new DateTime(2026, 12, 1, 7, 59, 59, DateTimeKind.Utc);
        public DateTime StartUtc = new DateTime(2026, 10, 14, 7, 0, 0, DateTimeKind.Utc);
        public long PrizeCps = 1000000;
        /// <summary>
        /// Videos and Contestants stay -1 unless the response carries those keys.
        /// </summary>
        public long Videos = -1;
        public bool PrizeKai = true;
        public long Contestants = -1;
        public long MinContestants = 6;
        public string Winner;

        public static ContestInfo Defaults() { return new ContestInfo(); }

        // one call: prize, phase, deadline, times, and the live totals.
        // any failure => null.
        public static ContestInfo Fetch()
        {
            try
            {
                // The response is capped at 64 KB, with a timeout argument of 6000 passed to
                // Updater.Download.
                var json = Encoding.UTF8.GetString(Updater.Download(ApiUrl, 64 * 1024, 6000));
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                // "ok" must be a JSON boolean true; a missing key, a string "true" or false all
                // give null.
                if (d == null || !d.ContainsKey("ok") || !(d["ok"] is bool) || !(bool)d["ok"]) return null;
                var o = new ContestInfo();
                if (d.ContainsKey("phase") && d["phase"] != null) o.Phase = Convert.ToString(d["phase"], CultureInfo.InvariantCulture) ?? "open";
                DateTime dt;
                // A timestamp without an offset is taken as UTC, one with an offset is converted
                // to UTC, and an unparsable one keeps the default.
                if (d.ContainsKey("end") && DateTime.TryParse(Convert.ToString(d["end"], CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    o.EndUtc = dt;
                if (d.ContainsKey("start") && DateTime.TryParse(Convert.ToString(d["start"], CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    o.StartUtc = dt;
                // Convert.ToInt64 throws on a non-numeric string, and the catch then turns the
                // whole fetch into null.
                if (d.ContainsKey("prizeCps") && d["prizeCps"] != null)
                    o.PrizeCps = Convert.ToInt64(d["prizeCps"], CultureInfo.InvariantCulture);
                if (d.ContainsKey("videos") && d["videos"] != null)
                    o.Videos = Convert.ToInt64(d["videos"], CultureInfo.InvariantCulture);
                // prizeKai is taken only as a JSON boolean; any other type keeps the default.
                if (d.ContainsKey("prizeKai") && d["prizeKai"] is bool) o.PrizeKai = (bool)d["prizeKai"];
                if (d.ContainsKey("contestants") && d["contestants"] != null)
                    o.Contestants = Convert.ToInt64(d["contestants"], CultureInfo.InvariantCulture);
                if (d.ContainsKey("minContestants") && d["minContestants"] != null)
                    o.MinContestants = Convert.ToInt64(d["minContestants"], CultureInfo.InvariantCulture);
                // Winner is set only when "winner" is an object with a non-null "name". Otherwise it
                // stays null.
                Dictionary<string, object> wobj = d.ContainsKey("winner") ? (d["winner"] as Dictionary<string, object>) : null;
                if (wobj != null && wobj.ContainsKey("name") && wobj["name"] != null) o.Winner = Convert.ToString(wobj["name"], CultureInfo.InvariantCulture);
                return o;
            }
            catch { return null; }
        }

        public string TimeText()
        {
            DateTime now = DateTime.UtcNow;
            // An ended phase or a passed end time gives an empty string, even if Phase still says
            // open.
            if (Phase == "ended" || now > EndUtc) return "";
            bool upcoming = now < StartUtc;
            // Before the start this counts down to StartUtc, otherwise to EndUtc.
            TimeSpan d = (upcoming ? StartUtc : EndUtc) - now;
            // For example, 1 day 3 h 20 min gives "1d 3h", 2 h 5 min gives "2h 5m", and 45 min 10
            // s gives "45m 10s".
            string txt = d.TotalDays >= 1 ? ((int)d.TotalDays) + "d " + d.Hours + "h"
                       : d.TotalHours >= 1 ? d.Hours + "h " + d.Minutes + "m"
                       : d.Minutes + "m " + d.Seconds + "s";
            return upcoming ? ("voting in " + txt) : (txt + " left");
        }
    }
}
