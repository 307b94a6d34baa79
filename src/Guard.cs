/*
 * Collects a periodic integrity report about this machine and the running game: process names,
 * visible window titles, the game's loaded modules, public IPv4 TCP peers, USB and root-enumerated
 * virtual input devices, a filter driver's settings, a hashed machine ID and, for each executable
 * not signed by Microsoft, version strings, signer and two hashes. BuildReport runs one scan per
 * call through Scan, the device readers and ProcessDetails, and returns a nested dictionary that
 * the launcher later passes back to Delivered or DropDetails. Each Watch holds its title's
 * sequence number and the set of EXE keys already delivered. The static Exes cache of per-file
 * descriptions is shared by ProcessDetails and the handle scan, and all of this shared state is
 * guarded by the single Lock object. For a Watch with Extra set, the report also describes the API
 * DLL next to the game and lists processes holding a write-capable handle to the game, found
 * through the system handle table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace FENDANIX
{
    /// <summary>
    /// All state here is static: Rng, Exes, hwidCache and the API DLL cache are shared across both
    /// Watch instances, while per-title delivery state lives in each Watch.
    /// </summary>
    public static class Guard
    {
        /// <summary>
        /// Shared generator used only by NextDelayMs.
        /// </summary>
        static readonly Random Rng = new Random();
        /// <summary>
        /// Single monitor for every piece of shared mutable state: Watch bookkeeping fields, Exes,
        /// hwidCache and the cached API DLL description. It is held only around short reads and
        /// writes, never while scanning or hashing.
        /// </summary>
        static readonly object Lock = new object();

        /// <summary>
        /// Default Watch used by the one-argument BuildReport, Delivered and DropDetails overloads;
        /// its Extra is false.
        /// </summary>
        public static readonly Watch Fendanix = new Watch("NBA2K21", false);
        /// <summary>
        /// Extra is true here, so reports for this Watch also carry the API DLL description and the
        /// game handle scan.
        /// </summary>
        public static readonly Watch Tb22 = new Watch("NBA2K22", true);

        /// <summary>
        /// Resolved once at type initialization; empty if the local application data folder can't
        /// be read.
        /// </summary>
        static readonly string[] DropFiles = BuildDropFiles();

        /// <summary>
        /// Caps both the process-name list and the image-path list built by Scan.
        /// </summary>
        const int MaxProcs = 400;
        /// <summary>
        /// Caps window titles in Scan and also the USB device list in UsbScan.
        /// </summary>
        const int MaxTitles = 200;
        const int MaxModules = 400;
        const int MaxConns = 60;
        /// <summary>
        /// Upper bound on top-level windows visited before the EnumWindows callback returns false
        /// to stop.
        /// </summary>
        const int MaxWindows = 20000;
        const int MaxTitleChars = 1024;          // per GetWindowText call
        /// <summary>
        /// GetWindow command returning the owner window; windows that have an owner are skipped, so
        /// titles come only from unowned top-level windows.
        /// </summary>
        const uint GW_OWNER = 4;

        /// <summary>
        /// Computed once by Hwid and returned for every later report; read and written under Lock.
        /// </summary>
        static string hwidCache;

        // ---- Process details (what is loaded into the game) ----
        public sealed class Watch
        {
            /// <summary>
            /// Process name without extension, compared case-insensitively with each
            /// Process.ProcessName in Scan to find the game.
            /// </summary>
            public readonly string Game;
            /// <summary>
            /// When true, BuildReportCore adds the API DLL and game-handle entries to the report.
            /// </summary>
            public readonly bool Extra;
            /// <summary>
            /// Incremented under Lock by BuildReportCore, so the first report of each Watch has seq
            /// 1.
            /// </summary>
            internal int seq;            // last queued report seq
            internal int pendingSeq;     // seq of the report whose EXE keys await delivery
            /// <summary>
            /// Cache keys (path|size|write ticks) of the EXEs in the pending report; null means
            /// nothing awaits confirmation. Delivered and DropDetails both reset it to null.
            /// </summary>
            internal List<string> pendingKeys;
            /// <summary>
            /// Whether the pending report repeated every candidate; if so its confirmed delivery
            /// clears SentExes before adding the keys.
            /// </summary>
            internal bool pendingFull;
            /// <summary>
            /// Set when ProcessDetails starts; becomes lastFullUtc when a full report is confirmed,
            /// so the 30-minute interval runs from scan time rather than delivery time.
            /// </summary>
            internal System.DateTime pendingAtUtc;
            /// <summary>
            /// Set by DropDetails and never reset in this class; read without Lock in
            /// BuildReportCore, hence volatile.
            /// </summary>
            internal volatile bool detailsOff;
            /// <summary>
            /// EXE keys confirmed delivered; an EXE in this set is left out of non-full reports.
            /// </summary>
            internal readonly HashSet<string> SentExes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// MinValue makes the first report of each Watch a full one.
            /// </summary>
            internal System.DateTime lastFullUtc = System.DateTime.MinValue;
            public Watch(string game, bool extra) { Game = game; Extra = extra; }
        }

        /// <summary>
        /// Cached description of one version of an executable file, shared by ProcessDetails and
        /// Holder through Exes; hashes and Trust are filled in later, after the entry is cached.
        /// </summary>
        sealed class ExeInfo
        {
            public string Path = "";
            public long Size;
            public string Sha256 = "";
            public string CodeHash = "";
            public string Product = "";
            public string Company = "";
            public string Description = "";
            public string OriginalName = "";
            public string Signer = "";
            public bool Signed;
            public bool Microsoft;
            /// <summary>
            /// Set after one hashing attempt, whether or not it succeeded, so a file that can't be
            /// read isn't retried while its cache entry lives.
            /// </summary>
            public bool HashTried;
            public int Trust = -1;                   // -1 unchecked, 0 verified, 1 not
        }

        /// <summary>
        /// Callback shape for EnumWindows; returning false stops the enumeration.
        /// </summary>
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        const int MaxDetails = 120;            // EXE entries per report
        const int MaxDetailChars = 48000;      // approx serialized bytes per report
        /// <summary>
        /// When Exes reaches this many entries it is emptied entirely before the next insert, not
        /// trimmed.
        /// </summary>
        const int MaxExeCache = 3000;
        const long HashBudgetBytes = 96L * 1024 * 1024;   // hashed per report, unsigned/small first
        const long MaxHashBytes = 512L * 1024 * 1024;     // larger files are never hashed
        const long MaxCodeHashBytes = 64L * 1024 * 1024;  // beyond this, SHA-256 only

        /// <summary>
        /// Game executables are never described in processDetails, whichever Watch is scanning.
        /// </summary>
        static readonly string[] GameExes = { "NBA2K21.exe", "NBA2K22.exe" };
        /// <summary>
        /// Minimum time between confirmed full reports.
        /// </summary>
        static readonly TimeSpan FullEvery = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Keyed by path|length|last-write ticks, so a replaced or modified file gets a fresh entry
        /// while the old one stays until the next clear.
        /// </summary>
        static readonly Dictionary<string, ExeInfo> Exes = new Dictionary<string, ExeInfo>(StringComparer.OrdinalIgnoreCase);

        // SHA-1 thumbprints of the Microsoft root certificates accepted for
        // Microsoft-signed binaries.
        static readonly HashSet<string> MicrosoftRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "8F43288AD272F3103B6FB1428485EA3014C0BCFE",  // Microsoft Root Certificate Authority 2010
            "3B1EFD3A66EA28B16697394703A72CA340A05BD5",  // Microsoft Root Certificate Authority 2011
            "CDD4EEAE6000AC7F40C3802C171E30148030C072",  // Microsoft Root Certificate Authority 2017
            "A43489159A520F0D93D032CCAF37E7FE20A8B419",  // Microsoft Identity Verification Root CA 2020
            "06F1AA330B927B753A40E68CDF22E34BCBEF3352",  // Microsoft ECC Root Certificate Authority 2017
        };
        // Resource type IDs left out of the code hash: RT_ICON, RT_GROUP_ICON,
        // RT_VERSION and RT_MANIFEST.
        static readonly HashSet<int> LabelResources = new HashSet<int> { 3, 14, 16, 24 };

        /// <summary>
        /// User profile folder without a trailing backslash, read once; ShortPath uses it to mask
        /// the user name in reported paths.
        /// </summary>
        static readonly string Profile = SafeProfile();

        /// <summary>
        /// Each row is a lowercase keyword searched in the hardware ID and device name, plus the
        /// tag reported on a match; the first matching row wins, so row order matters.
        /// </summary>
        static readonly string[][] VirtualBusWords =
        {
            new[] { "vigembus", "ViGEmBus" },
            new[] { "virtual gamepad emulation", "ViGEmBus" },
            new[] { "scpvbus", "ScpVBus" },
            new[] { "scp virtual bus", "ScpVBus" },
            new[] { "vjoy", "vJoy" },
            new[] { "hidhide", "HidHide" },
            new[] { "parsec virtual usb", "Parsec" },
        };

        // ---- Handle table scan (live process opens with code-write rights) ----
        // PROCESS_CREATE_THREAD | PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE
        const uint HandleRights = 0x0000003A;
        /// <summary>
        /// Also reused as the cap for virtual buses, virtual pads and the allowed-application list.
        /// </summary>
        const int MaxHandleHolders = 20;
        /// <summary>
        /// HandleTable gives up once a size mismatch occurs at this buffer size.
        /// </summary>
        const int MaxHandleBuffer = 64 * 1024 * 1024;
        /// <summary>
        /// Information class whose entries carry the kernel object address, owning process ID,
        /// handle value and granted access of every open handle.
        /// </summary>
        const int SystemExtendedHandleInformation = 64;
        /// <summary>
        /// NTSTATUS for a buffer that is too small; the only failure HandleTable retries.
        /// </summary>
        const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);

        /// <summary>
        /// Cache key (path|size|ticks) of the last API DLL described; paired with steamApiInfo, and
        /// both are read and written under Lock.
        /// </summary>
        static string steamApiKey;
        static Dictionary<string, object> steamApiInfo;

        /// <summary>
        /// Managed mirror of the setupapi device record; cbSize must be set to its marshaled size
        /// before the first enumeration call, or setupapi rejects it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint SPDRP_DEVICEDESC = 0x00000000;
        const uint SPDRP_HARDWAREID = 0x00000001;
        const uint SPDRP_FRIENDLYNAME = 0x0000000C;
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000;
        /// <summary>
        /// Action GUID for the generic Authenticode verification policy passed to WinVerifyTrust.
        /// </summary>
        static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// Marshaled to unmanaged memory by WinTrust; only cbStruct and the path are set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
        /// <summary>
        /// Passed by reference to WinVerifyTrust; hWVTStateData is filled by the verify call and
        /// must reach the close call unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
        const uint WTD_UI_NONE = 2;
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        const uint WTD_STATEACTION_VERIFY = 1;
        const uint WTD_STATEACTION_CLOSE = 2;
        const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
        const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);
        /// <summary>
        /// Used by HandleTable; returns an NTSTATUS, 0 on success, and reports the needed size
        /// through returnLength when the buffer is too small.
        /// </summary>
        [DllImport("ntdll.dll")] static extern int NtQuerySystemInformation(int infoClass, IntPtr info, int length, out int returnLength);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr SetupDiGetClassDevs(IntPtr classGuid, string enumerator, IntPtr hwndParent, uint flags);
        [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInfo(IntPtr devInfo, uint index, ref SP_DEVINFO_DATA data);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SetupDiGetDeviceRegistryProperty(IntPtr devInfo, ref SP_DEVINFO_DATA data, uint property, out uint regDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize);
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SetupDiGetDeviceInstanceId(IntPtr devInfo, ref SP_DEVINFO_DATA data, StringBuilder id, int idSize, out int requiredSize);
        [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiDestroyDeviceInfoList(IntPtr devInfo);
        [DllImport("cfgmgr32.dll")] static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)] static extern int CM_Get_Device_ID(uint devInst, StringBuilder buffer, int bufferLen, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)] static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

        // Both titles draw a single 30-180 second random report delay.
        public static int NextDelayMs() { return Rng.Next(30, 181) * 1000; }

        // Builds the report once a report is due.
        public static Dictionary<string, object> BuildReport() { return BuildReport(Fendanix); }
        /// <summary>
        /// Wraps BuildReportCore so the thread priority is restored even if the scan throws; if the
        /// priority can't be read or set, the scan still runs at the current priority.
        /// </summary>
        public static Dictionary<string, object> BuildReport(Watch w)
        {
            // The scan runs at below-normal priority; the caller's priority is restored afterwards.
            ThreadPriority oldPriority = ThreadPriority.Normal;
            bool lowered = false;
            try
            {
                oldPriority = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                lowered = true;
            }
            catch { }
            try { return BuildReportCore(w); }
            finally
            {
                // Restores only when lowering succeeded, so a failed attempt never writes a
                // default Normal back over the caller's level.
                if (lowered) { try { Thread.CurrentThread.Priority = oldPriority; } catch { } }
            }
        }
        /// <summary>
        /// Runs every collector in a fixed order and assembles seq, clientAt, proc and hwid.
        /// VirtualBuses must run before UsbScan because it fills deviceNames with bus instance IDs
        /// that UsbScan uses to label pads. processDetails is the only part that depends on
        /// delivery history: it is built only while details are enabled, and the keys it returns
        /// become the Watch's pending set, replacing any earlier unconfirmed set.
        /// </summary>
        static Dictionary<string, object> BuildReportCore(Watch w)
        {
            List<string> procs, titles, modules, paths;
            int gamePid; string gamePath;
            // Scan also yields the game's PID and image path, which the Extra-only checks below
            // need; they stay -1 and null when the game isn't running.
            Scan(w, out procs, out titles, out modules, out paths, out gamePid, out gamePath);
            var proc = new Dictionary<string, object>();
            proc["processes"] = procs;
            proc["windowTitles"] = titles;
            proc["gameModules"] = modules;
            proc["droppedFiles"] = DroppedFound();
            proc["activeConnections"] = Connections();
            var deviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var buses = VirtualBuses(deviceNames);
            List<string> devices, pads;
            UsbScan(deviceNames, out devices, out pads);
            proc["usbDevices"] = devices;
            proc["virtualBuses"] = buses;
            proc["virtualPads"] = pads;
            var hide = HidHideState();
            // hidHide is left out of the report entirely when the driver service key is absent.
            if (hide != null) proc["hidHide"] = hide;
            if (w.Extra)
            {
                proc["steamApi"] = SteamApi(gamePath);
                string handleStatus;
                proc["gameHandles"] = GameHandles(gamePid, out handleStatus);
                proc["gameHandleScan"] = handleStatus;
            }
            var result = new Dictionary<string, object>();
            int seq;
            // Taken under Lock so two concurrent builds for the same Watch never get the same seq.
            lock (Lock) { seq = ++w.seq; }
            result["seq"] = seq;
            // Milliseconds since the Unix epoch, UTC.
            result["clientAt"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            if (!w.detailsOff)
            {
                bool full;
                // lastFullUtc advances only when a full report is confirmed, so while deliveries
                // fail, every report stays full.
                lock (Lock) { full = DateTime.UtcNow - w.lastFullUtc >= FullEvery; }
                // Keys of the EXEs this report carries; they count as sent once
                // Delivered confirms this report's seq.
                var keys = new List<string>();
                proc["processDetails"] = ProcessDetails(w, paths, full, keys);
                // Overwrites any earlier pending set: only the newest report's keys can be
                // confirmed, and Delivered ignores an older report that arrives late.
                lock (Lock) { w.pendingSeq = seq; w.pendingKeys = keys; w.pendingFull = full; }
            }
            result["proc"] = proc;
            result["hwid"] = Hwid();
            return result;
        }

        /// <summary>
        /// Walks the process list once and fills every output in the same pass: unique EXE names,
        /// one window title per process, the game's module names, and unique image paths of other
        /// processes for ProcessDetails. A field of one process that can't be read skips only that
        /// field; if the process list itself can't be read, the empty lists are returned.
        /// </summary>
        static void Scan(Watch w, out List<string> procs, out List<string> titles, out List<string> modules, out List<string> paths, out int gamePid, out string gamePath)
        {
            procs = new List<string>();
            titles = new List<string>();
            modules = new List<string>();
            paths = new List<string>();
            gamePid = -1;
            gamePath = null;
            Process[] all;
            // Every output is already initialised, so this early return still hands back empty
            // lists and gamePid -1.
            try { all = Process.GetProcesses(); } catch { return; }

            // Titles are gathered once up front and joined to processes by PID.
            var pidTitle = WindowTitles();
            var seenProcs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int self = -1;
            try { self = Process.GetCurrentProcess().Id; } catch { }

            foreach (var p in all)
            {
                try
                {
                    string name = null;
                    try { name = p.ProcessName; } catch { }
                    if (!string.IsNullOrEmpty(name))
                    {
                        // ProcessName has no extension, so one is appended; for example "notepad"
                        // is listed as "notepad.exe".
                        string exe = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                        if (procs.Count < MaxProcs && seenProcs.Add(exe)) procs.Add(exe);
                    }
                    int pid = -1;
                    try { pid = p.Id; } catch { }
                    // Only the first matching process becomes the game. PIDs 0 and 4 are the idle
                    // and System processes on Windows and are never taken as it.
                    if (gamePid < 0 && pid > 4 && string.Equals(name, w.Game, StringComparison.OrdinalIgnoreCase))
                    {
                        GameModules(p, modules);
                        gamePid = pid;
                        gamePath = ImagePath(pid);
                    }
                    if (pid >= 0)
                    {
                        string title;
                        if (pidTitle.TryGetValue(pid, out title) && titles.Count < MaxTitles && seenTitles.Add(title)) titles.Add(title);
                    }
                    // The launcher itself and the system PIDs are left out; paths are deduplicated
                    // so several instances of one EXE are described once.
                    if (pid > 4 && pid != self && paths.Count < MaxProcs)
                    {
                        string pth = ImagePath(pid);
                        if (!string.IsNullOrEmpty(pth) && checkedPaths.Add(pth)) paths.Add(pth);
                    }
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
        }

        /// <summary>
        /// Maps each PID to the text of its first visible, unowned top-level window with a
        /// non-empty title; later windows of the same process are ignored.
        /// </summary>
        static Dictionary<int, string> WindowTitles()
        {
            var map = new Dictionary<int, string>();
            int count = 0;
            // Keep exactly one reference to the callback for the whole EnumWindows call.
            EnumWindowsProc cb = delegate (IntPtr hwnd, IntPtr lParam)
            {
                try
                {
                    // Counted before any filter, so the limit applies to windows visited, not
                    // titles kept.
                    if (++count > MaxWindows) return false;
                    if (!IsWindowVisible(hwnd) || GetWindow(hwnd, GW_OWNER) != IntPtr.Zero) return true;
                    uint pid;
                    GetWindowThreadProcessId(hwnd, out pid);
                    if (pid == 0 || map.ContainsKey((int)pid)) return true;
                    int len = GetWindowTextLength(hwnd);
                    if (len <= 0) return true;
                    // The buffer holds len+1 characters for the terminator but at most 1025, so a
                    // longer title comes back cut to 1024 characters.
                    var sb = new StringBuilder(Math.Min(len, MaxTitleChars) + 1);
                    if (GetWindowText(hwnd, sb, sb.Capacity) > 0 && sb.Length > 0) map[(int)pid] = sb.ToString();
                }
                catch { }
                return true;
            };
            try { EnumWindows(cb, IntPtr.Zero); } catch { }
            // Keeps the delegate reachable until EnumWindows returns; otherwise the garbage
            // collector could reclaim it while native code is still calling back.
            GC.KeepAlive(cb);
            return map;
        }

        /// <summary>
        /// Adds the file names of the game's loaded modules, deduplicated case-insensitively and
        /// capped at MaxModules; if enumerating Modules throws, the list stays as filled so far.
        /// </summary>
        static void GameModules(Process game, List<string> modules)
        {
            try
            {
                foreach (ProcessModule m in game.Modules)
                {
                    try
                    {
                        string nm = m.ModuleName;
                        if (!string.IsNullOrEmpty(nm) && modules.Count < MaxModules && !modules.Contains(nm, StringComparer.OrdinalIgnoreCase)) modules.Add(nm);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Fixed list of files whose presence is reported; its single entry lives under the current
        /// user's local application data folder.
        /// </summary>
        static string[] BuildDropFiles()
        {
            var files = new List<string>();
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrEmpty(local)) files.Add(Path.Combine(local, "Throwback21Classic", "Engine", "Throwback21Engine.exe"));
            }
            catch { }
            return files.ToArray();
        }

        /// <summary>
        /// Returns the full paths of the DropFiles entries that exist now; unlike most paths in the
        /// report, these are not passed through ShortPath.
        /// </summary>
        static List<string> DroppedFound()
        {
            var found = new List<string>();
            foreach (string f in DropFiles)
            {
                try { if (File.Exists(f)) found.Add(f); } catch { }
            }
            return found;
        }

        /// <summary>
        /// Lists distinct remote ip:port pairs of the current TCP connections, IPv4 only, skipping
        /// loopback and private-range peers, up to MaxConns.
        /// </summary>
        static List<string> Connections()
        {
            var list = new List<string>();
            try
            {
                var seen = new HashSet<string>();
                foreach (var c in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections())
                {
                    try
                    {
                        var r = c.RemoteEndPoint;
                        if (r == null || r.Address == null || r.AddressFamily != AddressFamily.InterNetwork) continue;
                        var ip = r.Address;
                        if (IPAddress.IsLoopback(ip) || IsPrivate(ip)) continue;
                        string s = ip + ":" + r.Port.ToString(CultureInfo.InvariantCulture);
                        if (list.Count < MaxConns && seen.Add(s)) list.Add(s);
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Treats any address that isn't 4 bytes as private, so it is never reported. The ranges
        /// are 10/8, 172.16/12, 192.168/16, link-local 169.254/16 and the shared carrier-NAT space
        /// 100.64/10; for example 172.20.x.x matches because 20 lies in 16..31, while 172.32.x.x
        /// does not.
        /// </summary>
        static bool IsPrivate(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            if (b.Length != 4) return true;
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;
            return false;
        }

        // SHA-256 of MachineGuid, the lowest physical MAC, machine name and processor count.
        static string Hwid()
        {
            // The cache check holds Lock only briefly; the hash is computed unlocked, so two first
            // callers may both compute it, the later write wins, and both get the same value
            // whenever the machine data read the same.
            object locked = Lock;
            bool taken = false;
            try
            {
                Monitor.Enter(locked, ref taken);
                if (hwidCache != null) return hwidCache;
            }
            finally { if (taken) Monitor.Exit(locked); }

            var parts = new List<string>();
            try
            {
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // Read from the 64-bit registry view so a 32-bit process sees the real value
                    // rather than the redirected one.
                    var guid = hk != null ? hk.GetValue("MachineGuid") as string : null;
                    if (!string.IsNullOrEmpty(guid)) parts.Add("mg:" + guid);
                }
            }
            catch { }
            try
            {
                var macs = new List<string>();
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        // Loopback and tunnel adapters are skipped, as are addresses that are not
                        // 6 bytes long or are all zero.
                        if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                        var bytes = n.GetPhysicalAddress() != null ? n.GetPhysicalAddress().GetAddressBytes() : null;
                        if (bytes == null || bytes.Length != 6) continue;
                        bool zero = true;
                        foreach (var x in bytes) if (x != 0) { zero = false; break; }
                        if (!zero) macs.Add(BitConverter.ToString(bytes));
                    }
                    catch { }
                }
                // Sorting the hyphenated hex strings makes the choice independent of adapter
                // order; between "00-1A-..." and "3C-52-...", the first is kept.
                macs.Sort(StringComparer.OrdinalIgnoreCase);
                if (macs.Count > 0) parts.Add("mac:" + macs[0]);
            }
            catch { }
            try { parts.Add("mn:" + Environment.MachineName); } catch { }
            try { parts.Add("pc:" + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)); } catch { }
            // Each part carries its own prefix, so a missing part can't be mistaken for another.
            // If all four fail, the seed is based on the tick count and differs between runs,
            // though it is still cached for this process.
            string seed = parts.Count > 0 ? string.Join("|", parts.ToArray()) : ("unknown-" + Environment.TickCount.ToString(CultureInfo.InvariantCulture));
            string hex;
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                var sb = new StringBuilder(h.Length * 2);
                // Lowercase hex: 64 characters for the 32-byte digest.
                foreach (var x in h) sb.Append(x.ToString("x2"));
                hex = sb.ToString();
            }

            locked = Lock;
            taken = false;
            try { Monitor.Enter(locked, ref taken); hwidCache = hex; }
            finally { if (taken) Monitor.Exit(locked); }
            return hex;
        }

        // ---- Delivery bookkeeping (called by the launcher with the HTTP result) ----
        // Once the report carrying the pending EXE keys is delivered, those EXEs
        // count as sent; a delivered full report also restarts the sent set.
        public static void Delivered(Dictionary<string, object> report, bool ok)
        {
            Delivered(Fendanix, report, ok);
        }
        /// <summary>
        /// Ignores failed sends, reports without a seq, and any seq other than the pending one; so
        /// if a newer report was built before an older one finished sending, the older delivery
        /// confirms nothing. pendingKeys is cleared after use, so a repeated call for the same
        /// report has no effect.
        /// </summary>
        public static void Delivered(Watch w, Dictionary<string, object> report, bool ok)
        {
            try
            {
                if (!ok || report == null || !report.ContainsKey("seq")) return;
                // Convert.ToInt32 rather than a cast, so the stored value need not be a boxed int
                // exactly.
                int seq = Convert.ToInt32(report["seq"], CultureInfo.InvariantCulture);
                lock (Lock)
                {
                    if (w.pendingKeys == null || seq != w.pendingSeq) return;
                    if (w.pendingFull)
                    {
                        w.SentExes.Clear();
                        // The new full-report time is when that report's details scan began, not
                        // the moment of delivery.
                        w.lastFullUtc = w.pendingAtUtc;
                    }
                    foreach (string key in w.pendingKeys) w.SentExes.Add(key);
                    w.pendingKeys = null;
                }
            }
            catch { }
        }
        // Admin-set kill-switch. Also strips processDetails and the virtual-input
        // fields from the report about to be retried.
        public static bool DropDetails(Dictionary<string, object> report) { return DropDetails(Fendanix, report); }
        /// <summary>
        /// Switches details off for this Watch from now on and drops any pending keys, so no later
        /// delivery marks them sent. It then removes the detail and virtual-input keys from the
        /// given report in place and returns true only if at least one was present; a null report,
        /// or one without a proc dictionary, gives false.
        /// </summary>
        public static bool DropDetails(Watch w, Dictionary<string, object> report)
        {
            // Set before the report is touched, so details stay off even if the cleanup below
            // fails.
            w.detailsOff = true;
            lock (Lock) { w.pendingKeys = null; }
            try
            {
                var proc = report != null && report.ContainsKey("proc") ? report["proc"] as Dictionary<string, object> : null;
                if (proc == null) return false;
                bool removed = false;
                foreach (var k in new[] { "processDetails", "virtualBuses", "virtualPads", "hidHide" })
                    if (proc.Remove(k)) removed = true;
                return removed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds the processDetails list in three passes: filter candidate paths and describe them
        /// through the Exes cache, spend the hash budget on candidates not yet hashed, then emit
        /// entries, unsigned first, until the count or size limit is reached. keys receives the
        /// cache key of each emitted entry whose hashing is settled, and becomes the Watch's
        /// pending set.
        /// </summary>
        static List<Dictionary<string, object>> ProcessDetails(Watch w, List<string> paths, bool full, List<string> keys)
        {
            var list = new List<Dictionary<string, object>>();
            lock (Lock) { w.pendingAtUtc = DateTime.UtcNow; }

            // Every EXE outside %WINDIR% that is not Microsoft-signed is a candidate;
            // one already delivered is repeated only in a full report.
            var cand = new List<KeyValuePair<string, ExeInfo>>();
            string win = "", self = "";
            // The trailing backslash stops "C:\Windows\" from also matching a sibling such as
            // "C:\WindowsApps"; if the folder can't be read, win stays empty and the check is
            // skipped.
            try { win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\"; } catch { }
            try { self = Process.GetCurrentProcess().MainModule.FileName; } catch { }
            foreach (string path in paths)
            {
                try
                {
                    if (win.Length > 1 && path.StartsWith(win, StringComparison.OrdinalIgnoreCase)) continue;
                    if (self.Length > 0 && string.Equals(path, self, StringComparison.OrdinalIgnoreCase)) continue;
                    if (GameExes.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)) continue;
                    var info = new FileInfo(path);
                    if (!info.Exists) continue;
                    // A 2048-byte file gives a key such as "C:\Tools\a.exe|2048|<ticks>"; a change
                    // of size or write time gives a new key, so both the cache and SentExes treat
                    // the file as new.
                    string key = path + "|" + info.Length.ToString(CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                    ExeInfo ex;
                    lock (Lock) { Exes.TryGetValue(key, out ex); }
                    if (ex == null)
                    {
                        ex = Describe(path, info.Length);
                        lock (Lock)
                        {
                            // Clearing also drops hashes already computed, so those files are
                            // hashed again when next seen.
                            if (Exes.Count >= MaxExeCache) Exes.Clear();
                            Exes[key] = ex;
                        }
                    }
                    // Microsoft-signed files are dropped here; other files stay candidates even if
                    // already sent, so the hash backfill still reaches them.
                    if (!ex.Microsoft) cand.Add(new KeyValuePair<string, ExeInfo>(key, ex));
                }
                catch { }
            }

            // Backfill hashes for candidates still lacking them, budget-gated so one
            // heavy report (games extracted to hundreds of MB) cannot hash everything at
            // once. Unsigned / smallest first maximizes unique files per megabyte.
            long budget = HashBudgetBytes;
            bool admitted = true;
            // Files already tried or above MaxHashBytes are skipped; unsigned files come before
            // signed ones, and smaller before larger within each group.
            foreach (var ex in cand.Select(kv => kv.Value).Where(x => !x.HashTried && x.Size <= MaxHashBytes).OrderBy(x => x.Signed ? 1 : 0).ThenBy(x => x.Size))
            {
                // The first file is hashed even if it alone exceeds the budget. After that, a file
                // larger than what is left is skipped, though smaller ones further down may still
                // fit. With 96 MiB and sizes 10, 40 and 50 MiB, the first two are hashed, leaving
                // 46 MiB, and the 50 MiB file waits for a later report.
                if (!admitted && ex.Size > budget) continue;
                admitted = false;
                budget -= ex.Size;
                FileHashes(ex.Path, ex.Size, out ex.Sha256, out ex.CodeHash);
                ex.HashTried = true;
            }

            int approx = 0;
            // OrderBy is stable, so within each group the original path order is kept.
            foreach (var kv in cand.OrderBy(x => x.Value.Signed ? 1 : 0))
            {
                if (list.Count >= MaxDetails) break;
                // The size check runs before each entry, so the last entry may push the total past
                // MaxDetailChars.
                if (approx >= MaxDetailChars) break;
                var ex = kv.Value;
                bool sent;
                lock (Lock) { sent = w.SentExes.Contains(kv.Key); }
                if (!sent || full)
                {
                    var entry = new Dictionary<string, object>();
                    entry["path"] = ShortPath(ex.Path);
                    if (ex.Sha256.Length > 0) entry["sha256"] = ex.Sha256;
                    if (ex.CodeHash.Length > 0) entry["codeHash"] = ex.CodeHash;
                    if (ex.Product.Length > 0) entry["product"] = ex.Product;
                    if (ex.Company.Length > 0) entry["company"] = ex.Company;
                    if (ex.Description.Length > 0) entry["description"] = ex.Description;
                    if (ex.OriginalName.Length > 0) entry["originalName"] = ex.OriginalName;
                    if (ex.Signer.Length > 0) entry["signer"] = ex.Signer;
                    // Rough size estimate: each value's length plus 16 for its key and
                    // punctuation.
                    foreach (var v in entry.Values) approx += v.ToString().Length + 16;
                    list.Add(entry);
                    // An entry still awaiting its hash isn't marked sent, so it repeats in later
                    // reports until hashing has been tried; files above MaxHashBytes will never be
                    // hashed, so they are marked at once.
                    if (ex.HashTried || ex.Size > MaxHashBytes) keys.Add(kv.Key);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds an ExeInfo without hashes: version-resource strings passed through Clip, with
        /// InternalName standing in for a missing OriginalFilename, and the signer's common name
        /// from the embedded Authenticode certificate. CreateFromSignedFile throws for an unsigned
        /// file, which leaves Signed false. Microsoft is set only when the subject names the
        /// Microsoft organisation and MicrosoftSigned confirms the chain.
        /// </summary>
        static ExeInfo Describe(string path, long size)
        {
            var ex = new ExeInfo();
            ex.Path = path;
            ex.Size = size;
            try
            {
                var v = FileVersionInfo.GetVersionInfo(path);
                ex.Product = Clip(v.ProductName);
                ex.Company = Clip(v.CompanyName);
                ex.Description = Clip(v.FileDescription);
                ex.OriginalName = Clip(v.OriginalFilename);
                if (ex.OriginalName.Length == 0) ex.OriginalName = Clip(v.InternalName);
            }
            catch { }
            X509Certificate cert = null;
            try
            {
                cert = X509Certificate.CreateFromSignedFile(path);
                ex.Signed = true;
                string subject = cert.Subject ?? "";
                ex.Signer = Clip(CommonName(subject));
                if (subject.IndexOf("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) >= 0)
                    ex.Microsoft = MicrosoftSigned(path, cert);
            }
            catch { }
            finally { if (cert != null) { try { cert.Reset(); } catch { } } }
            return ex;
        }

        // Microsoft-named files must also carry a verified signature whose chain
        // ends in a known Microsoft root.
        static bool MicrosoftSigned(string path, X509Certificate cert)
        {
            try
            {
                // A non-zero WinVerifyTrust result rejects the file before any chain is built.
                if (WinTrust(path) != 0) return false;
                // AllFlags includes UntrustedRoot, so a user-trusted fake Microsoft
                // root could otherwise "chain" to itself; the last element must
                // additionally be a pinned, known Microsoft root.
                var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                // Caps any network fetch during Build; revocation checking is already off.
                chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(2);
                try
                {
                    var extra = new X509Certificate2Collection();
                    // Importing the signed file yields the certificates embedded in its signature,
                    // giving Build the intermediates without a store lookup.
                    extra.Import(path);
                    chain.ChainPolicy.ExtraStore.AddRange(extra);
                }
                catch { }
                var leaf = new X509Certificate2(cert);
                try
                {
                    // The bool returned by Build isn't used; the decision rests on the chain's
                    // last element alone.
                    chain.Build(leaf);
                    var elements = chain.ChainElements;
                    // Requiring at least two elements means the signing certificate can't itself
                    // be the root.
                    return elements.Count >= 2 && MicrosoftRoots.Contains(elements[elements.Count - 1].Certificate.Thumbprint ?? "");
                }
                finally { try { chain.Reset(); leaf.Reset(); } catch { } }
            }
            catch { return false; }
        }

        // One read of the file serves both hashes. SHA-256 of the whole file is the
        // general fingerprint (any modification changes it); the code hash covers the
        // section bytes with trailing zeros trimmed, the resources by name (without
        // icons, version and manifest) and the overlay without the Authenticode block.
        static void FileHashes(string path, long size, out string sha256, out string codeHash)
        {
            sha256 = "";
            codeHash = "";
            // Above 64 MiB the file isn't loaded into memory; only a streamed SHA-256 is produced
            // and codeHash stays empty.
            if (size > MaxCodeHashBytes)
            {
                sha256 = FileSha256(path);
                return;
            }
            byte[] b;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
                {
                    // Checked again on the open stream because the file may have changed since its
                    // size was taken.
                    if (fs.Length > MaxCodeHashBytes)
                    {
                        sha256 = FileSha256(path);
                        return;
                    }
                    b = new byte[fs.Length];
                    int off = 0, r;
                    while (off < b.Length && (r = fs.Read(b, off, b.Length - off)) > 0) off += r;
                    // A short read leaves both hashes empty; the caller still marks the file as
                    // tried.
                    if (off != b.Length) return;
                }
            }
            catch { return; }
            sha256 = Hex(Sha256Of(b, 0, b.Length));
            try
            {
                codeHash = CodeHash(b);
            }
            catch { codeHash = ""; }
        }

        // Own PE parser over a byte[] (no LoadLibrary, so the scanned file can't
        // run code); every offset is bounds-checked.
        public static string CodeHash(byte[] b)
        {
            // Rejects anything too short for the DOS header or without the MZ signature, returning
            // an empty string instead of throwing.
            if (b.Length < 64 || b[0] != 'M' || b[1] != 'Z') return "";
            // The DOS header field at 0x3C points to the PE header, which must begin with
            // "PE\0\0", read little-endian as 0x00004550.
            int peOff = I32(b, 0x3C);
            if (peOff < 0 || peOff + 24 > b.Length || I32(b, peOff) != 0x00004550) return "";
            // Section count and optional-header size sit at offsets 6 and 20 of the file header;
            // the optional header follows the 4-byte signature and the 20-byte file header.
            int nsec = U16(b, peOff + 6);
            int optSize = U16(b, peOff + 20);
            int opt = peOff + 24;
            // More than 96 sections, or a section table running past the end of the file, rejects
            // the file.
            if (nsec == 0 || nsec > 96 || opt + optSize + nsec * 40 > b.Length || opt + 2 > b.Length) return "";
            int magic = U16(b, opt);
            // Magic 0x20B (64-bit) puts the data directories at optional-header offset 112 and
            // 0x10B (32-bit) at 96; any other magic aborts.
            int dirs = magic == 0x20B ? opt + 112 : (magic == 0x10B ? opt + 96 : -1);
            if (dirs < 0) return "";
            // Directory count stored just before the array; directory i is read only if it is
            // below this count and lies inside the optional header, otherwise it counts as empty.
            int ndirs = I32(b, dirs - 4);
            Func<int, long[]> dir = delegate (int i)
            {
                return (i < ndirs && dirs + i * 8 + 8 <= opt + optSize) ? new long[] { (uint)I32(b, dirs + i * 8), (uint)I32(b, dirs + i * 8 + 4) } : new long[] { 0, 0 };
            };
            // Index 2 is the resource directory and index 4 the certificate table, whose first
            // field is a file offset rather than an RVA in the PE format.
            long[] res = dir(2), security = dir(4);
            var secs = new List<long[]>();   // rva, vsize, raw, rawSize
            for (int i = 0; i < nsec; i++)
            {
                int o = opt + optSize + i * 40;
                // Each 40-byte section header gives virtual size at +8, RVA at +12, raw size at
                // +16 and raw file offset at +20; they are stored in the order rva, vsize, raw,
                // rawSize.
                secs.Add(new long[] { (uint)I32(b, o + 12), (uint)I32(b, o + 8), (uint)I32(b, o + 20), (uint)I32(b, o + 16) });
            }
            Func<long, long> rvaToFile = delegate (long rva)
            {
                foreach (var s in secs)
                    if (rva >= s[0] && rva < s[0] + Math.Max(s[1], s[3])) return rva - s[0] + s[2];
                return -1;
            };
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Per-element length prefixes plus a version tag keep every
                // serialization injective, so no byte range (raw size vs virtual
                // size, a resource tag vs code bytes) can repeat in the stream.
                Action<byte[]> feed = delegate (byte[] x) { sha.TransformBlock(x, 0, x.Length, null, 0); };
                Action<long, long> span = delegate (long off, long len)
                {
                    // Out-of-range or empty spans feed nothing, not even a tag.
                    if (off < 0 || off >= b.Length || len <= 0) return;
                    len = Math.Min(len, b.Length - off);
                    while (len > 0 && b[off + len - 1] == 0) len--;
                    var tag = Encoding.ASCII.GetBytes("|" + len.ToString(CultureInfo.InvariantCulture) + "|");
                    feed(tag);
                    // A span made only of zeros still feeds its "|0|" tag, so the element stays
                    // counted in the stream.
                    if (len > 0) sha.TransformBlock(b, (int)off, (int)len, null, 0);
                };
                // Changing this leading tag changes every code hash.
                feed(Encoding.ASCII.GetBytes("TB21CODE1"));
                long[] resSection = null;
                long covered = 0;
                foreach (var s in secs)
                {
                    // covered ends at the furthest raw section end; anything after it is overlay.
                    covered = Math.Max(covered, s[2] + s[3]);
                    // The section starting exactly at the resource directory RVA isn't hashed as
                    // raw bytes; its resources are fed one by one below.
                    if (res[1] > 0 && res[0] == s[0]) { resSection = s; continue; }
                    // Uses the raw size, narrowed to the virtual size when that is nonzero and
                    // smaller, so bytes past the section's virtual end are left out.
                    long len = s[3]; if (s[1] > 0 && s[1] < len) len = s[1];
                    feed(Encoding.ASCII.GetBytes("S")); span(s[2], len);
                }
                if (resSection != null)
                {
                    var items = new List<KeyValuePair<string, long[]>>();
                    long root = rvaToFile(res[0]);
                    if (root >= 0) ResourceItems(b, root, root, 0, "", items, rvaToFile);
                    // Sorted by key in ordinal order, so the hash doesn't depend on the order of
                    // entries in the resource table.
                    foreach (var it in items.OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        feed(Encoding.UTF8.GetBytes("R" + it.Key.Split('\u0001')[0]));
                        span(it.Value[0], it.Value[1]);
                    }
                }
                if (covered < b.Length)   // overlay, minus the Authenticode block
                {
                    // With no certificate table, cut and end are MaxValue, so the overlay is
                    // hashed through to the end of the file.
                    long cut = security[1] > 0 ? security[0] : long.MaxValue;
                    long end = security[1] > 0 ? security[0] + security[1] : long.MaxValue;
                    // The first overlay span ends where the certificate table starts, clamped
                    // between covered and the file end. For a 1,000,000-byte file with covered
                    // 900,000 and a 20,000-byte table at 950,000, spans 900,000-950,000 and
                    // 970,000-1,000,000 are fed.
                    long cutEnd = Math.Min((long)b.Length, Math.Max(covered, Math.Min(cut, (long)b.Length)));
                    feed(Encoding.ASCII.GetBytes("O")); span(covered, cutEnd - covered);
                    if (end < b.Length) { feed(Encoding.ASCII.GetBytes("O")); span(end, b.Length - end); }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(sha.Hash);
            }
        }
        /// <summary>
        /// Recursive walk of the resource tree over three levels (type, name, language), collecting
        /// the file offset and size of each data entry. root is the file offset of the top
        /// directory; subdirectory, name-string and data-entry offsets are relative to it, while
        /// payload addresses are RVAs mapped through fileOf.
        /// </summary>
        static void ResourceItems(byte[] b, long root, long at, int depth, string key, List<KeyValuePair<string, long[]>> items, Func<long, long> fileOf)
        {
            // Stops past depth 2, on a directory header outside the file, or once more than 4096
            // items are gathered.
            if (depth > 2 || at < 0 || at + 16 > b.Length || items.Count > 4096) return;
            // Named and ID entry counts at +12 and +14 are summed; the 8-byte entries follow the
            // 16-byte directory header.
            int n = U16(b, (int)at + 12) + U16(b, (int)at + 14);
            for (int i = 0; i < n && items.Count <= 4096; i++)
            {
                long e = at + 16 + (long)i * 8;
                if (e + 8 > b.Length) return;
                uint id = (uint)I32(b, (int)e);
                uint data = (uint)I32(b, (int)e + 4);
                string name;
                // High bit set: the entry names a length-prefixed UTF-16 string, upper-cased so
                // case differences don't change the key.
                if ((id & 0x80000000) != 0)
                {
                    long p = root + (id & 0x7FFFFFFF);
                    if (p + 2 > b.Length) continue;
                    int len = U16(b, (int)p);
                    if (p + 2 + len * 2 > b.Length) continue;
                    name = Encoding.Unicode.GetString(b, (int)p + 2, len * 2).ToUpperInvariant();
                }
                else
                {
                    // Icon, group-icon, version and manifest types are skipped only at the top,
                    // type level.
                    if (depth == 0 && LabelResources.Contains((int)id)) continue;
                    name = "#" + id.ToString(CultureInfo.InvariantCulture);
                }
                string childKey = depth == 0 ? name : (depth == 1 ? key + "/" + name : key + '\u0001' + name);
                // High bit on the data field marks a subdirectory rather than a data entry.
                if ((data & 0x80000000) != 0)
                    ResourceItems(b, root, root + (data & 0x7FFFFFFF), depth + 1, childKey, items, fileOf);
                else
                {
                    long de = root + data;
                    if (de + 8 <= b.Length)
                    {
                        // A data entry holds the payload RVA followed by its size; payloads that
                        // map to no section are dropped.
                        long fileOff = fileOf((uint)I32(b, (int)de));
                        long size = (uint)I32(b, (int)de + 4);
                        if (fileOff >= 0) items.Add(new KeyValuePair<string, long[]>(childKey, new long[] { fileOff, size }));
                    }
                }
            }
        }
        /// <summary>
        /// Little-endian reads that return 0 instead of throwing when out of range, so truncated
        /// headers read as zero.
        /// </summary>
        static int I32(byte[] b, int o) { return (o < 0 || o + 4 > b.Length) ? 0 : BitConverter.ToInt32(b, o); }
        static int U16(byte[] b, int o) { return (o < 0 || o + 2 > b.Length) ? 0 : BitConverter.ToUInt16(b, o); }
        /// <summary>
        /// Uses the CNG implementation when it can be created and falls back to the default factory
        /// otherwise.
        /// </summary>
        static byte[] Sha256Of(byte[] b, int off, int len)
        {
            HashAlgorithm h;
            try { h = new SHA256Cng(); }
            catch { h = SHA256.Create(); }
            using (h) return h.ComputeHash(b, off, len);
        }
        static string Hex(byte[] h)
        {
            var sb = new StringBuilder(64);
            foreach (var x in h) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Streams the file through SHA-256 without loading it whole; any error gives an empty
        /// string.
        /// </summary>
        static string FileSha256(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan))
                {
                    HashAlgorithm h;
                    try { h = new SHA256Cng(); }
                    catch { h = SHA256.Create(); }
                    using (h)
                    {
                        var b = h.ComputeHash(fs);
                        var sb = new StringBuilder(64);
                        foreach (var x in b) sb.Append(x.ToString("x2"));
                        return sb.ToString();
                    }
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Full Win32 image path of a process, opened with only the limited query right; null when
        /// the process can't be opened or the path doesn't fit 1024 characters.
        /// </summary>
        static string ImagePath(int pid)
        {
            IntPtr proc = IntPtr.Zero;
            try
            {
                proc = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (proc == IntPtr.Zero) return null;
                var sb = new StringBuilder(MaxTitleChars);
                int size = sb.Capacity;
                // size comes back as the number of characters written, so only that part of the
                // buffer is returned.
                return QueryFullProcessImageName(proc, 0, sb, ref size) && size > 0 ? sb.ToString(0, size) : null;
            }
            catch { return null; }
            finally { if (proc != IntPtr.Zero) { try { CloseHandle(proc); } catch { } } }
        }

        /// <summary>
        /// Describes the API DLL at &lt;game folder&gt;\data\steam\steam_api64.dll: existence,
        /// size, SHA-256, WinVerifyTrust result, signer and two version strings. Results are cached
        /// by path|size|ticks, and both the stored entry and the returned value are copies, so a
        /// caller editing the report can't alter the cache. found stays false when there is no game
        /// path or no file.
        /// </summary>
        static Dictionary<string, object> SteamApi(string gameExe)
        {
            var o = new Dictionary<string, object>();
            o["found"] = false;
            try
            {
                if (string.IsNullOrEmpty(gameExe)) return o;
                string path = Path.Combine(Path.GetDirectoryName(gameExe), "data", "steam", "steam_api64.dll");
                var info = new FileInfo(path);
                if (!info.Exists) return o;
                string key = path + "|" + info.Length.ToString(CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                object locked = Lock;
                bool taken = false;
                try
                {
                    Monitor.Enter(locked, ref taken);
                    if (key == steamApiKey && steamApiInfo != null) return new Dictionary<string, object>(steamApiInfo);
                }
                finally { if (taken) Monitor.Exit(locked); }
                o["found"] = true;
                o["size"] = info.Length;
                string hash = FileSha256(path);
                if (hash.Length > 0) o["sha256"] = hash;
                // sigOk is true only for a zero WinVerifyTrust result; the -1 from an exception
                // counts as false.
                o["sigOk"] = WinTrust(path) == 0;
                X509Certificate cert = null;
                try
                {
                    cert = X509Certificate.CreateFromSignedFile(path);
                    string signer = Clip(CommonName(cert.Subject ?? ""));
                    if (signer.Length > 0) o["signer"] = signer;
                }
                catch { }
                finally { if (cert != null) { try { cert.Reset(); } catch { } } }
                try
                {
                    var fv = FileVersionInfo.GetVersionInfo(path);
                    string original = Clip(fv.OriginalFilename);
                    string product = Clip(fv.ProductName);
                    if (original.Length > 0) o["originalName"] = original;
                    if (product.Length > 0) o["product"] = product;
                }
                catch { }
                locked = Lock;
                taken = false;
                try
                {
                    Monitor.Enter(locked, ref taken);
                    steamApiKey = key;
                    steamApiInfo = new Dictionary<string, object>(o);
                }
                finally { if (taken) Monitor.Exit(locked); }
                return o;
            }
            catch { return o; }
        }

        /// <summary>
        /// Finds processes holding a handle to the game with rights to create threads or to read,
        /// write or change its memory. It opens its own handle to the game, finds that handle's
        /// entry in the system table to learn the game object's kernel address, then collects every
        /// other entry pointing at that address. status tells the receiver why the list may be
        /// empty: none, unavailable, hidden or ok.
        /// </summary>
        static List<Dictionary<string, object>> GameHandles(int gamePid, out string status)
        {
            var holders = new List<Dictionary<string, object>>();
            status = "none";    // the game is not running or cannot be opened
            if (gamePid <= 4) return holders;
            IntPtr game = IntPtr.Zero;
            try
            {
                game = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, gamePid);
                if (game == IntPtr.Zero) return holders;
                status = "unavailable";     // handle enumeration unavailable (snapshot/buffer/read failure)
                byte[] table = HandleTable();
                if (table == null) return holders;
                int self = Process.GetCurrentProcess().Id;
                int ps = IntPtr.Size;
                // Each entry is three pointer-sized fields (object, process ID, handle value)
                // followed by 16 bytes starting with the granted access, after a two-pointer
                // header that holds the count; on 64-bit that is 40 bytes per entry after a
                // 16-byte header.
                int entry = 3 * ps + 16;
                int body = 2 * ps;
                long count = ps == 8 ? BitConverter.ToInt64(table, 0) : BitConverter.ToInt32(table, 0);
                // Rejects a count that would run past the copied table.
                if (count <= 0 || body + count * entry > table.Length) return holders;
                Func<int, long> word = delegate (int o) { return ps == 8 ? BitConverter.ToInt64(table, o) : BitConverter.ToInt32(table, o); };
                long gameObj = 0;
                bool foundGame = false;
                for (long i = 0; i < count; i++)
                {
                    int o = body + (int)(i * entry);
                    // Our own entry is matched by our PID and the handle value OpenProcess
                    // returned.
                    if (word(o + ps) == self && word(o + 2 * ps) == game.ToInt64()) { gameObj = word(o); foundGame = true; break; }
                }
                if (!foundGame) return holders;
                if (gameObj == 0) { status = "hidden"; return holders; }   // object address of our own handle is not exposed
                status = "ok";
                var procs = new Dictionary<int, uint>();
                for (long i = 0; i < count; i++)
                {
                    int o = body + (int)(i * entry);
                    if (word(o) != gameObj) continue;
                    long pid = word(o + ps);
                    uint access = BitConverter.ToUInt32(table, o + 3 * ps);
                    // Access 0x1010 shares bit 0x10 with HandleRights and is kept; 0x1000 shares
                    // no bit and is skipped.
                    if (pid == self || pid == gamePid || pid <= 4 || (access & HandleRights) == 0) continue;
                    uint cur;
                    procs.TryGetValue((int)pid, out cur);
                    // Rights from several handles of one process are OR-ed into a single value.
                    procs[(int)pid] = cur | access;
                }
                // Tool-class holders only: drop the launcher and anything under %WINDIR%.
                string win = "", selfPath = "";
                try { win = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\"; } catch { }
                try { selfPath = Process.GetCurrentProcess().MainModule.FileName; } catch { }
                // Ordered by PID so the 20-holder cap keeps a stable subset.
                foreach (var kv in procs.OrderBy(x => x.Key))
                {
                    if (holders.Count >= MaxHandleHolders) break;
                    string imagePath = ImagePath(kv.Key) ?? "";
                    if (imagePath.Length > 0 && win.Length > 1 && imagePath.StartsWith(win, StringComparison.OrdinalIgnoreCase)) continue;
                    if (imagePath.Length > 0 && string.Equals(imagePath, selfPath, StringComparison.OrdinalIgnoreCase)) continue;
                    var h = new Dictionary<string, object>();
                    string name = "";
                    try { using (var p = Process.GetProcessById(kv.Key)) name = p.ProcessName; }
                    catch { }
                    if (name.Length == 0 && imagePath.Length > 0) name = Path.GetFileNameWithoutExtension(imagePath);
                    // A holder whose name can't be determined is dropped.
                    if (name.Length == 0) continue;
                    h["name"] = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name : name + ".exe";
                    h["access"] = (long)kv.Value;
                    if (imagePath.Length > 0)
                    {
                        var exe = Holder(imagePath);
                        // Only holders whose image is cached as Microsoft-signed are skipped here;
                        // holders with no readable path are kept.
                        if (exe != null && exe.Microsoft) continue;   // Microsoft-signed holders are skipped
                        h["path"] = ShortPath(imagePath);
                        if (exe != null && exe.Signer.Length > 0) { h["signer"] = exe.Signer; h["sigOk"] = exe.Trust == 0; }
                    }
                    holders.Add(h);
                }
            }
            catch { }
            finally { if (game != IntPtr.Zero) { try { CloseHandle(game); } catch { } } }
            return holders;
        }

        // Grows the buffer on demand: a machine with many handles would otherwise
        // overflow a fixed guess and lose the whole scan.
        static byte[] HandleTable()
        {
            // Starts at 4 MiB and makes at most six attempts.
            int size = 4 * 1024 * 1024;
            for (int tries = 0; tries < 6; tries++)
            {
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    int needed;
                    int rc = NtQuerySystemInformation(SystemExtendedHandleInformation, buf, size, out needed);
                    if (rc == 0)
                    {
                        // Copies only the bytes the returned count covers: the header plus count
                        // entries.
                        long n = 2L * IntPtr.Size + Marshal.ReadIntPtr(buf).ToInt64() * (3L * IntPtr.Size + 16);
                        // Returns null if that computed size is not positive or is larger than the
                        // buffer.
                        if (n <= 0 || n > size) return null;
                        var table = new byte[n];
                        Marshal.Copy(buf, table, 0, (int)n);
                        return table;
                    }
                    if (rc != STATUS_INFO_LENGTH_MISMATCH || size >= MaxHandleBuffer) return null;
                    // The next size is double the current one or the reported need plus 1 MiB,
                    // whichever is larger, capped at 64 MiB; 4 MiB with 9 MiB needed becomes 10
                    // MiB.
                    size = (int)Math.Min(MaxHandleBuffer, Math.Max((long)size * 2, (long)needed + (1L << 20)));
                }
                catch { return null; }
                finally { Marshal.FreeHGlobal(buf); }
            }
            return null;
        }

        /// <summary>
        /// Reads the filter driver's service key and its Parameters values; returns null when the
        /// service key is absent or can't be opened. active and inverse appear only when stored as
        /// DWORDs; hidden device paths are reported as a count plus the first four, each cut to 100
        /// characters, and allowed applications as up to 20 shortened paths.
        /// </summary>
        static Dictionary<string, object> HidHideState()
        {
            try
            {
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HidHide"))
                {
                    if (hk == null) return null;
                    var o = new Dictionary<string, object>();
                    o["installed"] = true;
                    try
                    {
                        using (var p = hk.OpenSubKey("Parameters"))
                        {
                            if (p == null) return o;
                            object active = p.GetValue("Active");
                            if (active is int) o["active"] = (int)active;
                            object inverse = p.GetValue("WhitelistedInverse");
                            if (inverse is int) o["inverse"] = (int)inverse;
                            var hidden = p.GetValue("BlacklistedDeviceInstancePaths") as string[];
                            if (hidden != null)
                            {
                                var clean = hidden.Where(x => !string.IsNullOrEmpty(x)).ToList();
                                o["hidden"] = clean.Count;
                                o["hiddenIds"] = clean.Take(4).Select(x => x.Length > 100 ? x.Substring(0, 100) : x).ToList();
                            }
                            var apps = p.GetValue("WhitelistedFullImageNames") as string[];
                            if (apps != null)
                            {
                                o["apps"] = apps.Where(x => !string.IsNullOrEmpty(x)).Take(MaxHandleHolders).Select(ShortPath).ToList();
                            }
                        }
                    }
                    catch { o["unreadable"] = true; }
                    return o;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Enumerates present devices under the USB enumerator, up to 4000, listing each as
        /// "hardware ID | name", deduplicated and capped at MaxTitles. A device whose parent
        /// instance ID starts with ROOT\ is also listed in pads, marked when that parent is one of
        /// the bus instances VirtualBuses added to vigemBuses; pads are capped at MaxHandleHolders.
        /// </summary>
        static void UsbScan(HashSet<string> vigemBuses, out List<string> devices, out List<string> pads)
        {
            devices = new List<string>();
            pads = new List<string>();
            IntPtr set = IntPtr.Zero;
            try
            {
                set = SetupDiGetClassDevs(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
                // Both zero and INVALID_HANDLE_VALUE count as failure.
                if (set == IntPtr.Zero || set == new IntPtr(-1)) return;
                SP_DEVINFO_DATA d = new SP_DEVINFO_DATA();
                d.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (uint i = 0; i < 4000 && SetupDiEnumDeviceInfo(set, i, ref d); i++)
                {
                    try
                    {
                        string hardware = DevProp(set, ref d, SPDRP_HARDWAREID);
                        string name = DevProp(set, ref d, SPDRP_FRIENDLYNAME);
                        if (name.Length == 0) name = DevProp(set, ref d, SPDRP_DEVICEDESC);
                        // With both properties missing, id is just "|", which the length check
                        // below rejects.
                        string id = (hardware + " | " + name).Trim();
                        if (id.Length > 2 && seen.Add(id) && devices.Count < MaxTitles) devices.Add(id);
                        string parent = ParentId(d.DevInst);
                        if (parent.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) && pads.Count < MaxHandleHolders)
                            pads.Add(id + " | parent " + parent + (vigemBuses.Contains(parent) ? " (ViGEmBus)" : ""));
                    }
                    catch { }
                }
            }
            catch { }
            finally { if (set != IntPtr.Zero && set != new IntPtr(-1)) { try { SetupDiDestroyDeviceInfoList(set); } catch { } } }
        }

        // Root-enumerated virtual-input devices. The instance IDs go in the clear:
        // they identify driver *instances* (GUID-style suffixes, no personal data)
        // and are what proves whether a virtual pad actually feeds a game.
        static List<string> VirtualBuses(HashSet<string> vigem)
        {
            // Stops after 2000 devices or MaxHandleHolders matches.
            var found = new List<string>();
            IntPtr set = IntPtr.Zero;
            try
            {
                set = SetupDiGetClassDevs(IntPtr.Zero, "ROOT", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
                if (set == IntPtr.Zero || set == new IntPtr(-1)) return found;
                SP_DEVINFO_DATA d = new SP_DEVINFO_DATA();
                d.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                for (uint i = 0; i < 2000 && SetupDiEnumDeviceInfo(set, i, ref d) && found.Count < MaxHandleHolders; i++)
                {
                    try
                    {
                        string hardware = DevProp(set, ref d, SPDRP_HARDWAREID);
                        string name = DevProp(set, ref d, SPDRP_FRIENDLYNAME);
                        if (name.Length == 0) name = DevProp(set, ref d, SPDRP_DEVICEDESC);
                        // Lower-cased so the lowercase keywords match regardless of case.
                        string probe = (hardware + " " + name).ToLowerInvariant();
                        string tag = null;
                        foreach (var w in VirtualBusWords)
                            if (probe.Contains(w[0])) { tag = w[1]; break; }
                        if (tag == null) continue;
                        string id = InstanceId(set, ref d);
                        // Bus instance IDs are collected for UsbScan, which therefore has to run
                        // after this method.
                        if (tag == "ViGEmBus" && id.Length > 0) vigem.Add(id);
                        found.Add(tag + ": " + id + " | " + name + " | " + hardware);
                    }
                    catch { }
                }
            }
            catch { }
            finally { if (set != IntPtr.Zero && set != new IntPtr(-1)) { try { SetupDiDestroyDeviceInfoList(set); } catch { } } }
            return found;
        }

        /// <summary>
        /// Reads one string property into a zeroed 1024-byte buffer and returns the text up to the
        /// first NUL; for a multi-string property such as the hardware ID list, that is only the
        /// first string. Any failure, including a value larger than the buffer, returns an empty
        /// string.
        /// </summary>
        static string DevProp(IntPtr h, ref SP_DEVINFO_DATA data, uint prop)
        {
            uint type, required;
            byte[] buf = new byte[1024];
            if (!SetupDiGetDeviceRegistryProperty(h, ref data, prop, out type, buf, (uint)buf.Length, out required)) return "";
            string s = Encoding.Unicode.GetString(buf);
            int nul = s.IndexOf('\0');
            return nul < 0 ? s : s.Substring(0, nul);
        }

        /// <summary>
        /// Empty string when the ID can't be read or doesn't fit the 512-character buffer.
        /// </summary>
        static string InstanceId(IntPtr h, ref SP_DEVINFO_DATA data)
        {
            var sb = new StringBuilder(512);
            int required;
            return SetupDiGetDeviceInstanceId(h, ref data, sb, sb.Capacity, out required) ? sb.ToString() : "";
        }

        /// <summary>
        /// Device instance ID of the parent device node, or an empty string on any failure.
        /// </summary>
        static string ParentId(uint devInst)
        {
            try
            {
                uint parent;
                if (CM_Get_Parent(out parent, devInst, 0) != 0) return "";
                var sb = new StringBuilder(512);
                return CM_Get_Device_ID(parent, sb, sb.Capacity, 0) == 0 ? sb.ToString() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Runs WinVerifyTrust with the generic Authenticode action on one file and returns its raw
        /// result: 0 means the signature verified, any other value means it didn't, and an
        /// exception gives -1. The verify call is followed by a close call on the same data so the
        /// provider can release its state.
        /// </summary>
        static int WinTrust(string path)
        {
            var fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = path;
            IntPtr fiPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            bool fiWritten = false;
            try
            {
                Marshal.StructureToPtr(fi, fiPtr, false);
                fiWritten = true;
                var data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = fiPtr;
                data.dwStateAction = WTD_STATEACTION_VERIFY;
                // Revocation checking is off and URL retrieval is limited to the cache, so
                // verification makes no network fetches.
                data.dwProvFlags = WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL;
                var action = WintrustActionGenericVerifyV2;
                // A window handle of -1 tells WinVerifyTrust there is no interactive user, so no
                // UI is shown.
                int verdict = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                try { WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
                catch { }
                return verdict;
            }
            catch { return -1; }
            finally
            {
                // DestroyStructure frees the path string StructureToPtr allocated;
                // FreeHGlobal alone would leak it.
                if (fiWritten) { try { Marshal.DestroyStructure(fiPtr, typeof(WINTRUST_FILE_INFO)); } catch { } }
                Marshal.FreeHGlobal(fiPtr);
            }
        }
        /// <summary>
        /// Looks up or builds the cached ExeInfo for a handle holder the same way ProcessDetails
        /// does, then, for a signed file, runs WinVerifyTrust once and stores the outcome in Trust
        /// (0 verified, 1 not). Returns null if the file doesn't exist or anything throws.
        /// </summary>
        static Guard.ExeInfo Holder(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return null;
                string key = path + "|" + info.Length.ToString(CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
                ExeInfo ex;
                lock (Lock) { Exes.TryGetValue(key, out ex); }
                if (ex == null)
                {
                    ex = Describe(path, info.Length);
                    lock (Lock)
                    {
                        if (Exes.Count >= MaxExeCache) Exes.Clear();
                        Exes[key] = ex;
                    }
                }
                if (ex.Signed && ex.Trust < 0) ex.Trust = WinTrust(path) == 0 ? 0 : 1;
                return ex;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns an empty string if the profile folder can't be read, which turns off the masking
        /// in ShortPath.
        /// </summary>
        static string SafeProfile()
        {
            try { return (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? "").TrimEnd('\\'); }
            catch { return ""; }
        }

        /// <summary>
        /// Replaces the user-profile prefix with %USERPROFILE% and cuts the result to 300
        /// characters.
        /// </summary>
        static string ShortPath(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            try
            {
                // A profile of three characters or fewer, such as a bare drive root, would match
                // too much, so masking is skipped.
                if (Profile.Length > 3)
                {
                    if (p.StartsWith(Profile + "\\", StringComparison.OrdinalIgnoreCase))
                        p = "%USERPROFILE%" + p.Substring(Profile.Length);
                    else if (Profile[1] == ':' && p.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
                    {
                        string marker = Profile.Substring(2) + "\\";
                        int i = p.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                        if (i >= 0) p = "%USERPROFILE%" + p.Substring(i + marker.Length - 1);
                    }
                }
            }
            catch { }
            return p.Length > 300 ? p.Substring(0, 300) : p;
        }

        /// <summary>
        /// Drops control characters, keeps at most 160 characters, then trims whitespace; null or
        /// empty input gives an empty string.
        /// </summary>
        static string Clip(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(Math.Min(s.Length, 160));
            foreach (char c in s)
            {
                if (sb.Length >= 160) break;
                if (c >= ' ') sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns the first CN= component of a distinguished name with surrounding quotes removed,
        /// or the whole subject when there is none.
        /// </summary>
        static string CommonName(string subject)
        {
            foreach (var part in subject.Split(','))
            {
                var x = part.Trim();
                if (x.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return x.Substring(3).Trim('"');
            }
            return subject;
        }
    }
}
