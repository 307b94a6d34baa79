using System.Text.Json.Nodes;
using static StandIn.Program;

namespace StandIn;

/// <summary>A clan war between sides A and B, as seeded, with what happens to it here.</summary>
public sealed class War
{
    public long Id, ScheduledAt, CountsFrom; public JsonObject Seed; public string A, B, State;
    public readonly HashSet<string> CheckedIn = new(), Pressed = new();   // names; clan tags
}

/// <summary>Clans and their wars, seeded from seed.json; a new account joins the first open clan with room.</summary>
public static class Clans
{
    static readonly List<JsonObject> All = new();
    static readonly Dictionary<Player, JsonObject> Of = new();
    static readonly List<War> Wars = new();
    const long Hour = 3600000;

    public static void Seed(JsonNode seed)
    {
        foreach (var c in seed["clans"].AsArray()) All.Add(c.AsObject());
        foreach (var w in seed["wars"].AsArray())
        {
            long at = Now + (long)w["inMinutes"] * 60000;
            var war = new War { Id = (long)w["id"], Seed = w.AsObject(), A = (string)w["a"], B = (string)w["b"], State = (string)w["state"], ScheduledAt = at, CountsFrom = at };
            foreach (var n in w["checkedIn"]?.AsArray() ?? new JsonArray()) war.CheckedIn.Add((string)n);
            foreach (var n in w["pressed"]?.AsArray() ?? new JsonArray()) war.Pressed.Add((string)n);
            Wars.Add(war);
        }
    }

    public static void Join(Player p)
    {
        var c = All.FirstOrDefault(c => (string)c["recruiting"] == "open" && Members(c).Count() < (int)c["max"]);
        if (c != null) Of[p] = c;
    }

    static string Tag(JsonObject c) => (string)c["tag"];
    static JsonObject Clan(string tag) => All.Find(c => Tag(c) == tag);
    static IEnumerable<(string Name, string Role, Player P)> Members(JsonObject c) =>
        c["members"].AsArray().Select(m => ((string)m["name"], (string)m["role"], (Player)null))
        .Concat(Of.Where(kv => kv.Value == c).Select(kv => (kv.Key.Name, "member", kv.Key)));
    static List<JsonObject> Ranked => All.OrderByDescending(c => (long)c["elo"]).ToList();

    static object Row(JsonObject c, Player me) => new
    {
        rank = Ranked.IndexOf(c) + 1, tag = Tag(c), name = c["name"], color = c["color"], elo = c["elo"], members = Members(c).Count(),
        you = Of.GetValueOrDefault(me) == c, wars = c["wars"], record = c["games"],
    };

    static string Phase(War w) => w.State != "ready" ? (w.State == "waiting" ? "waiting" : "closed") : Now < w.CountsFrom ? "warmup" : Now < w.CountsFrom + Hour / 4 ? "live" : "closed";

    static object View(War w, JsonObject mine, Player me)
    {
        string us = Tag(mine), them = w.A == us ? w.B : w.A;
        var lineup = w.Seed["lineups"];
        IEnumerable<object> Side(string tag) => lineup[tag].AsArray().Select(n => new { name = (string)n, you = false, checkedIn = w.CheckedIn.Contains((string)n), online = (bool?)null })
            .Concat(Of.Where(kv => Tag(kv.Value) == tag).Select(kv => new { name = kv.Key.Name, you = kv.Key == me, checkedIn = w.CheckedIn.Contains(kv.Key.Name), online = (bool?)kv.Key.Online }));
        bool inLineup = Of.GetValueOrDefault(me) == mine && w.State == "ready", warmup = Phase(w) == "warmup";
        var opp = Clan(them);
        return new
        {
            id = w.Id, mode = w.Seed["mode"], bestOf = w.Seed["bestOf"], state = w.State, phase = Phase(w), challenged = w.A == us,
            scheduledAt = w.ScheduledAt, countsFrom = w.CountsFrom, startsBy = w.CountsFrom + Hour / 4, expiresAt = w.ScheduledAt,
            closedAt = w.State == "done" ? w.ScheduledAt : 0, region = w.Seed["region"], note = w.Seed["note"],
            inLineup, checkedIn = w.CheckedIn.Contains(me.Name), canCheckIn = inLineup && warmup && Now > w.ScheduledAt - Hour,
            won = w.State == "done" ? (string)w.Seed["won"] == us : (bool?)null,
            opponent = new { tag = them, name = opp["name"], color = opp["color"] },
            score = new { us = (int?)w.Seed["score"]?[us] ?? 0, them = (int?)w.Seed["score"]?[them] ?? 0 },
            startNow = w.State == "ready" ? new { canPress = inLineup && warmup, us = w.Pressed.Contains(us), them = w.Pressed.Contains(them) } : null,
            lineups = new { us = Side(us), them = Side(them) },
        };
    }

    static JsonObject Page(Player me)
    {
        var mine = Of.GetValueOrDefault(me);
        var wars = mine == null ? new List<War>() : Wars.Where(w => w.A == Tag(mine) || w.B == Tag(mine)).OrderBy(w => w.ScheduledAt).ToList();
        var open = wars.FirstOrDefault(w => w.State == "ready");
        return (JsonObject)Node(new
        {
            now = Now, clans = All.Count, top = Ranked.Take(10).Select(c => Row(c, me)),
            own = mine == null ? null : Row(mine, me),
            clan = mine == null ? null : new
            {
                tag = Tag(mine), name = mine["name"], color = mine["color"], motto = mine["motto"], region = mine["region"], role = "member",
                recruiting = mine["recruiting"], elo = mine["elo"], rank = Ranked.IndexOf(mine) + 1, winsInRow = mine["winsInRow"], streak = mine["winsInRow"],
                founded = mine["founded"], size = Members(mine).Count(), max = mine["max"], online = Members(mine).Count(m => m.P?.Online == true),
                wars = mine["wars"], games = mine["games"], record = mine["games"],
                members = Members(mine).Select(m => new { name = m.Name, role = m.Role, online = m.P?.Online == true ? "online" : "", you = m.P == me }),
            },
            war = open == null ? null : View(open, mine, me),
            others = wars.Where(w => w != open && w.State != "done").Select(w => View(w, mine, me)),
            last = wars.LastOrDefault(w => w.State == "done") is War l ? View(l, mine, me) : null,
        });
    }

    public static object Get(Req r) => Page(r.P);

    /// <summary>checkin: while check-in is open (the hour before the start) for a player of a lineup; start: the
    /// "Start now" of a lineup in warm-up; once both clans pressed, games count at once.</summary>
    public static object Press(Req r)
    {
        var mine = Of.GetValueOrDefault(r.P);
        long.TryParse(r.Str("id"), out long id);
        var w = mine == null ? null : Wars.Find(w => w.Id == id && (w.A == Tag(mine) || w.B == Tag(mine)));
        if (w == null) return No(404, "no_war", "That clan war isn't yours.");
        bool warmup = w.State == "ready" && Phase(w) == "warmup";
        string said;
        if (r.Arg == "checkin")
        {
            if (!warmup || Now <= w.ScheduledAt - Hour) return No(409, "closed", "Check-in is open in the hour before the start.");
            w.CheckedIn.Add(r.P.Name); said = "Checked in.";
        }
        else if (r.Arg == "start")
        {
            if (!warmup) return No(409, "closed", "Start now is only before the games count.");
            w.Pressed.Add(Tag(mine));
            if (w.Pressed.Contains(w.A) && w.Pressed.Contains(w.B)) { w.CountsFrom = Now; said = "Both clans pressed Start now: games count now."; }
            else said = "Start now pressed. Waiting for the other clan.";
        }
        else return No(404, "no_action", "Clans can't do that here.");
        var page = Page(r.P);
        page["message"] = said;
        return page;
    }
}
