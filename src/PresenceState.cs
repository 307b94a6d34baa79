/*
 * Decides which presence activity to show from a PresenceInputs snapshot, whether a game process
 * runs and the current time, or returns null when nothing should show. Build checks from the
 * broadest case to the narrowest: off, idle, launching or queued, running without a location,
 * menus, a park or MyCOURT, and finally playing versus hanging around. The caller's Clock is the
 * only state carried between calls. Every path but the playing one clears its Key, and Since is
 * kept while the same game key repeats. PresenceLog appends stamped lines to a rotating file under
 * a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace FENDANIX
{
    /// <summary>
    /// Turns what the launcher knows into what a friend sees.
    ///
    /// Kept apart from the transport and from the window so it can be tested
    /// from a console. A game keeps one start stamp for as long as it runs,
    /// which is what makes the elapsed time climb without a rewrite every tick.
    /// </summary>
    public static class PresenceState
    {
        // How long after its start stamp a launching game still shows as starting.
        public const long StartWindowMs = 180 * 1000L;

        public const long StaleMs = 60000L;

        // The current game as first seen, and when.
        public sealed class Clock
        {
            /// <summary>
            /// Epoch ms at which the current game key was first seen.
            /// </summary>
            public long Since;
            /// <summary>
            /// The kind|area|server of the game being timed; empty when no game is tracked.
            /// </summary>
            public string Key = "";
        }

        /// <summary>
        /// clock must not be null, since every path writes to it. A null result means no activity
        /// should show.
        /// </summary>
        public static Activity Build(PresenceInputs inp, bool gameRunning, long gameSinceMs, long now, Clock clock)
        {
            if (inp == null || !inp.Enabled || inp.Config == null)
            {
                clock.Key = "";
                return null;
            }
            var config = inp.Config;
            // Starting lasts three minutes from StartingMs, and only once that moment has passed.
            // With StartingMs 1000000, a now from 1000000 to 1179999 counts, while 1180000, or
            // anything before 1000000, does not; a running game always overrides starting.
            bool starting = !gameRunning && inp.StartingMs > 0 && now >= inp.StartingMs && now - inp.StartingMs < StartWindowMs;
            if (!gameRunning && !starting && !inp.Queued)
            {
                // Outside the game and not waiting: no activity.
                clock.Key = "";
                return null;
            }

            // A configured button URL takes precedence and the invite fills in only when none was
            // set. ToJson still drops the button unless the URL passes PresenceConfig.Link.
            var a = new Activity
            {
                LargeImage = config.LogoImage,
                LargeText = config.LogoText,
                ButtonLabel = config.ButtonLabel,
                ButtonUrl = config.ButtonUrl != "" ? config.ButtonUrl : (inp.Invite != null ? inp.Invite : ""),
            };
            string myName = Clean(SocialHub.Str(inp.Me, "name"));
            // The name replaces the logo tooltip only when the player opted in and the cleaned
            // name is not empty.
            if (inp.ShowName && myName != "")
            {
                a.LargeText = "Playing as " + myName;
            }

            if (!gameRunning)
            {
                clock.Key = "";
                a.SmallImage = config.MenuImage;
                // Launching uses its own stamp as the timer start; the queue leaves StartMs at 0,
                // so it shows no timer.
                if (starting)
                {
                    a.Details = "Starting the game";
                    a.SmallText = "Launching";
                    a.StartMs = inp.StartingMs;
                }
                else
                {
                    a.Details = "Waiting for a server";
                    // QueuePosition 3 gives "#3 in line"; 0 or below falls back to the plain queue
                    // wording.
                    a.State = inp.QueuePosition > 0 ? "#" + inp.QueuePosition + " in line" : "In the queue";
                    a.SmallText = "In the queue";
                }
                return a;
            }

            // The elapsed timer starts at the process stamp unless the playing branch below
            // replaces it.
            a.StartMs = gameSinceMs;
            var here = inp.Here;
            // With no location, or with invisible visibility, only the generic running activity
            // with logo and timer is shown.
            if (here == null || SocialHub.Str(inp.Me, "visibility") == "invisible")
            {
                clock.Key = "";
                return a;
            }
            string kind = SocialHub.Str(here, "kind");
            string doing = SocialHub.Str(here, "doing");
            bool inGame = SocialHub.Flag(here, "inGame");
            // Only in-game park or MyCOURT locations name a place; everything else counts as the
            // menus.
            if (!inGame || (kind != "park" && kind != "mycourt"))
            {
                clock.Key = "";
                a.Details = "In the menus";
                a.SmallImage = config.MenuImage;
                a.SmallText = "In the menus";
                return a;
            }

            string server = Clean(SocialHub.Str(here, "serverName"));
            string area;
            string smallImage;
            if (kind == "mycourt")
            {
                object own;
                // Only an explicit false for ownCourt marks the court as a friend's; a missing or
                // non-boolean value reads as the player's own.
                area = here.TryGetValue("ownCourt", out own) && own is bool && !(bool)own ? "A friend’s MyCOURT" : "MyCOURT";
                smallImage = config.MyCourtImage;
            }
            else
            {
                // A known place key wins over the free-text name, which loses a leading "the " and
                // is capitalised: key "gambling" gives Stage, while an unknown key with place "the
                // blacktop" gives "Blacktop".
                if (!Places.TryGetValue(SocialHub.Str(here, "placeKey"), out area))
                {
                    area = Title(Clean(SocialHub.Str(here, "place")));
                }
                if (area == "")
                {
                    area = "Park";
                }
                // Only Stage and Cages have their own small image; every other area, Rec and Gym
                // included, uses the park image.
                smallImage = area == "Stage" ? config.StageImage
                    : area == "Cages" ? config.CagesImage
                    : config.ParkImage;
            }
            a.Details = kind == "mycourt" || server == "" ? area : area + " · " + server;
            a.SmallImage = smallImage;
            a.SmallText = area;

            // A doing value starting with "game", or a true playing flag, counts as playing;
            // "game:3v3" becomes "Playing 3v3", and any other form becomes "Playing a game".
            if (doing.StartsWith("game", StringComparison.Ordinal) || SocialHub.Flag(here, "playing"))
            {
                var mode = Regex.Match(doing, @"^game:(\d+v\d+)$");
                a.State = mode.Success ? "Playing " + mode.Groups[1].Value : "Playing a game";
                a.SmallImage = config.GameImage;
                a.SmallText = "In a game";
                // Without a usable server stamp, the first time this game was
                // seen is its start.
                string key = kind + "|" + area + "|" + server;
                // A new key sets Since to now, and the same key on later calls keeps the old
                // Since, so the time keeps climbing; a change of server or area restarts it.
                if (clock.Key != key)
                {
                    clock.Key = key;
                    clock.Since = now;
                }
                // The location's own stamp is used only when positive, at most 5 s ahead of now
                // (then clamped to now) and under six hours old. For example, now + 3000 gives
                // now, while seven hours back falls to clock.Since.
                long since = Long(here, "since");
                a.StartMs = since > 0 && since <= now + 5000 && now - since < 6 * 3600 * 1000L
                    ? Math.Min(since, now) : clock.Since;
                return a;
            }

            clock.Key = ""; // left the game: the next one gets its own timer
            // Only "next" and "shootaround" have wording; any other doing value leaves State
            // empty.
            a.State = doing == "next" ? "Got next" : doing == "shootaround" ? "Shooting around" : "";
            long players = Long(here, "players");
            long capacity = Long(here, "capacity");
            if (players > 0)
            {
                // 7 players of 10 gives "7/10 players"; with no capacity, 1 gives "1 player" and 4
                // gives "4 players"; zero players shows no count.
                a.Count = capacity > 0 ? players + "/" + capacity + " players" : players == 1 ? "1 player" : players + " players";
            }
            return a;
        }

        /// <summary>
        /// Place keys are matched case-insensitively; more than one key maps to Park.
        /// </summary>
        static readonly Dictionary<string, string> Places = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "BOULEVARD", "Park" },
            { "BEACH", "Park" },
            { "GAMBLING", "Stage" },
            { "SLAMBALL", "Cages" },
            { "CAGES", "Cages" },
            { "REC", "Rec" },
            { "PROAM", "Pro-Am" },
            { "GYM", "Gym" },
        };

        /// <summary>
        /// Booleans and strings are refused outright, so "12" or true never become counts;
        /// fractions are rounded by Convert, and values out of range give 0.
        /// </summary>
        public static long Long(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null || v is bool || v is string)
            {
                return 0;
            }
            try
            {
                return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Drops control characters, trims, then caps the text at 64 characters and trims again so
        /// the cut leaves no trailing space.
        /// </summary>
        static string Clean(string s)
        {
            s = new string((s ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            return s.Length > 64 ? s.Substring(0, 64).Trim() : s;
        }

        /// <summary>
        /// Expects a non-null string, as Clean always returns.
        /// </summary>
        static string Title(string s)
        {
            if (s.StartsWith("the ", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(4).Trim();
            }
            return s == "" ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }

    /// <summary>
    /// Appends what presence does to logs\presence.log, moving the file aside
    /// to presence.log.1 once it passes 512 KB.
    /// </summary>
    public static class PresenceLog
    {
        /// <summary>
        /// Keeps rotation and appends by different threads of this process from interleaving.
        /// </summary>
        static readonly object Gate = new object();

        public static string FilePath = Path.Combine(Paths.LogDir, "presence.log");

        // When set, every stamped line goes here too.
        public static System.Action<string> Echo;

        /// <summary>
        /// Stamps the line in UTC and hands it to Echo outside the lock. Under the lock it then
        /// creates the folder, rotates past 512 KB and appends. Failures in the echo or the file
        /// steps are swallowed.
        /// </summary>
        public static void Write(string line)
        {
            string stamped = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "  " + line;
            // Copying Echo to a local means a concurrent reset to null cannot slip in between the
            // check and the call.
            var echo = Echo;
            if (echo != null)
            {
                try { echo(stamped); } catch { }
            }
            lock (Gate)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    var info = new System.IO.FileInfo(FilePath);
                    // Only one old file is kept: any earlier .1 is deleted before the move, so the
                    // log plus its backup stay near twice 512 KB.
                    if (info.Exists && info.Length > 512 * 1024L)
                    {
                        string old = FilePath + ".1";
                        if (System.IO.File.Exists(old))
                        {
                            System.IO.File.Delete(old);
                        }
                        System.IO.File.Move(FilePath, old);
                    }
                    System.IO.File.AppendAllText(FilePath, stamped + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch
                {
                }
            }
        }
    }
}
