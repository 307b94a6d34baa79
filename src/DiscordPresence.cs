using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace FENDANIX
{
    /// <summary>
    /// Shows the activity on Discord through its local IPC pipe: frames of an
    /// int32 opcode, an int32 length and UTF-8 JSON, a handshake with the
    /// application id, then SET_ACTIVITY commands.
    ///
    /// Update runs on the UI thread and only builds the activity; one worker
    /// owns the pipe, sends what changed and reconnects when Discord goes away.
    /// </summary>
    public sealed class DiscordPresence : IDisposable
    {
        readonly Func<bool> gameRunning;
        readonly Func<int, Stream> open;   // the pipe number to the Discord side; throws when none
        readonly PresenceState.Clock clock = new PresenceState.Clock();
        long gameSince;                    // one start stamp while the game runs
        long ranFrom;                      // the start marker the game has been seen running from
        string key;
        volatile PresenceConfig config;
        volatile string wanted;            // the activity JSON to show, null for none
        volatile string link = "nothing to show";
        volatile bool stopped;
        volatile TaskCompletionSource<bool> wake = new TaskCompletionSource<bool>();
        volatile Stream pipe;
        Task worker;
        int nonce;

        public DiscordPresence(Func<bool> gameRunning, string pipePrefix, Func<int, Stream> open = null)
        {
            this.gameRunning = gameRunning;
            this.open = open ?? (n =>
            {
                var p = new NamedPipeClientStream(".", pipePrefix + n, PipeDirection.InOut, PipeOptions.Asynchronous);
                try { p.Connect(0); return p; }   // 0: one try, no spinning while Discord is closed
                catch { p.Dispose(); throw; }
            });
        }

        public static long NowMs() { return Tb22Api.NowMs(); }

        public string Status
        {
            get
            {
                var c = config;
                return c == null ? "not started" : c.ApplicationId == "" ? "off (no Discord application id)"
                    : c.DryRun ? "dry run, nothing sent to Discord" : link;
            }
        }

        public void Start()
        {
            if (worker == null) worker = Task.Run(Run);
        }

        public void Update(PresenceInputs inp)
        {
            var c = config = inp.Config;
            long now = NowMs();
            bool running = gameRunning();
            gameSince = !running ? 0 : gameSince > 0 ? gameSince : now;
            // A game seen running since this start marker has started: once it ends, it does not
            // show as starting again.
            if (running) ranFrom = inp.StartingMs;
            else if (inp.StartingMs > 0 && inp.StartingMs == ranFrom) inp = inp.WithoutStart();
            var a = PresenceState.Build(inp, running, gameSince, now, clock);
            string k = a == null ? null : a.Key;
            if (k == key) return;
            key = k;
            string json = a == null ? null : a.Json();
            Log(c, (c.DryRun ? "dry run: " : "") + (json ?? "clear"));
            if (c.DryRun || c.ApplicationId == "") return;
            wanted = json;
            wake.TrySetResult(true);
        }

        static void Log(PresenceConfig c, string line)
        {
            if (c != null && (c.Log || c.DryRun)) PresenceLog.Write(line);
        }

        async Task Run()
        {
            while (!stopped)
            {
                // Discord is only looked for while there is something to show.
                if (wanted == null) { await Wait(-1); continue; }
                var c = config;
                try
                {
                    link = "looking for Discord";
                    pipe = Open(c.Pipe);
                    if (pipe == null) { link = "Discord not found"; await Wait(5000); continue; }
                    await Write(0, "{\"v\":1,\"client_id\":\"" + c.ApplicationId + "\"}");
                    await Reply(await Read());
                    link = "connected to Discord";
                    Log(c, "connected");
                    string sent = null;
                    var reading = Read();
                    while (!stopped)
                    {
                        var woken = wake.Task;
                        string json = wanted;
                        if (json != sent)
                        {
                            await Write(1, "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + Process.GetCurrentProcess().Id +
                                ",\"activity\":" + (json ?? "null") + "},\"nonce\":\"" + (++nonce) + "\"}");
                            sent = json;
                        }
                        if (await Task.WhenAny(reading, woken) == reading)
                        {
                            await Reply(await reading);
                            reading = Read();
                        }
                        else wake = new TaskCompletionSource<bool>();
                    }
                }
                catch (Exception e)
                {
                    // Discord left, closed the pipe or refused the handshake: the activity goes
                    // with the connection, and the worker tries again.
                    link = "Discord not found";
                    Log(c, "disconnected: " + e.Message);
                }
                Close();
                await Wait(5000);
            }
        }

        Stream Open(int number)
        {
            for (int n = number < 0 ? 0 : number; n <= (number < 0 ? 9 : number); n++)
            {
                try { return open(n); } catch { }
            }
            return null;
        }

        async Task Wait(int ms)
        {
            await Task.WhenAny(wake.Task, Task.Delay(ms));
            wake = new TaskCompletionSource<bool>();
        }

        async Task Write(int op, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            var frame = new byte[8 + body.Length];
            BitConverter.GetBytes(op).CopyTo(frame, 0);
            BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
            body.CopyTo(frame, 8);
            await pipe.WriteAsync(frame, 0, frame.Length);
            await pipe.FlushAsync();
        }

        async Task<Tuple<int, string>> Read()
        {
            byte[] head = await Fill(8);
            byte[] body = await Fill(BitConverter.ToInt32(head, 4));
            return Tuple.Create(BitConverter.ToInt32(head, 0), Encoding.UTF8.GetString(body));
        }

        async Task<byte[]> Fill(int length)
        {
            var buffer = new byte[length];
            for (int at = 0, got; at < length; at += got)
            {
                got = await pipe.ReadAsync(buffer, at, length - at);
                if (got == 0) throw new EndOfStreamException("Discord closed the pipe");
            }
            return buffer;
        }

        // A close ends the connection; a ping is answered; answers to commands are read and dropped.
        async Task Reply(Tuple<int, string> frame)
        {
            if (frame.Item1 == 2) throw new IOException("Discord closed: " + frame.Item2);
            if (frame.Item1 == 3) await Write(4, frame.Item2);
        }

        void Close()
        {
            var p = pipe;
            pipe = null;
            if (p != null) p.Dispose();
        }

        public void Dispose()
        {
            stopped = true;
            wake.TrySetResult(true);
            Close();
        }
    }
}
