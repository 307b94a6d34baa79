using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace FENDANIX
{
    /// <summary>
    /// The presence settings. An empty application id turns presence off.
    ///
    /// One file carries the whole Rich Presence setup: the id, the images,
    /// the wording and the link button, one "key=value" a line under
    /// [sections]. A copy packed into the launcher exe is the fallback; the
    /// presence.ini in the data folder wins, key by key.
    /// </summary>
    public sealed class PresenceConfig
    {
        public string ApplicationId = "";
        public int Pipe = -1;              // 0-9, or -1 when not set
        public string LogoImage = "";
        public string ParkImage = "";
        public string StageImage = "";
        public string CagesImage = "";
        public string MyCourtImage = "";
        public string GameImage = "";
        public string MenuImage = "";
        public string LogoText = "";       // the large image's tooltip
        public string ButtonLabel = "";    // the button only shows with a valid URL
        public string ButtonUrl = "";      // an https link

        public bool Log = false;           // debug.log=1
        public bool DryRun = false;        // debug.dry_run=1

        public static string LocalPath
        {
            get { return Path.Combine(Paths.DataDir, "presence.ini"); }
        }

        public static string BuiltIn()
        {
            try
            {
                // The resource name must match how the file is embedded; a missing resource
                // returns null and falls to the empty default.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("presence.ini"))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        public static PresenceConfig Load()
        {
            string local = "";
            try
            {
                if (File.Exists(LocalPath))
                {
                    local = File.ReadAllText(LocalPath, Encoding.UTF8);
                }
            }
            catch
            {
            }
            return Parse(BuiltIn(), local);
        }

        // [section] / key = value, comments start with ; or #. Keys come back
        // as "section.key" so one lookup serves both files.
        public static Dictionary<string, string> Lines(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // Strips a byte order mark so the first line of a file saved with one still
                // parses; Trim also drops the \r left by CRLF line ends.
                string line = raw.TrimStart('\uFEFF').Trim();
                if (line == "" || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                // Keys before any section header are stored as ".key", which no lookup below asks
                // for.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // eq > 0 skips lines with no '=' and lines starting with it, since an empty key
                // cannot be looked up.
                if (eq > 0)
                {
                    // A key repeated in one file keeps its last value; keys match
                    // case-insensitively.
                    map[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return map;
        }

        public static PresenceConfig Parse(string builtIn, string local)
        {
            var map = Lines(builtIn);
            foreach (var kp in Lines(local))
            {
                // The local file overrides per key, so a presence.ini with one line changes only
                // that setting.
                map[kp.Key] = kp.Value;
            }
            Func<string, string> get = k => { string v; return map.TryGetValue(k, out v) ? v : ""; };

            string application = get("discord.application_id");
            int pipe;
            var config = new PresenceConfig
            {
                ApplicationId = Regex.IsMatch(application, @"^\d{5,25}$") ? application : "",
                Pipe = int.TryParse(get("discord.pipe"), NumberStyles.Integer, CultureInfo.InvariantCulture, out pipe) && pipe >= 0 && pipe <= 9 ? pipe : -1,
                LogoImage = Image(get("images.logo")),
                ParkImage = Image(get("images.park")),
                StageImage = Image(get("images.stage")),
                CagesImage = Image(get("images.cages")),
                MyCourtImage = Image(get("images.mycourt")),
                GameImage = Image(get("images.game")),
                MenuImage = Image(get("images.menu")),
                LogoText = get("text.logo"),
                ButtonLabel = get("button.label"),
            };
            string url = get("button.url");
            config.ButtonUrl = Link(url) ? url : "";
            // Only the exact text "1" enables; "true" or "yes" leave it off.
            config.Log = get("debug.log") == "1";
            config.DryRun = get("debug.dry_run") == "1";
            return config;
        }

        // An image is a short asset key or an https image URL.
        static string Image(string s)
        {
            s = (s ?? "").Trim();
            // A URL longer than 256 chars falls through to the key check, which rejects it because
            // of its length and the ':' and '/'.
            if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && s.Length <= 256)
            {
                return s;
            }
            // Asset keys are lowercased; anything with other characters or over 64 chars becomes
            // empty, meaning no image.
            return Regex.IsMatch(s, @"^[A-Za-z0-9_.\-]{1,64}$") ? s.ToLowerInvariant() : "";
        }

        public static bool Link(string url)
        {
            return url != null && url.Length <= 512 &&
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !url.Any(char.IsWhiteSpace);
        }
    }

    /// <summary>
    /// Everything the state machine reads, gathered from the launcher's
    /// current fields. Kept separate so the pure part can be tested from a
    /// console without Rich Presence being installed.
    /// </summary>
    public sealed class PresenceInputs
    {
        public bool Enabled;
        public bool ShowName;
        public Dictionary<string, object> Me;
        public Dictionary<string, object> Here;
        public PresenceConfig Config;

        public bool Queued;
        public int QueuePosition;       // 0 when no position is known
        public long StartingMs;         // epoch ms when a game is about to start; 0 when not
        public string Invite = "";

        // The same snapshot with its start marker cleared.
        public PresenceInputs WithoutStart()
        {
            // A shallow copy: Me, Here and Config are shared with the original, only StartingMs
            // differs.
            var copy = (PresenceInputs)MemberwiseClone();
            copy.StartingMs = 0;
            return copy;
        }
    }

    public sealed class Activity
    {
        public string Details = "";
        public string State = "";       // queue position or what the player does
        public string Count = "";
        public string LargeImage = "";
        public string LargeText = "";
        public string SmallImage = "";
        public string SmallText = "";
        public string ButtonLabel = "";
        public string ButtonUrl = "";
        public long StartMs;            // 0: no elapsed timer

        public string StateLine
        {
            get
            {
                if (State != "" && Count != "")
                {
                    return State + " · " + Count;
                }
                return State != "" ? State : Count;
            }
        }

        // The shown fields joined into one string, to tell whether anything changed.
        public string Key
        {
            // Count is not part of the key, so a change in player count alone does not show as a
            // change.
            get { return string.Join("\n", Details, State, LargeImage, LargeText, SmallImage, SmallText, ButtonLabel, ButtonUrl, StartMs.ToString(CultureInfo.InvariantCulture)); }
        }

        public string Json()
        {
            return Js.Serialize(ToJson());
        }

        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object>();
            Put(d, "details", Details);
            Put(d, "state", StateLine);
            if (StartMs > 0)
            {
                // StartMs is epoch milliseconds and is sent as is under "start".
                d["timestamps"] = new Dictionary<string, object> { { "start", StartMs } };
            }
            var assets = new Dictionary<string, object>();
            if (LargeImage != "")
            {
                assets["large_image"] = LargeImage;
                // Tooltips are only sent with their image; a text without an image is dropped.
                Put(assets, "large_text", LargeText);
            }
            if (SmallImage != "")
            {
                assets["small_image"] = SmallImage;
                Put(assets, "small_text", SmallText);
            }
            if (assets.Count > 0)
            {
                d["assets"] = assets;
            }
            string label = Fit(ButtonLabel, 32);
            // The link is checked again here, so an invite taken from the inputs must pass the
            // same https rule as a configured URL.
            if (label != "" && PresenceConfig.Link(ButtonUrl))
            {
                d["buttons"] = new object[] { new Dictionary<string, object> { { "label", label }, { "url", ButtonUrl } } };
            }
            d["instance"] = false;
            return d;
        }

        static void Put(Dictionary<string, object> d, string key, string value)
        {
            value = Fit(value, 128);
            // Values shorter than 2 chars are left out entirely rather than sent.
            if (value.Length >= 2)
            {
                d[key] = value;
            }
        }

        static string Fit(string s, int max)
        {
            s = (s ?? "").Trim();
            // Cuts to max-1 chars plus an ellipsis so the result stays at max: a 130-char value
            // becomes 127 chars and "…".
            return s.Length > max ? s.Substring(0, max - 1).TrimEnd() + "…" : s;
        }

        static readonly System.Web.Script.Serialization.JavaScriptSerializer Js = new System.Web.Script.Serialization.JavaScriptSerializer();
    }
}
