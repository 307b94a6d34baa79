using System.Collections.Generic;

namespace FENDANIX {
  public class AccountInfo { public string Name = ""; public string Level = ""; public long Vc; public long Rep; public long NextAt = -1; public long LevelAt; public long NameChangeAt = -1; }
  public class TierInfo { public bool Active, Play; public string Name = ""; }
  public class QueueInfo { public int Waiting, Position; }
  /// <summary>
  /// Only a ticket or link admits the player; an empty or any other Kind does not.
  /// </summary>
  public class PlayResult { public bool Admitted { get { return Kind == "ticket" || Kind == "link"; } } public string Kind = "", Error = ""; public int Waiting = -1, Position; public StatusInfo Status; public bool Queued, Retry, UpdateRequired; }
  /// <summary>
  /// Ping -1 means no measurement yet.
  /// </summary>
  public class ParkInfo { public string Id = "", Name = "", Host = ""; public int Ping = -1, Players, Max, Waiting, Position, Port; public string Region = ""; public bool Online, Chosen, Full; }
  public class NoticeInfo { public string Id = "", Code = "", Text = ""; public long At; public bool CloseGame; }
  public class StatusInfo {
    /// <summary>
    /// Signed in means a non-empty Platform.
    /// </summary>
    public bool SignedIn { get { return Platform != ""; } }
    public string Platform = "", PlatformId = "";
    public string DiscordName = "", DiscordRole = "", DiscordReason = "", DiscordAvatar = "", DiscordBanner = "", DiscordAccent = "", DiscordTier = "";
    public int DiscordRank = -1;
    public List<string> Memberships = new List<string>();
    public List<TierInfo> Tiers = new List<TierInfo>();
    public int Online, Cap; public QueueInfo Queue; public List<ParkInfo> Servers; public AccountInfo Account;
    public NoticeInfo Notice;
    public bool HasDiscord, DiscordRequired, DiscordLinked, DiscordAllowed;
    public LiveEvent Event;
  }
  public class LiveEvent { public string Title = "", Line = "", NoteLabel = "", Note = ""; public long EndsAt; }
  public class DowntimeInfo {
    public string Kind = "maintenance", Reason = "";
    public long Since, Until;
    public bool Starting;        // offline while we wait for the game to fold, not out of a downtime row
    /// <summary>
    /// Starting shows the restart wording even when Kind says maintenance.
    /// </summary>
    public string Title { get { return Kind == "restart" || Starting ? "FENDANIX is restarting" : "FENDANIX is down for maintenance"; } }
    /// <summary>"back around 14:05 (about 3 h)", or "back soon" where no end is known.</summary>
    public string When(System.DateTime nowUtc) {
      if (Kind == "restart" || Starting) return "back in a moment";
      if (Until <= 0) return "back soon";
      // Until is in Unix epoch milliseconds, UTC.
      var at = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).AddMilliseconds(Until);
      // Rounded up, so 61 s left shows as 2 min.
      int min = (int)System.Math.Ceiling((at - nowUtc).TotalMinutes);
      if (min <= 1) return "back any minute";
      // For example, 185 min gives "about 3 h 5 min" and 120 min gives "about 2 h".
      return "back around " + at.ToLocalTime().ToString("t") + " (about " + (min < 60 ? min + " min" : min / 60 + " h" + (min % 60 > 0 ? " " + min % 60 + " min" : "")) + ")";
    }
    /// <summary>The reason line under the header: what for, then when.</summary>
    public string Note(System.DateTime nowUtc) {
      return (Reason == "" || Starting ? "" : Reason + " · ") + When(nowUtc);
    }
    /// <summary>The same as one sentence, for the log, where there is no header to carry the title.</summary>
    public string Sentence(System.DateTime nowUtc) {
      string t = When(nowUtc);
      // When never returns an empty string, so t[0] is always present.
      return Title + (Reason == "" || Starting ? "" : ": " + Reason.TrimEnd('.')) + ". " + char.ToUpperInvariant(t[0]) + t.Substring(1) + ". The launcher checks again by itself.";
    }
  }
  public class StatusAnswer { public StatusInfo Status; public DowntimeInfo Downtime; }
}
