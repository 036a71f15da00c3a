using System;
using System.Collections.Generic;
using System.Globalization;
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
                object v;
                // Strings and booleans are not counts, even when they would convert.
                if (d == null || !d.TryGetValue("days", out v) || v == null || v is string || v is bool) return null;
                int days = Convert.ToInt32(v, CultureInfo.InvariantCulture);
                return days < 0 ? null : new LoginStreak { Days = days };
            }
            catch { return null; }
        }
    }
}
