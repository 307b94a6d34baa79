using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;

namespace FENDANIX {
  /// <summary>A friend whose connection fails cannot say why. This walks the same road the game walks - server found, login port open, certificate matches - and then the parks.</summary>
  public static class SelfTest {
    public const string ServerName = "FENDANIX servers";

    public static bool PortOpen(string host, int port, int timeoutMs) {
      using (var tcp = new TcpClient()) {
        try { return tcp.BeginConnect(host, port, null, null).AsyncWaitHandle.WaitOne(timeoutMs) && tcp.Connected; }
        catch { return false; }
      }
    }

    /// <summary>The best of three HTTPS round trips on one kept-alive connection, in ms, or -1 where none came back.</summary>
    public static int RoundTripMs(string host, int port, string pin, int timeoutMs) {
      int best = -1;
      using (var tcp = new TcpClient()) { try {
        tcp.NoDelay = true;
        if (!tcp.BeginConnect(host, port, null, null).AsyncWaitHandle.WaitOne(timeoutMs) || !tcp.Connected) return -1;
        tcp.ReceiveTimeout = tcp.SendTimeout = timeoutMs;
        // An empty pin leaves default certificate validation in place; otherwise only the SHA-256
        // of the raw certificate has to equal the pin.
        RemoteCertificateValidationCallback validate = pin == "" ? null : (RemoteCertificateValidationCallback)delegate (object s, X509Certificate c, X509Chain ch, SslPolicyErrors e) {
          using (SHA256 h = SHA256.Create()) return c != null && BitConverter.ToString(h.ComputeHash(c.GetRawCertData())).Replace("-", "").ToLowerInvariant() == pin;
        };
        using (var tls = new SslStream(tcp.GetStream(), false, validate)) {
          tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
          byte[] request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: " + host + "\r\n\r\n"), buf = new byte[4096];
          for (int i = 0; i < 3; i++) {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            tls.Write(request, 0, request.Length); tls.Flush();
            int n = tls.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            // Clamped to 1 ms so a measured round trip is never confused with -1, meaning none.
            int ms = (int)Math.Max(1, watch.ElapsedMilliseconds);
            if (best < 0 || ms < best) best = ms;
            // The next request is sent only once this answer is fully read; otherwise its timing
            // would include leftover bytes.
            if (!AnswerRead(tls, buf, n)) break;
          }
        }
      } catch {} }
      return best;
    }

    /// <summary>
    /// Returns true only when the whole answer is framed and the connection stays open. Connection:
    /// close or an answer with no framing ends the loop.
    /// </summary>
    private static bool AnswerRead(Stream stream, byte[] buf, int n) {
      var answer = new StringBuilder(Encoding.ASCII.GetString(buf, 0, n));
      // The answer is capped at 16 KB. Longer answers count as unread.
      while (answer.Length < 16384) {
        string text = answer.ToString();
        int boundary = text.IndexOf("\r\n\r\n", System.StringComparison.Ordinal);
        if (boundary >= 0) {
          string head = text.Substring(0, boundary);
          string body = text.Substring(boundary + 4);
          if (Regex.IsMatch(head, @"(?im)^connection:\s*close\s*$")) return false;
          var length = Regex.Match(head, @"(?im)^content-length:\s*(\d+)\s*$");
          if (Regex.IsMatch(head, @"(?im)^transfer-encoding:.*chunked")) {
            if (body == "0\r\n\r\n" || body.EndsWith("\r\n0\r\n\r\n", System.StringComparison.Ordinal)) return true;
          } else if (length.Success) { int contentLength;
            if (!int.TryParse(length.Groups[1].Value, out contentLength)) return false;
            // Length is counted in ASCII characters, which equals bytes because each byte decodes
            // to one character.
            if (body.Length >= contentLength) return true; }
          else return false;
        }
        n = stream.Read(buf, 0, buf.Length);
        if (n <= 0) return false;
        answer.Append(Encoding.ASCII.GetString(buf, 0, n));
      }
      return false;
    }

    public static List<Line> Run(string iniText, List<ParkInfo> parks = null) {
      var lines = new List<Line>();
      string host = Ini.Get(iniText, "host"); int login;
      if (host == "" || !int.TryParse(Ini.Get(iniText, "port"), out login)) { lines.Add(new Line("fail", "No server address found. Install the FENDANIX files first", "fail")); return lines; }
      int world;
      // A missing or unparsable world_port falls back to 20054.
      if (!int.TryParse(Ini.Get(iniText, "world_port"), out world)) world = 20054;
      try { Dns.GetHostAddresses(host); lines.Add(new Line("ok", "Server name resolves", "ok")); }
      catch { lines.Add(new Line("fail", "FENDANIX servers can't be found. Check your internet connection", "fail")); return lines; }
      bool reachable = false;
      using (var tcp = new TcpClient()) {
        // Waits at most 5 s. A connect that throws counts as unreachable.
        try { reachable = tcp.BeginConnect(host, login, null, null).AsyncWaitHandle.WaitOne(5000) && tcp.Connected; } catch {}
        if (!reachable) lines.Add(new Line("fail", "Login server doesn't answer. The server is off or something blocks it", "fail"));
        else {
          lines.Add(new Line("ok", "Login server reachable", "ok"));
          // The pin is compared in lower case because the computed hash is lower-case hex.
          lines.Add(Certificate(tcp, host, Ini.Get(iniText, "pin_sha256").ToLowerInvariant()));
        }
      }
      lines.AddRange(ParkLines(host, world, parks, PortOpen));
      return lines;
    }

    /// <param name="open">PortOpen in real runs; injectable, because reaching a server from a test is not something a machine can be asked to fail at.</param>
    public static List<Line> ParkLines(string host, int world, List<ParkInfo> parks, Func<string, int, int, bool> open) {
      // Null means no park list, so only the single world port is tried. An empty list is handled
      // differently and gives a skipped warning.
      if (parks == null) return new List<Line>() { open(host, world, 5000)
        ? new Line("ok", "Park server reachable", "ok")
        : new Line("fail", "Park server doesn't answer. You can log in but won't see the park", "fail") };
      var unique = new List<ParkInfo>();
      // Entries without a host or port are dropped, and only the first entry for each host is
      // kept.
      foreach (ParkInfo p in parks) if (p.Host != "" && p.Port > 0 && !unique.Exists(delegate (ParkInfo m) { return m.Host == p.Host; })) unique.Add(p);
      if (unique.Count == 0) return new List<Line>() { new Line("warn", "Parks not checked: the server didn't list them", "skipped") };
      // All probes run at the same time, so the whole check takes about one 5 s timeout instead of
      // one per park.
      var tasks = unique.Select(delegate (ParkInfo m) { return Task.Run(delegate () { return open(m.Host, m.Port, 5000); }); }).ToArray();
      var lines = new List<Line>();
      for (int i = 0; i < unique.Count; i++) {
        // Strips a trailing number, for example "Downtown 2" becomes "Downtown".
        string name = Regex.Replace(unique[i].Name, @"\s+\d+$", "");
        lines.Add(tasks[i].Result
          ? new Line("ok", "Park " + name + " reachable", "ok")
          : new Line("fail", "Park " + name + " doesn't answer. You won't see the park on that server", "fail"));
      }
      return lines;
    }

    private static Line Certificate(TcpClient tcp, string host, string pin) {
      RemoteCertificateValidationCallback validate = pin == ""
        ? (RemoteCertificateValidationCallback)null
        : delegate (object s, X509Certificate c, X509Chain ch, SslPolicyErrors e) { return true; };
      try {
        using (var tls = new SslStream(tcp.GetStream(), false, validate)) {
          tls.AuthenticateAsClient(host, null, SslProtocols.Tls12, false);
          var cert = new X509Certificate2(tls.RemoteCertificate);
          if (pin == "") return new Line("ok", "Server certificate valid until " + cert.NotAfter.ToString("yyyy-MM-dd"), "ok");
          string hex;
          using (SHA256 sha = SHA256.Create()) hex = BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "").ToLowerInvariant();
          return hex == pin ? new Line("ok", "Server certificate matches", "ok")
                            : new Line("fail", "Server certificate doesn't match. Wrong server, or the launcher needs an update", "fail");
        }
      } catch (Exception ex) {
        // TLS failures usually carry the useful reason in the inner exception.
        string why = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
        return new Line("fail", "Certificate problem: " + why, "fail");
      }
    }

    /// <summary>For Discord. The private server address is kept out of it: a diagnosis shared to a public channel should not hand over the one thing that lets people reach it directly.</summary>
    public static string Report(string iniText, List<Line> lines) {
      var sb = new StringBuilder();
      sb.AppendLine("FENDANIX self test " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
      sb.AppendLine("Server: " + ServerName);
      // Any state other than "ok", including "warn", is printed as FAIL.
      foreach (Line l in lines) sb.AppendLine((l.State == "ok" ? "OK    " : "FAIL  ") + l.Text);
      string dll = Path.Combine(Paths.LogDir, "dll.log");
      if (File.Exists(dll)) {
        sb.AppendLine("Last FENDANIX log lines:");
        try { foreach (string l in File.ReadAllLines(dll).Reverse().Take(5).Reverse()) sb.AppendLine("  " + HideAddresses(l)); } catch {}
      }
      return sb.ToString();
    }

    /// <summary>The server answers with addresses of private games; none of them belong in a report someone will paste into a public channel.</summary>
    public static string HideAddresses(string text) { return Regex.Replace(text, @"\b\d{1,3}(\.\d{1,3}){3}(:\d{1,5})?\b", "[server]"); }
  }
}
