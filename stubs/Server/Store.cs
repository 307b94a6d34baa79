using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace StandIn;

public sealed class Session { public string Token = Program.Token(); public Player P = new(); public string State, Code; public int Attempts = 5; }

/// <summary>A player: a guest of one session until a sign-in makes it an account (TB22: at once).</summary>
public sealed class Player
{
    public string Id = Program.Token()[..16], Name = "", Code = Store.NewCode(), Platform = "", PlatformId = "", Discord = "", Fendanix = "", Tier = "";
    public long SeenAt, NameChangeAt;
    public bool Away, Tb22;
    public Park Chosen;
    public readonly Dictionary<string, string> Prefs = new() { ["visibility"] = "online", ["requests"] = "everyone", ["joining"] = "friends" };
    public readonly HashSet<Player> Friends = new(), Blocks = new();
    public readonly Dictionary<Player, long> Incoming = new();   // friend requests to this player, and when
    public readonly HashSet<string> Seen = new();                 // notices seen
    public readonly List<JsonObject> Reports = new();             // guard reports kept
    public bool Account => Platform != "";
    public bool Online => Program.Now - SeenAt < 60000 && Store.Sessions.Values.Any(s => s.P == this);
}

/// <summary>A park: its seats (players who aren't here fill Others) and its line.</summary>
public sealed class Park
{
    public string Id, Name, Region; public int Max, Others;
    public readonly List<Player> Seated = new(), Queue = new();
    public int Players => Others + Seated.Count;
    public bool Full => Players >= Max;
}

public sealed record Notice(string Id, string Code, string Text, long At, bool CloseGame, string To);

public static class Store
{
    public static readonly Dictionary<string, Session> Sessions = new();
    public static readonly List<Player> Players = new();   // accounts
    public static readonly List<Park> Parks = new();
    public static readonly List<Notice> Notices = new();
    public static int Port;
    static TaskCompletionSource changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>Completes at the next change of anything a snapshot shows (read under the Gate).</summary>
    public static Task Changed => changed.Task;
    public static void Change() { changed.TrySetResult(); changed = new(TaskCreationOptions.RunContinuationsAsynchronously); }

    public static Session Session(string token) => Sessions.GetValueOrDefault(token);
    public static Player Named(string name) => Players.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    public static Park Seat(Player p) => Parks.Find(k => k.Seated.Contains(p));

    public static Session Start()
    {
        var s = new Session();
        Sessions[s.Token] = s;
        if (Program.Tb22) Fendanix.SignIn(s, "tb22");
        return s;
    }

    static readonly string[] First = { "Swift", "Cold", "Deep", "Clutch", "Quiet", "Loud", "Late", "Iron" },
        Second = { "Hawk", "Guard", "Jumper", "Dime", "Glass", "Fade", "Post", "Lane" };
    /// <summary>A display name nobody holds yet, e.g. "ClutchDime42".</summary>
    public static string NewName()
    {
        string n;
        do n = First[RandomNumberGenerator.GetInt32(First.Length)] + Second[RandomNumberGenerator.GetInt32(Second.Length)] + RandomNumberGenerator.GetInt32(10, 100);
        while (Named(n) != null);
        return n;
    }
    public static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(4));

    public static void Seed(string json, int port)
    {
        Port = port;
        var seed = JsonNode.Parse(json);
        foreach (var k in seed["parks"].AsArray())
            Parks.Add(new Park { Id = (string)k["id"], Name = (string)k["name"], Region = (string)k["region"], Max = (int)k["max"], Others = (int?)k["players"] ?? 0 });
        Clans.Seed(seed);
    }
}
