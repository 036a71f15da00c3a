using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace GardaLin.Launcher
{
    // /api/login/streak result; Fetch gives null when the portal has no streak for the account.
    internal sealed class LoginStreak
    {
        public const string StreakUrl = "https://game-portal.example/api/login/streak?account=";

        public int Days;

        public static LoginStreak Fetch(string account)
        {
            if (string.IsNullOrEmpty(account)) return null;
            try
            {
                // Escaped as VoteProgress escapes it, so the account can't change the query.
                var json = Encoding.UTF8.GetString(Updater.Download(StreakUrl + Uri.EscapeDataString(account), 16 * 1024, 6000));
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                // A missing or non-numeric count reads as -1, and like a negative one it is no streak.
                long days = d == null ? -1 : VoteProgress.Num(d, "days", -1);
                return days < 0 || days > int.MaxValue ? null : new LoginStreak { Days = (int)days };
            }
            catch { return null; }
        }
    }
}
