/*
 * Keeps a friends snapshot current by polling an ISocialApi backend and reports changes and new
 * items to listeners. Start runs Loop, which asks for a full snapshot while none is held and
 * otherwise polls events from the held revision. Each result goes to Apply on the context Start
 * was called from. Apply replaces or keeps the snapshot, sets Error, refreshes Presence and raises
 * Changed, while Notify raises Notification once per key through the seen set. Reset, Apply and
 * Dispose each bump generation, so Loop drops any result whose request began before one of them.
 */
using System;
using System.Windows.Threading;

namespace FENDANIX
{
    /// <summary>A friends backend: FENDANIX's (Tb21Social) or TB22's (Tb22Social), the same contract.</summary>
    public interface ISocialApi
    {
        ApiResult Snapshot();
        /// <summary>
        /// Called with the held snapshot's revision, and with away set when no input has been
        /// recorded for more than ten minutes.
        /// </summary>
        ApiResult Events(string revision, bool away);
        ApiResult Search(string query);
        ApiResult Command(string action, System.Collections.Generic.Dictionary<string, object> body);
    }

    // Live transport over the launcher's API.
    public sealed class Tb21Social : ISocialApi
    {
        public ApiResult Snapshot() { return Api.SocialSnapshot(); }
        public ApiResult Events(string revision, bool away) { return Api.SocialEvents(revision, away, Tb22Game.Running()); }
        public ApiResult Search(string query) { return Api.SocialSearch(query); }
        public ApiResult Command(string action, System.Collections.Generic.Dictionary<string, object> body) { return Api.Social(action, body); }
    }

    public sealed class SocialHub : IDisposable
    {
        public readonly ISocialApi Backend;
        public readonly string Game;

        public event Action Changed;
        public event Action<string> Notification;
        public Func<string, ApiResult> Rename;
        public System.Collections.Generic.Dictionary<string, object> Snapshot;
        public const string Connecting = "Connecting to Friends…";
        public Action<string> Play;
        public Func<bool> GameRunning;
        public Func<string, string> PingNote;
        volatile bool stopped;
        int generation;
        bool baseline, rebase;
        public int Generation { get { return generation; } }
        public string Error = Connecting;
        public System.Collections.Generic.Dictionary<string, object> Presence;
        public DateTime PresenceAt;
        readonly System.Collections.Generic.HashSet<string> seen = new System.Collections.Generic.HashSet<string>();
        public DateTime LastInput = DateTime.UtcNow;

        public SocialHub(Dispatcher dispatcher, ISocialApi backend = null, string game = "FENDANIX") { Backend = backend ?? new Tb21Social(); Game = game; }
        public static string Str(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            // These readers tolerate nulls: Str yields "" for a null dictionary, a missing key or
            // a null value, so callers compare against "" and never null.
            object value; return d != null && d.TryGetValue(key, out value) && value != null ? value.ToString() : "";
        }
        public static bool Flag(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object value; return d != null && d.TryGetValue(key, out value) && value is bool && (bool)value;
        }
        public static System.Collections.Generic.Dictionary<string, object> Obj(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object value; return d != null && d.TryGetValue(key, out value) ? value as System.Collections.Generic.Dictionary<string, object> : null;
        }
        public static System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> Rows(System.Collections.Generic.Dictionary<string, object> d, string key)
        {
            object value; var rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            // A missing or non-list value gives an empty list, and items that are not objects are
            // skipped; a string value is enumerable but yields chars, so it also gives no rows.
            if (d == null || !d.TryGetValue(key, out value) || !(value is System.Collections.IEnumerable)) return rows;
            foreach (object item in (System.Collections.IEnumerable)value) { var row = item as System.Collections.Generic.Dictionary<string, object>; if (row != null) rows.Add(row); }
            return rows;
        }
        public int Unread { get { return Rows(Snapshot, "incoming").Count + Rows(Snapshot, "invitations").Count; } }
        public static string Where(System.Collections.Generic.Dictionary<string, object> row, string key)
        {
            // For example, an empty activity and empty serverName give "their game", while
            // activity "Raid" with serverName "North" gives "Raid on North".
            string activity = Str(row, key), server = Str(row, "serverName"); return (activity == "" ? "their game" : activity) + (server == "" ? "" : " on " + server);
        }

        public void Start() { Loop(); }

        public System.Collections.Generic.Dictionary<string, object> FreshPresence(TimeSpan maxAge)
        {
            return Presence != null && DateTime.UtcNow - PresenceAt < maxAge ? Presence : null;
        }

        /// <summary>
        /// Clearing seen and baseline makes the next snapshot silent again, and the generation bump
        /// discards any poll already in flight.
        /// </summary>
        public void Reset() { generation++; Snapshot = null; Presence = null; baseline = false; seen.Clear(); Error = Connecting; Raise(); }

        public void Apply(ApiResult result)
        {
            if (stopped) return;
            generation++;
            // A failed call, missing JSON or a payload without a me object drops the snapshot, so
            // the next poll asks for a full snapshot, not events.
            if (!result.Ok || result.Json == null || Obj(result.Json, "me") == null)
            {
                Snapshot = null;
                // Status 404 gets its own message; otherwise the backend error is used, with a
                // generic text when that is empty.
                Error = result.Status == 404 ? "The VPS needs the Friends update before this page is available." : result.Error;
                if (Error == "") Error = "Friends are unavailable. Try again shortly.";
                Raise(); return;
            }
            Presence = Obj(Obj(result.Json, "me"), "presence"); PresenceAt = DateTime.UtcNow;
            // An unchanged non-empty revision keeps the old snapshot and only clears Error,
            // raising Changed just when an error was showing.
            if (Snapshot != null && Str(Snapshot, "revision") != "" && Str(Snapshot, "revision") == Str(result.Json, "revision"))
            {
                bool changed = Error != ""; Error = ""; if (changed) Raise(); return;
            }
            Snapshot = result.Json; Error = "";
            // Request keys include createdAt, so a request from the same sender with a new
            // timestamp notifies again; invitation keys use only the id.
            foreach (var row in Rows(Snapshot, "incoming")) Notify("request:" + Str(row, "id") + ":" + Str(row, "createdAt"), Str(row, "name") + " sent you a friend request.");
            foreach (var row in Rows(Snapshot, "invitations")) Notify("invite:" + Str(row, "id"), Str(row, "name") + " invited you to " + Where(row, "activity") + ".");
            foreach (var row in Rows(Snapshot, "joins"))
            {
                string state = Str(row, "state");
                // Join keys carry the state, so one join can notify once per state; states other
                // than joined, failed and walk notify nothing.
                if (state == "joined") Notify("join:" + Str(row, "id") + ":joined", "You joined " + Str(row, "name") + ".");
                else if (state == "failed") Notify("join:" + Str(row, "id") + ":failed", "Couldn't join " + Str(row, "name") + ". " + Str(row, "message"));
                else if (state == "walk") Notify("join:" + Str(row, "id") + ":walk", Str(row, "message"));
            }
            // The first successful snapshot only fills seen without showing anything; later new
            // keys notify. After seen was reset in this one, the next snapshot is silent again.
            baseline = !rebase; rebase = false; Raise();
        }

        void Notify(string key, string message)
        {
            // seen.Add runs first, so every key is recorded even when nothing is shown; a message
            // appears only after a baseline exists, while visibility is not "dnd" and a handler is
            // attached.
            if (seen.Add(key) && baseline && Str(Obj(Snapshot, "me"), "visibility") != "dnd" && Notification != null) Notification(message);
            // Past 1000 keys the set is emptied, and rebase makes Apply leave baseline false, so
            // old items are not announced again as new.
            if (seen.Count > 1000) { seen.Clear(); baseline = false; rebase = true; }
        }
        void Raise() { if (Changed != null) Changed(); }

        async void Loop()
        {
            while (!stopped)
            {
                // Epoch and revision are read before the request, so a Reset or Apply during the
                // await can be detected afterwards.
                int epoch = generation; string revision = Str(Snapshot, "revision");
                bool away = DateTime.UtcNow - LastInput > TimeSpan.FromMinutes(10);
                ApiResult result;
                try { result = await System.Threading.Tasks.Task.Run(delegate { return revision == "" ? Backend.Snapshot() : Backend.Events(revision, away); }); }
                catch { result = new ApiResult { Error = "Friends connection interrupted." }; }
                if (stopped) return;
                if (epoch == generation) Apply(result);
                // After a success the next poll follows in 250 ms; after a failure or an exception
                // the wait is 15 seconds.
                await System.Threading.Tasks.Task.Delay(result.Ok ? 250 : 15000);
            }
        }
        /// <summary>
        /// Clearing the events and bumping generation stops any later Changed or Notification; the
        /// loop exits after its current await.
        /// </summary>
        public void Dispose() { stopped = true; generation++; Changed = null; Notification = null; }
    }
}
