/*
 * Turns the decoded clan response, a tree of string-keyed dictionaries, into plain objects
 * (ClanInfo holding members, ranking rows, wars and lineup players) and then words the clan page
 * from them. ClanText.Parse walks the top-level keys, calling Row for ranking entries and War for
 * each war, and War calls Player for each lineup entry. The small readers (Obj, List, Str, Flag,
 * Num, Wl) turn missing or wrongly typed values into null, empty, false or zero instead of
 * throwing. The text helpers read a parsed war's Phase and State and word its epoch-millisecond
 * stamps against the response's own "now" through Clock and Until.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace FENDANIX
{
    // What the clan endpoint sends, parsed into small shapes.
    public class ClanMember
    {
        public bool You;
        public string Name = "";
        public string Role = "";
        /// <summary>
        /// Kept as the raw string the endpoint sends, not turned into a flag or a time.
        /// </summary>
        public string Online = "";
    }

    /// <summary>
    /// One clan in a ranking, filled by ClanText.Row from a "top" entry or from "own"; the win-loss
    /// pairs come from nested w/l objects and stay 0 when those are absent.
    /// </summary>
    public class ClanRow
    {
        public int Rank;
        public string Tag = "";
        public string Name = "";
        public string Color = "";
        public long Elo;
        public int Members;
        public int WarsW;
        public int WarsL;
        public int RecW;
        public int RecL;
        public bool You;
    }

    public class ClanPlayer
    {
        public string Name = "";
        public bool You;
        public bool CheckedIn;
        public bool Staked;
        public bool Online;      // only meaningful when ShowsOnline
        /// <summary>
        /// True only when the player's object had an "online" key at all, so an unknown state can
        /// be told apart from a false Online.
        /// </summary>
        public bool ShowsOnline;
    }

    /// <summary>
    /// One clan war as built by ClanText.War. Us and Them come from "score"; the At, By and From
    /// fields are epoch milliseconds, 0 when missing; Won is "yes", "no", or empty when no boolean
    /// was sent.
    /// </summary>
    public class ClanWar
    {
        public long Id;
        public string State = "";
        public string Phase = "";
        public int Mode;
        public int BestOf;
        public int WinsNeeded;
        public int Us;
        public int Them;
        public long ScheduledAt;
        public long CountsFrom;
        public long StartsBy;
        public long StakesBy;
        public long ExpiresAt;
        public long ClosedAt;
        public long Stake;
        public long Pot;
        public int StakesIn;
        public int StakesOf;
        public string Won = "";
        public string OppTag = "";
        public string OppName = "";
        public string OppColor = "";
        public string Region = "";
        public string Note = "";
        public bool Challenged;
        public bool HasOpponent;
        public List<ClanPlayer> UsLineup = new List<ClanPlayer>();
        public List<ClanPlayer> ThemLineup = new List<ClanPlayer>();
        public bool InLineup;
        public bool CheckedIn;
        public bool CanCheckIn;
        public bool HasStartNow;
        public bool CanPress;
        public bool UsPressed;
        public bool ThemPressed;
    }

    /// <summary>
    /// The whole clan page. HasClan is set only when a "clan" object was present, and Own, War and
    /// Last stay null when their keys are missing, so callers must check them before use.
    /// </summary>
    public class ClanInfo
    {
        /// <summary>
        /// The response's own current time in epoch ms, meant to be passed as now to the text
        /// helpers.
        /// </summary>
        public long Now;
        public int Clans;
        public bool HasClan;
        public string Tag = "";
        public string Name = "";
        public string Color = "";
        public string Motto = "";
        public string Region = "";
        public string Role = "";
        public string Recruiting = "";
        public long Elo;
        public int Rank;
        public int WinsInRow;
        public int Streak;
        public int WarsW;
        public int WarsL;
        public int GamesW;
        public int GamesL;
        public int RecW;
        public int RecL;
        public long Founded;
        public int Size;
        public int Max;
        public int Online;
        public List<ClanMember> Members = new List<ClanMember>();
        public List<ClanRow> Top = new List<ClanRow>();
        public ClanRow Own;
        public ClanWar War;
        public List<ClanWar> Others = new List<ClanWar>();
        public ClanWar Last;
    }

    /// <summary>The wording of the clan page: when games count, what is
    /// staked, what each phase of a clan war means.</summary>
    public static class ClanText
    {
        /// <summary>
        /// Returns the nested object under k, or null when d is null, the key is missing or the
        /// value is not a string-keyed dictionary; the other readers accept that null, so lookups
        /// chain without checks.
        /// </summary>
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object o;
            return d != null && d.TryGetValue(k, out o) ? o as Dictionary<string, object> : null;
        }

        /// <summary>
        /// Yields only the dictionary items of an array value. A missing key and a null or
        /// non-enumerable value yield nothing, as does a string, which would otherwise enumerate as
        /// characters; items that are not objects are skipped.
        /// </summary>
        static IEnumerable<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o)) yield break;
            var arr = o as System.Collections.IEnumerable;
            if (arr == null || arr is string) yield break;
            foreach (var item in arr)
            {
                var it = item as Dictionary<string, object>;
                if (it != null) yield return it;
            }
        }

        /// <summary>
        /// Any non-null value becomes text through ToString, so numbers come back as strings too; a
        /// missing or null value gives empty.
        /// </summary>
        static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            return d != null && d.TryGetValue(k, out o) && o != null ? o.ToString() : "";
        }

        static bool Flag(Dictionary<string, object> d, string k)
        {
            object o;
            // Only a real boolean true counts; the string "true" or the number 1 reads as false.
            return d != null && d.TryGetValue(k, out o) && o is bool && (bool)o;
        }

        /// <summary>
        /// Convert.ToInt64 takes numbers and numeric strings and rounds fractions to the nearest
        /// whole, ties to even; a value it cannot convert, or one beyond long range, reads as 0.
        /// </summary>
        static long Num(Dictionary<string, object> d, string k)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return 0;
            try { return Convert.ToInt64(o); } catch { return 0; }
        }

        /// <summary>
        /// Reads a nested w/l pair. A missing pair gives 0-0, because Obj returns null and Num
        /// reads null as 0.
        /// </summary>
        static void Wl(Dictionary<string, object> d, string k, out int w, out int l)
        {
            var p = Obj(d, k);
            w = (int)Num(p, "w");
            l = (int)Num(p, "l");
        }

        /// <summary>
        /// Fills the page from the top-level object: the ranking list and own row, the clan fields
        /// only when "clan" exists, then "war", "others" and "last". Every reader accepts a null j,
        /// so a null input yields an empty ClanInfo with HasClan false.
        /// </summary>
        public static ClanInfo Parse(Dictionary<string, object> j)
        {
            var info = new ClanInfo();
            info.Now = Num(j, "now");
            info.Clans = (int)Num(j, "clans");
            foreach (var r in List(j, "top"))
            {
                info.Top.Add(Row(r));
            }
            if (Obj(j, "own") != null) info.Own = Row(Obj(j, "own"));

            var c = Obj(j, "clan");
            if (c != null)
            {
                info.HasClan = true;
                info.Tag = Str(c, "tag");
                info.Name = Str(c, "name");
                info.Color = Str(c, "color");
                info.Motto = Str(c, "motto");
                info.Region = Str(c, "region");
                info.Role = Str(c, "role");
                info.Recruiting = Str(c, "recruiting");
                info.Elo = Num(c, "elo");
                info.Rank = (int)Num(c, "rank");
                info.WinsInRow = (int)Num(c, "winsInRow");
                info.Streak = (int)Num(c, "streak");
                info.Founded = Num(c, "founded");
                info.Size = (int)Num(c, "size");
                info.Max = (int)Num(c, "max");
                info.Online = (int)Num(c, "online");
                // Wl writes both out fields even when the nested pair is missing, leaving 0 in
                // each.
                Wl(c, "wars", out info.WarsW, out info.WarsL);
                Wl(c, "games", out info.GamesW, out info.GamesL);
                Wl(c, "record", out info.RecW, out info.RecL);
                foreach (var m in List(c, "members"))
                {
                    info.Members.Add(new ClanMember
                    {
                        Name = Str(m, "name"),
                        Role = Str(m, "role"),
                        Online = Str(m, "online"),
                        You = Flag(m, "you")
                    });
                }
            }
            if (Obj(j, "war") != null) info.War = War(Obj(j, "war"));
            foreach (var w in List(j, "others"))
            {
                info.Others.Add(War(w));
            }
            if (Obj(j, "last") != null) info.Last = War(Obj(j, "last"));
            return info;
        }

        /// <summary>
        /// Builds one ranking row; both "top" entries and "own" go through here, so the two use the
        /// same key names.
        /// </summary>
        static ClanRow Row(Dictionary<string, object> r)
        {
            var row = new ClanRow
            {
                Rank = (int)Num(r, "rank"),
                Tag = Str(r, "tag"),
                Name = Str(r, "name"),
                Color = Str(r, "color"),
                Elo = Num(r, "elo"),
                Members = (int)Num(r, "members"),
                You = Flag(r, "you")
            };
            Wl(r, "wars", out row.WarsW, out row.WarsL);
            Wl(r, "record", out row.RecW, out row.RecL);
            return row;
        }

        /// <summary>
        /// w must not be null, since "won" is read from it directly. Every caller passes either a
        /// dictionary Obj has already checked or one yielded by List.
        /// </summary>
        static ClanWar War(Dictionary<string, object> w)
        {
            var cw = new ClanWar
            {
                Id = Num(w, "id"),
                Mode = (int)Num(w, "mode"),
                BestOf = Math.Max(1, (int)Num(w, "bestOf")),
                WinsNeeded = (int)Num(w, "winsNeeded"),
                State = Str(w, "state"),
                Phase = Str(w, "phase"),
                Challenged = Flag(w, "challenged"),
                ScheduledAt = Num(w, "scheduledAt"),
                CountsFrom = Num(w, "countsFrom"),
                StartsBy = Num(w, "startsBy"),
                StakesBy = Num(w, "stakesBy"),
                ExpiresAt = Num(w, "expiresAt"),
                ClosedAt = Num(w, "closedAt"),
                Stake = Num(w, "stake"),
                Pot = Num(w, "pot"),
                StakesIn = (int)Num(w, "stakesIn"),
                StakesOf = (int)Num(w, "stakesOf"),
                Region = Str(w, "region"),
                Note = Str(w, "note"),
                InLineup = Flag(w, "inLineup"),
                CheckedIn = Flag(w, "checkedIn"),
                CanCheckIn = Flag(w, "canCheckIn")
            };
            // A missing or zero winsNeeded becomes a plain majority of BestOf, which is already at
            // least 1: best-of-5 gives 5/2+1 = 3, best-of-4 gives 3, best-of-1 gives 1.
            if (cw.WinsNeeded == 0) cw.WinsNeeded = cw.BestOf / 2 + 1;
            object won;
            // Only a real boolean sets Won; anything else leaves it empty, and Result then words a
            // "done" war as "Over".
            if (w.TryGetValue("won", out won) && won is bool) cw.Won = (bool)won ? "yes" : "no";

            var o = Obj(w, "opponent");
            if (o != null)
            {
                cw.HasOpponent = true;
                cw.OppTag = Str(o, "tag");
                cw.OppName = Str(o, "name");
                cw.OppColor = Str(o, "color");
            }
            // A missing score object reads as 0-0.
            var score = Obj(w, "score");
            cw.Us = (int)Num(score, "us");
            cw.Them = (int)Num(score, "them");
            // HasStartNow records whether a startNow object was sent at all; without one, its
            // three flags stay false.
            var sn = Obj(w, "startNow");
            if (sn != null)
            {
                cw.HasStartNow = true;
                cw.CanPress = Flag(sn, "canPress");
                cw.UsPressed = Flag(sn, "us");
                cw.ThemPressed = Flag(sn, "them");
            }
            // A missing lineups object, or a missing side within it, leaves that list empty.
            var lu = Obj(w, "lineups");
            foreach (var p in List(lu, "us"))
            {
                cw.UsLineup.Add(Player(p));
            }
            foreach (var p in List(lu, "them"))
            {
                cw.ThemLineup.Add(Player(p));
            }
            return cw;
        }

        /// <summary>
        /// ShowsOnline comes from the key's presence, not its value, so online false shows as
        /// offline while an absent key shows nothing.
        /// </summary>
        static ClanPlayer Player(Dictionary<string, object> p)
        {
            return new ClanPlayer
            {
                Name = Str(p, "name"),
                You = Flag(p, "you"),
                CheckedIn = Flag(p, "checkedIn"),
                Staked = Flag(p, "staked"),
                Online = Flag(p, "online"),
                ShowsOnline = p.ContainsKey("online")
            };
        }

        // The stamps are epoch milliseconds in UTC; the page shows the reader's
        // own clock.
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Adds the milliseconds to the UTC epoch, then converts the result into the machine's own
        /// time zone.
        /// </summary>
        public static DateTime Local(long ms)
        {
            return Epoch.AddMilliseconds(ms).ToLocalTime();
        }

        /// <summary>A stamp in words for the time part: the clock time for today,
        /// the weekday for the week, the date after that.</summary>
        public static string Clock(long ms, long now)
        {
            // Today and the week are judged against now, not the machine clock; when now is 0, the
            // stamp is compared with itself and shows only the time. Under an English culture, a
            // stamp three days off shows like "Fri 8:30 PM".
            var at = Local(ms);
            var when = Local(now == 0 ? ms : now);
            var hm = at.ToString("t", CultureInfo.CurrentCulture);
            if (at.Date == when.Date) return hm;
            // The difference is in whole local days, so up to six days either way takes the
            // weekday form; seven or more takes the month-and-day form.
            if (Math.Abs((at.Date - when.Date).TotalDays) < 7) return at.ToString("ddd", CultureInfo.CurrentCulture) + " " + hm;
            return at.ToString("MMM d", CultureInfo.CurrentCulture) + ", " + hm;
        }

        /// <summary>
        /// Rounds the distance up to whole minutes; anything under a minute either way is "now".
        /// Examples: 61000 ms ahead gives (61000+59999)/60000 = 2, "in 2 min"; 5400000 ms behind
        /// gives 90, "1 h 30 min ago"; 7200000 ms ahead gives "in 2 h".
        /// </summary>
        public static string Until(long ms, long now)
        {
            var diff = ms - now;
            if (Math.Abs(diff) < 60 * 1000L) return "now";
            var mins = (Math.Abs(diff) + 60 * 1000L - 1) / (60 * 1000L);
            var span = mins < 60 ? mins + " min" : (mins / 60) + " h" + (mins % 60 == 0 ? "" : " " + (mins % 60) + " min");
            return diff > 0 ? "in " + span : span + " ago";
        }

        /// <summary>
        /// Upper-cases only the first character, so Until's "in 5 min" can open a sentence as "In 5
        /// min".
        /// </summary>
        static string Cap(string s)
        {
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        public static string Opp(ClanWar w)
        {
            return w.HasOpponent ? "[" + w.OppTag + "]" : "the other clan";
        }

        public static string Title(ClanWar w)
        {
            // Mode is printed as a number followed by "s": Mode 3, Id 42, BestOf 3 gives "Clan 3s
            // #42 · best-of-3". A single-game war leaves off the best-of part.
            return "Clan " + w.Mode + "s #" + w.Id + (w.BestOf > 1 ? " · best-of-" + w.BestOf : "");
        }

        /// <summary>The headline of the when and why: does a game count yet.</summary>
        public static string CountLine(ClanWar w, long now)
        {
            // Any other phase, empty included, falls to the challenge wording: Challenged true
            // reads as waiting for the opponent to accept, false as the opponent having
            // challenged, and no opponent as the open board.
            switch (w.Phase)
            {
                case "live": return "Games count now";
                case "warmup": return "Warm-up: games count from " + Clock(w.CountsFrom, now);
                case "stakes": return "Not counting yet: waiting for stakes";
                case "closed": return "Start time is over: a new game does not count";
                default:
                    return w.HasOpponent
                        ? (w.Challenged ? "Waiting for " + Opp(w) + " to accept" : Opp(w) + " challenged your clan")
                        : "On the open board";
            }
        }

        /// <summary>
        /// Maps the phase to one of four style words; every phase but the four named ones reads as
        /// "quiet".
        /// </summary>
        public static string Tone(ClanWar w)
        {
            if (w.Phase == "live") return "good";
            if (w.Phase == "warmup" || w.Phase == "stakes") return "wait";
            if (w.Phase == "closed") return "bad";
            return "quiet";
        }

        /// <summary>The line under the headline: what the game start stamp does
        /// here, and what has to happen for the clan war to start counting.</summary>
        public static string CountNote(ClanWar w, long now)
        {
            // Each phase words its own deadline: StartsBy for live and closed, CountsFrom for
            // warm-up, StakesBy for stakes, ExpiresAt otherwise. A live war with any game scored
            // says "next" rather than "first".
            switch (w.Phase)
            {
                case "live":
                    return (w.Us + w.Them > 0
                        ? "Start the next game by "
                        : "Start the first game by ") + Clock(w.StartsBy, now) + " (" + Until(w.StartsBy, now) +
                        "). The two lineups on one court, one lineup per side, nobody else. It counts when it ends.";
                case "warmup":
                    return Cap(Until(w.CountsFrom, now)) + ". Anything played before then is a warm-up." + (w.HasStartNow
                        ? " Both teams there early? A player of each lineup presses Start now."
                        : "");
                // A ScheduledAt above 0 picks the wording that names CountsFrom; 0 picks the "at
                // once" wording.
                case "stakes":
                    return w.StakesIn + " of " + w.StakesOf + " stakes are in; every player of both lineups puts in their own by " +
                        Clock(w.StakesBy, now) + " with the button in Discord. " +
                        (w.ScheduledAt > 0 ? "Then games count from " + Clock(w.CountsFrom, now) + "." : "Then games count at once.");
                case "closed":
                    return "The game had to start by " + Clock(w.StartsBy, now) +
                        ". A game started in time still counts when it ends; otherwise the clan war ends by itself.";
                default:
                    // Without an opponent, the war is an open offer until ExpiresAt; otherwise the
                    // !Challenged branch is the one that asks this clan to answer.
                    if (!w.HasOpponent) return "Any clan can take it until " + Clock(w.ExpiresAt, now) + ".";
                    return !w.Challenged
                        ? "Your owner or a captain answers with /clan accept in Discord, until " + Clock(w.ExpiresAt, now) + "."
                        : "They have until " + Clock(w.ExpiresAt, now) + " to answer in Discord.";
            }
        }

        /// <summary>
        /// Returns empty when there is no startNow object, when both sides have pressed, or when
        /// neither has pressed and CanPress is true. The who-may-press line shows only when neither
        /// side has pressed and CanPress is false.
        /// </summary>
        public static string StartNowNote(ClanWar w)
        {
            if (!w.HasStartNow) return "";
            if (w.UsPressed && w.ThemPressed) return "";
            if (w.UsPressed) return "Your clan pressed Start now. Waiting for " + Opp(w) + ".";
            if (w.ThemPressed) return Opp(w) + " pressed Start now. Press it too and games count at once.";
            return w.CanPress ? "" : "Start now is for the two lineups and the owners and captains.";
        }

        /// <summary>
        /// Words a finished war by State. "done" falls back to "Over" when no winner was sent;
        /// "forfeit" treats anything but "yes" as lost; any state not named reads as ran out.
        /// Example: 2-1 with Won "yes" gives "Won 2-1", and an unknown state at 0-0 gives "Ran out:
        /// nothing counted, stakes went back".
        /// </summary>
        public static string Result(ClanWar w)
        {
            var score = w.Us + "-" + w.Them;
            if (w.State == "done") return w.Won == "yes" ? "Won " + score : (w.Won == "no" ? "Lost " + score : "Over " + score);
            if (w.State == "forfeit") return w.Won == "yes" ? "Won by forfeit" : "Lost by forfeit";
            if (w.State == "void") return "Voided by staff: nothing counted";
            return "Ran out" + (w.Us + w.Them > 0 ? " at " + score : "") + ": nothing counted, stakes went back";
        }

        /// <summary>One line for a clan war that is not the open one.</summary>
        public static string OtherLine(ClanWar w, long now)
        {
            // Builds the title, the opponent, the time and the phase joined with dots; the time is
            // left out when ScheduledAt is 0. Any phase not named, closed included, reads as start
            // time over.
            var who = Title(w) + " vs " + (w.HasOpponent ? "[" + w.OppTag + "] " + w.OppName : "any clan (open board)");
            var at = w.ScheduledAt > 0 ? " · " + Clock(w.ScheduledAt, now) : "";
            string how;
            if (w.Phase == "waiting")
                how = w.Challenged || !w.HasOpponent ? "waiting for an answer" : "they challenged you";
            else if (w.Phase == "stakes") how = "waiting for stakes";
            else if (w.Phase == "live") how = "games count now";
            else if (w.Phase == "warmup") how = "warm-up";
            else how = "start time over";
            return who + at + " · " + how;
        }

        public static string Role(string role)
        {
            // Only "owner" and "captain" get a label; every other value gives empty.
            return role == "owner" ? "Owner" : (role == "captain" ? "Captain" : "");
        }

        /// <summary>
        /// Formats a pair as wins-losses: 5 and 2 give "5-2". It shares its name with the private
        /// reader but has a different signature.
        /// </summary>
        public static string Wl(int w, int l)
        {
            return w + "-" + l;
        }
    }
}
