namespace FENDANIX;

using System;
using System.Diagnostics;
using System.IO;

/// <summary>How NBA 2K22 came up after Play; the default value is the good one.</summary>
public enum Tb22Start { Started, NeverStarted, ClosedEarly }

/// <summary>Play on the TB22 page, in the order Tb22Api gives, then watching the game come up.</summary>
public static class Tb22Play
{
    public const string SteamUri = "steam://rungameid/1644960";

    /// <summary>
    /// Null when NBA 2K22 was asked to start, else the message. `after` is the page's state:
    /// "unlocked", "locked", "offline" or "update". `start` starts the game from its folder
    /// and returns null or a message; null asks Steam.
    /// </summary>
    public static string Run(string game, Action<string> progress, out string after, Func<string, string> start = null)
    {
        after = "unlocked";
        try
        {
            Tb22Unlock unlock = Tb22Api.LoadUnlock();
            if (!unlock.Live) { after = "locked"; return "Your TB22 access has run out. Unlock it again."; }
            progress("Reaching the TB22 server.");
            Tb22Status status = Tb22Api.Status();
            if (!status.Reached || !status.Online) { after = "offline"; return status.Error != "" ? status.Error : status.Message != "" ? status.Message : "Server offline. Try again soon."; }
            if (Tb22Api.OlderThan(status.LauncherMin)) { after = "update"; return "Update TB Hub to " + status.LauncherMin + " to play."; }

            progress("Checking the TB22 client file.");
            string error; bool reached;
            Tb22Manifest m = Tb22Api.Manifest(out error, out reached);
            if (m == null) { if (!reached) after = "offline"; return error != "" ? error : "The TB22 client file isn't available yet. Try again soon."; }
            string dll = Path.Combine(game, m.Name);
            // The game folder's copy is kept when it is already the signed one.
            if (!File.Exists(dll) || Tb22Game.Sha256(File.ReadAllBytes(dll)) != m.Sha256)
            {
                if (Tb22Game.Running()) return "Close NBA 2K22 first: its TB22 client file needs an update.";
                progress("Downloading the TB22 client file.");
                byte[] bytes = Tb22Api.Download(m, unlock.Token, out error);
                if (bytes == null) return error;
                File.WriteAllBytes(dll, bytes);
            }
            // The game side reads the window setting here at its start.
            File.WriteAllText(Path.Combine(game, "tb22.ini"), "[window]\r\nbackground = " + (Tb22Window.Background() ? "1" : "0") + "\r\n");

            progress("Asking the TB22 server for a place.");
            Tb22Reply play = Tb22Api.Play(unlock.Token);
            if (play.Status == 0) { after = "offline"; return play.Message; }
            if (play.Status == 401 || play.Status == 403) { after = "locked"; return play.Message; }
            if (!play.Ok) return play.Message;
            return start != null ? start(game) : StartSteam();
        }
        catch (Exception e) { return "Couldn't get NBA 2K22 ready (" + e.Message + ")."; }
    }

    static string StartSteam()
    {
        try { Process.Start(new ProcessStartInfo(SteamUri) { UseShellExecute = true }); return null; }
        catch (Exception e) { return "Couldn't ask Steam to start NBA 2K22 (" + e.Message + "). Start it from Steam."; }
    }

    /// <summary>The game has to appear within waitMs and still run stayMs after it did.</summary>
    public static Tb22Start Watch(Func<bool> running, Func<long> nowMs, Action<int> sleep, int waitMs, int stayMs)
    {
        long from = nowMs();
        while (!running())
        {
            if (nowMs() - from >= waitMs) return Tb22Start.NeverStarted;
            sleep(1000);
        }
        long seen = nowMs();
        while (nowMs() - seen < stayMs)
        {
            sleep(1000);
            if (!running()) return Tb22Start.ClosedEarly;
        }
        return Tb22Start.Started;
    }

    public static string WatchNote(Tb22Start started) => started switch
    {
        Tb22Start.Started => "NBA 2K22 is running. Have a good game.",
        Tb22Start.NeverStarted => "NBA 2K22 didn't start. Check Steam, then press Play again.",
        _ => "NBA 2K22 closed right after it started. Press Play to try again.",
    };
}
