namespace FENDANIX;

using System.IO;
using System.Linq;

/// <summary>The four FENDANIX files, embedded in the exe and written out to Paths.Payload at start.</summary>
public static class EmbeddedPayload
{
    public static readonly string[] Names = { "winmm.dll", "xinput1_3.dll", "tbcdn.bin", "fendanix.ini" };

    /// <summary>The bytes of one payload file as this launcher was built with it.</summary>
    public static byte[] Bytes(string name)
    {
        using (var s = typeof(EmbeddedPayload).Assembly.GetManifestResourceStream(name))
        using (var m = new MemoryStream())
        {
            s.CopyTo(m);
            return m.ToArray();
        }
    }

    /// <summary>Rewrites every payload file that is missing or differs from the built-in one.</summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(Paths.Payload);
        foreach (string name in Names)
        {
            byte[] built = Bytes(name);
            string path = Path.Combine(Paths.Payload, name);
            if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(built)) File.WriteAllBytes(path, built);
        }
    }
}
