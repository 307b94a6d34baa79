namespace FENDANIX;

using System;
using System.IO;

public static class Paths
{
    /// <summary>
    /// The FENDANIX_LAUNCHER_DATA environment variable, when it is set and not empty, moves all
    /// data files out of local app data.
    /// </summary>
    public static readonly string DataDir = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIX_LAUNCHER_DATA"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FENDANIX")
        : Environment.GetEnvironmentVariable("FENDANIX_LAUNCHER_DATA")!;

    /// <summary>The launcher's and the game-side files' logs.</summary>
    public static string LogDir => Path.Combine(DataDir, "logs");

    /// <summary>The four FENDANIX files as the launcher ships them; EmbeddedPayload fills it.</summary>
    public static string Payload => Path.Combine(DataDir, "payload");
}
