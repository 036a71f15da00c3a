using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace GardaLin.Launcher
{
    // /api/events result: the double-EXP boost and the announcement for the rail. Every key is
    // optional; Fetch gives null on any failure.
    internal sealed class DoubleExpEvent
    {
        public const string EventsUrl = "https://game-portal.example/api/events";

        public DateTime EndUtc = DateTime.MinValue;
        public string AnnounceImage;
        public string AnnounceUrl;

        public static DoubleExpEvent Fetch()
        {
            try
            {
                var json = Encoding.UTF8.GetString(Updater.Download(EventsUrl, 16 * 1024, 6000));
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) return null;
                var e = new DoubleExpEvent();
                DateTime dt;
                // Read the way ContestInfo reads its dates, so EndUtc stays UTC. An unparseable
                // date keeps MinValue, which means no boost.
                if (d.ContainsKey("doubleExpEnd") && DateTime.TryParse(Convert.ToString(d["doubleExpEnd"], CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    e.EndUtc = dt;
                if (d.ContainsKey("announceImage") && d["announceImage"] != null) e.AnnounceImage = Convert.ToString(d["announceImage"], CultureInfo.InvariantCulture);
                if (d.ContainsKey("announceUrl") && d["announceUrl"] != null) e.AnnounceUrl = Convert.ToString(d["announceUrl"], CultureInfo.InvariantCulture);
                return e;
            }
            catch { return null; }
        }

        // Null once the boost is over, so the stage stops showing it without a new fetch.
        public string Notice
        {
            get
            {
                return DateTime.UtcNow < EndUtc
                    ? "Double EXP is on until " + EndUtc.ToLocalTime().ToString("ddd HH:mm", CultureInfo.InvariantCulture)
                    : null;
            }
        }
    }
}
