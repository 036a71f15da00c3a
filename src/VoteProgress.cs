/*
 * Reads the player's account name from the client's GameSetup.Ini through the Win32 profile API,
 * then fetches that account's vote progress as JSON. Numeric fields go through Num, which falls
 * back to a default when a value is missing or not a number. Fetch returns null for an empty
 * account, any download or parse error, or a response that shows no vote. Cps and CurrentMonth
 * only format values for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

namespace GardaLin.Launcher
{
    // /api/vote/progress result; Fetch gives null when the account isn't in a vote.
    internal sealed class VoteProgress
    {
        public const string ProgressUrl = "https://game-portal.example/api/vote/progress?account=";
        /// <summary>
        /// These are used when reward or total is missing, non-numeric or not positive.
        /// </summary>
        public const long DefaultReward = 1000000, DefaultTotal = 1110000;

        public int Votes;
        public int Goal;
        public int DaysLeft;
        public bool Done;
        public string Month = "";
        public long Reward = DefaultReward;   // prize cps - from the API
        public long Total = DefaultTotal;

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern int GetPrivateProfileString(string section, string key, string def,
                                                         StringBuilder value, int size, string file);

        // account name as recorded in the client's GameSetup.Ini.
        public static string ReadAccount(string clientDir)
        {
            try
            {
                string ini = Path.Combine(clientDir, "ini", "GameSetup.Ini");
                if (!File.Exists(ini)) return null;
                // The 64-character buffer truncates longer values, and anything over 32 characters
                // is then rejected.
                var sb = new StringBuilder(64);
                GetPrivateProfileString("Account", "AccountRecord", "", sb, sb.Capacity, ini);
                string acc = sb.ToString().Trim();
                if (acc.Length == 0 || acc.Length > 32) return null;
                // Control characters and non-ASCII characters make the whole name invalid.
                foreach (char c in acc) if (c < 0x20 || c > 0x7e) return null;   // printable ASCII
                return acc;
            }
            catch { return null; }
        }

        public static VoteProgress Fetch(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            try
            {
                // The account is URL-escaped, and the reply is capped at 16 KB.
                var json = Encoding.UTF8.GetString(Updater.Download(ProgressUrl + Uri.EscapeDataString(account), 16 * 1024, 6000));
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) return null;
                // DaysLeft defaults to -1 when absent, while votes and goal default to 0.
                var p = new VoteProgress
                {
                    Votes = (int)Num(d, "votes", 0), Goal = (int)Num(d, "goal", 0),
                    DaysLeft = (int)Num(d, "daysLeft", -1), Reward = Num(d, "reward", DefaultReward),
                    Total = Num(d, "total", DefaultTotal)
                };
                p.Done = d.ContainsKey("done") && d["done"] is bool && (bool)d["done"];
                p.Month = d.ContainsKey("month") ? (Convert.ToString(d["month"], CultureInfo.InvariantCulture) ?? "") : "";
                // A goal of 0 or less, which includes a missing goal, means the account has no
                // active vote.
                if (p.Goal <= 0 || p.Votes < 0) return null;       // not in the vote
                if (p.Month.Length > 20) p.Month = p.Month.Substring(0, 20);
                if (p.Reward <= 0) p.Reward = DefaultReward;
                if (p.Total <= 0) p.Total = DefaultTotal;
                return p;
            }
            catch { return null; }
        }

        internal static long Num(Dictionary<string, object> d, string key, long def)
        {
            object v;
            // JSON strings and booleans are rejected, so "5" gives the default. Values that
            // Convert cannot fit into a long fall back to the default through the catch.
            if (!d.TryGetValue(key, out v) || v == null || v is string || v is bool) return def;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        /// <summary>
        /// For example, 1110000 becomes "1,110,000".
        /// </summary>
        public static string Cps(long n) { return n.ToString("N0", CultureInfo.InvariantCulture); }

        public static string CurrentMonth()
        {
            // This uses the local clock, with invariant-culture English month names.
            return DateTime.Now.ToString("MMMM", CultureInfo.InvariantCulture);  // e.g. "June"
        }
    }
}
