namespace FENDANIX;

/// <summary>One copy of NBA 2K21 on this PC.</summary>
public class GameInstall
{
    /// <summary>The folder holding NBA2K21.exe.</summary>
    public string Dir = "";
    /// <summary>"epic", "steam" or "unknown": the server's platform words.</summary>
    public string Store = "unknown";
    /// <summary>Shown to the player: "Epic Games", "Steam", or "Game folder" for a copy of no known store.</summary>
    public string StoreName = "Game folder";
    /// <summary>How the store starts the game; "" when the launcher can't.</summary>
    public string LaunchUri = "";
}
