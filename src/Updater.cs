using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace FENDANIX
{
    /// <summary>A launcher release as GET /updates/latest describes it; Sha256 is lowercase hex.</summary>
    public class UpdateRelease { public string Version = "", Sha256 = ""; public bool Required; }

    /// <summary>
    /// The launcher's self-update: the check, the pinned download, and the swap, which the new exe
    /// does in a second run once the old launcher has ended.
    /// </summary>
    public static class Updater
    {
        const string ApplyArg = "--apply-update";

        /// <summary>The server's release, or null when it is not newer than this launcher.</summary>
        public static UpdateRelease Check()
        {
            ApiResult r = Api.UpdateManifest();
            if (!r.Ok) throw new IOException(r.Error);
            object v, required, sha;
            r.Json.TryGetValue("version", out v); r.Json.TryGetValue("required", out required); r.Json.TryGetValue("sha256", out sha);
            Version server;
            if (!Version.TryParse(v as string ?? "", out server) || server <= new Version(Program.Version)) return null;
            return new UpdateRelease { Version = (string)v, Required = required is bool b && b, Sha256 = (sha as string ?? "").ToLowerInvariant() };
        }

        /// <summary>
        /// Streams the release into the data folder with progress 0-100 and returns the file's path;
        /// a cancelled, failed or mismatching download leaves no file behind.
        /// </summary>
        public static string Download(UpdateRelease release, Action<int> percent, Func<bool> cancelled)
        {
            string dir = Path.Combine(Paths.DataDir, "update"), path = Path.Combine(dir, release.Sha256 + ".exe");
            Directory.CreateDirectory(dir);
            try
            {
                using (var res = (HttpWebResponse)Api.UpdateDownload(release.Sha256).GetResponse())
                using (Stream s = res.GetResponseStream())
                using (FileStream f = File.Create(path))
                {
                    long total = res.ContentLength, got = 0;
                    byte[] b = new byte[65536]; int n, last = -1;
                    while ((n = s.Read(b, 0, b.Length)) > 0)
                    {
                        if (cancelled()) throw new OperationCanceledException("The update was cancelled.");
                        f.Write(b, 0, n); got += n;
                        int now = total > 0 ? (int)(got * 100 / total) : 0;
                        if (now != last) percent(last = now);
                    }
                }
                Verify(path, release.Sha256);
                return path;
            }
            catch { File.Delete(path); throw; }
        }

        /// <summary>
        /// Starts the downloaded exe, which waits for this process to end and then takes the place of
        /// this exe; the caller closes the launcher.
        /// </summary>
        public static void StartInstall(string path, string sha256)
        {
            Verify(path, sha256);
            using (Process me = Process.GetCurrentProcess())
                Process.Start(path, ApplyArg + " \"" + path + "\" \"" + me.MainModule.FileName + "\" " + me.Id);
        }

        /// <summary>
        /// The run StartInstall begins (--apply-update "new exe" "old exe" old-pid): once the old
        /// launcher has ended (it holds the single-instance mutex), the new exe is copied over the old
        /// one, which is started. Any other start returns false at once. A test hands in start.
        /// </summary>
        public static bool ApplyIfRequested(string[] args, Action<string> start = null)
        {
            if (args.Length != 4 || args[0] != ApplyArg) return false;
            try { using (Process old = Process.GetProcessById(int.Parse(args[3]))) old.WaitForExit(); }
            catch (ArgumentException) { }   // already gone
            // The old exe can stay locked for a moment after its process ends.
            for (int i = 0; ; i++)
                try { File.Copy(args[1], args[2], true); break; }
                catch (IOException) when (i < 40) { Thread.Sleep(250); }
            (start ?? (p => Process.Start(p)))(args[2]);
            return true;
        }

        static void Verify(string path, string sha256)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(path))
                if (BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant() != sha256)
                    throw new IOException("The downloaded update doesn't match its fingerprint.");
        }
    }
}
