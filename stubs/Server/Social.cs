using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static StandIn.Program;

namespace StandIn;

public sealed record Invite(string Id, Player From, Player To, Park Park);
public sealed class Join { public string Id = Token()[..12], State = "waiting", Message; public Player Who, Target; public Park Park; }

/// <summary>Friends between the accounts held here, the same contract in both modes (TB22's behind a live unlock).</summary>
public static class Social
{
    public static readonly List<Invite> Invites = new();
    public static readonly List<Join> Joins = new();
    static readonly Reply Gone = No(404, "gone", "That player or request isn't there any more.");

    public static void Map(WebApplication app)
    {
        bool a = Program.Tb22;
        On(app, "GET", "/social/snapshot", r => (object)Guest(r) ?? Snapshot(r.P), alpha: a);
        On(app, "GET", "/social/events", r => Guest(r) ?? Events(r), alpha: a);
        On(app, "GET", "/social/search", r => Guest(r) ?? Search(r.P, r.Query("q").Trim()), alpha: a);
        On(app, "POST", "/social/{**arg}", r => Guest(r) ?? Act(r), alpha: a);
    }

    static Reply Guest(Req r) => r.P.Account ? null : No(403, "sign_in", "Sign in with Discord to use Friends.");

    /// <summary>The player's whole view; its revision is a hash of the rest, so an equal revision means no change.</summary>
    public static JsonObject Snapshot(Player me)
    {
        var seat = Store.Seat(me);
        var o = (JsonObject)Node(new
        {
            joiningEnabled = true, invitesEnabled = true,
            me = new
            {
                name = me.Name, code = me.Code, visibility = me.Prefs["visibility"], requests = me.Prefs["requests"], joining = me.Prefs["joining"],
                fendanix = Program.Tb22 ? me.Fendanix : null,
                presence = new { kind = seat != null ? "park" : "", doing = "", inGame = seat != null, serverName = seat?.Name ?? "", placeKey = "", place = "", playing = seat != null },
            },
            friends = me.Friends.OrderBy(f => f.Name).Select(f => Friend(me, f)),
            incoming = me.Incoming.Select(kv => new { id = kv.Key.Id, name = kv.Key.Name, createdAt = kv.Value }),
            outgoing = Store.Players.Where(x => x.Incoming.ContainsKey(me)).Select(x => new { id = x.Id, name = x.Name }),
            invitations = Invites.Where(i => i.To == me).Select(i => new { id = i.Id, name = i.From.Name, activity = "a park", serverName = i.Park.Name }),
            sentInvites = Invites.Where(i => i.From == me).Select(i => new { id = i.Id, name = i.To.Name, activity = "a park", serverName = i.Park.Name }),
            joins = Joins.Where(j => j.Who == me).Select(j => new { id = j.Id, name = j.Target.Name, state = j.State, message = j.Message, place = "", serverName = j.Park.Name }),
            blocks = me.Blocks.Select(b => new { id = b.Id, name = b.Name }),
        });
        o["revision"] = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(o.ToJsonString())))[..16];
        return o;
    }

    static string Status(Player f) => !f.Online || f.Prefs["visibility"] == "invisible" ? "offline"
        : f.Prefs["visibility"] == "dnd" ? "dnd" : f.Away ? "away" : "online";

    /// <summary>Why me can't join f now, "" when it can.</summary>
    static string Why(Player me, Player f) => Status(f) == "offline" || Store.Seat(f) == null ? "Not in a park right now."
        : f.Prefs["joining"] == "closed" ? "Joining is closed."
        : f.Prefs["joining"] == "invite" && !Invites.Exists(i => i.From == f && i.To == me) ? "Joins by invitation only." : "";

    static object Friend(Player me, Player f)
    {
        var k = Status(f) == "offline" ? null : Store.Seat(f);
        string why = Why(me, f);
        return new
        {
            id = f.Id, name = f.Name, status = Status(f), activity = f.Tb22 && Status(f) != "offline" ? "TB22" : k != null ? "a park" : "",
            serverName = k?.Name ?? "", region = k?.Region ?? "", joinReason = why, full = k?.Full == true, joinable = why == "",
            inGame = k != null, place = "", avatar = "", discord = f.Discord,
        };
    }

    /// <summary>The events long poll: answers as soon as the player's view differs from revision, else within 25 s.</summary>
    static object Events(Req r)
    {
        bool away = r.Query("away") == "1", tb22 = r.Query("tb22") == "1";
        if (r.P.Away != away || r.P.Tb22 != tb22) { r.P.Away = away; r.P.Tb22 = tb22; Store.Change(); }
        return Wait(r.P, r.Query("revision"));
    }

    static async Task<object> Wait(Player me, string revision)
    {
        var until = DateTime.UtcNow.AddSeconds(25);
        while (true)
        {
            JsonObject snap; Task changed;
            lock (Program.Gate) { snap = Snapshot(me); changed = Store.Changed; }
            var left = until - DateTime.UtcNow;
            if ((string)snap["revision"] != revision || left <= TimeSpan.Zero) return snap;
            await Task.WhenAny(changed, Task.Delay(left));
        }
    }

    static object Search(Player me, string q) => new
    {
        results = q == "" ? Enumerable.Empty<object>() : Store.Players
            .Where(x => x != me && !x.Blocks.Contains(me) && (x.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Code == q.ToUpperInvariant()))
            .Take(20).Select(x => new { id = x.Id, name = x.Name, friend = me.Friends.Contains(x) }),
    };

    static object Act(Req r)
    {
        var me = r.P;
        var t = Store.Players.Find(x => x.Id == r.Str("target") && x != me);
        string id = r.Str("id");
        var invite = Invites.Find(i => i.Id == id);
        var join = Joins.Find(j => j.Id == id && j.Who == me);
        object result = r.Arg switch
        {
            "request" => Request(me, t),
            "accept" => t != null && me.Incoming.Remove(t) ? Befriend(me, t) : Gone,
            "decline" => t != null && me.Incoming.Remove(t) ? null : Gone,
            "cancel" => t != null && t.Incoming.Remove(me) ? null : Gone,
            "remove" => t != null && me.Friends.Remove(t) && t.Friends.Remove(me) ? null : Gone,
            "block" => t == null ? Gone : Block(me, t),
            "unblock" => t != null && me.Blocks.Remove(t) ? null : Gone,
            "invite" => Invite(me, t),
            "join" => Go(me, t, null),
            "invite/accept" => invite?.To == me ? Go(me, invite.From, invite) : Gone,
            "invite/decline" => invite?.To == me && Invites.Remove(invite) ? null : Gone,
            "invite/cancel" => invite?.From == me && Invites.Remove(invite) ? null : Gone,
            "join/cancel" => join?.State == "waiting" ? Then(() => join.State = "cancelled") : Gone,
            "join/dismiss" => join != null && Joins.Remove(join) ? null : Gone,
            "settings" => Settings(r),
            "code" => Then(() => me.Code = Store.NewCode()),
            _ => No(404, "no_action", "Friends can't do that here."),
        };
        if (result is Reply) return result;
        Store.Change();
        return result ?? Snapshot(me);
    }

    static object Then(Action a) { a(); return null; }
    static object Befriend(Player a, Player b) { a.Friends.Add(b); b.Friends.Add(a); return null; }

    static object Request(Player me, Player t)
    {
        if (t == null) return Gone;
        if (me.Friends.Contains(t)) return No(409, "already", "You're already friends.");
        if (t.Blocks.Contains(me) || me.Blocks.Contains(t) || t.Prefs["requests"] == "nobody") return No(403, "closed", t.Name + " doesn't take friend requests.");
        if (me.Incoming.Remove(t)) return Befriend(me, t);   // they asked first
        t.Incoming.TryAdd(me, Now);
        return null;
    }

    static object Block(Player me, Player t)
    {
        me.Blocks.Add(t); me.Friends.Remove(t); t.Friends.Remove(me); me.Incoming.Remove(t); t.Incoming.Remove(me);
        Invites.RemoveAll(i => i.From == me && i.To == t || i.From == t && i.To == me);
        return null;
    }

    static object Invite(Player me, Player t)
    {
        if (t == null || !me.Friends.Contains(t)) return Gone;
        var k = Store.Seat(me);
        if (k == null) return No(409, "not_in_park", "Go to a park before you invite friends.");
        if (!Invites.Exists(i => i.From == me && i.To == t)) Invites.Add(new Invite(Token()[..12], me, t, k));
        return null;
    }

    /// <summary>A join (by an invitation or straight) to where the friend is: the launcher then plays that park.</summary>
    static object Go(Player me, Player t, Invite invite)
    {
        if (t == null || !me.Friends.Contains(t)) return Gone;
        string why = Why(me, t);
        if (why != "") return No(409, "not_joinable", why);
        if (invite != null) Invites.Remove(invite);
        Joins.RemoveAll(j => j.Who == me && j.State == "waiting");
        var k = Store.Seat(t);
        var join = new Join { Who = me, Target = t, Park = k, Message = "Joining " + t.Name + " on " + k.Name + "." };
        Joins.Add(join);
        return new { join = new { state = join.State, message = join.Message, server = k.Id } };
    }

    static object Settings(Req r)
    {
        var allowed = new Dictionary<string, string[]>
        {
            ["visibility"] = new[] { "online", "dnd", "invisible" }, ["requests"] = new[] { "everyone", "nobody" }, ["joining"] = new[] { "friends", "invite", "closed" },
        };
        foreach (var key in allowed.Keys.Where(k => r.Body?[k] != null))
        {
            if (!allowed[key].Contains(r.Str(key))) return No(400, "bad_setting", "That setting isn't known.");
            r.P.Prefs[key] = r.Str(key);
        }
        return null;
    }
}
