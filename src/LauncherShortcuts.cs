using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Brush=System.Windows.Media.Brush;
using Brushes=System.Windows.Media.Brushes;
using Button=System.Windows.Controls.Button;
using Clipboard=System.Windows.Clipboard;
using ColorConverter=System.Windows.Media.ColorConverter;
using DragEventArgs=System.Windows.DragEventArgs;
using FontFamily=System.Windows.Media.FontFamily;
using HorizontalAlignment=System.Windows.HorizontalAlignment;
using ItemsControl=System.Windows.Controls.ItemsControl;
using KeyEventArgs=System.Windows.Input.KeyEventArgs;
using Label=System.Windows.Controls.Label;
using Matrix=System.Windows.Media.Matrix;
using MessageBox=System.Windows.MessageBox;
using Orientation=System.Windows.Controls.Orientation;
using Path=System.IO.Path;
using Point=System.Windows.Point;
using Rectangle=System.Windows.Shapes.Rectangle;
using Size=System.Windows.Size;
using TextBox=System.Windows.Controls.TextBox;
using Thickness=System.Windows.Thickness;
using VerticalAlignment=System.Windows.VerticalAlignment;

namespace FENDANIX
{
    // Puts a shortcut to the launcher on the Desktop and in the Start menu, under a name that says what it launches
    public static partial class LauncherShortcuts
    {
        /// <summary>Name of the shortcut to this launcher on the Desktop and in the Start menu</summary>
        public const string Name = "TB Hub.lnk";

        // What the launcher's shortcut was called before: removed when TB Hub's is put in the same folder
        public const string OldName = "FENDANIX Launcher.lnk";

        // Tell Explorer a shortcut changed on disk, so it redraws its icon without a restart
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern void SHChangeNotify(uint eventId, uint flags, string item1, IntPtr item2);

        /// <summary>Puts a shortcut to the running launcher on the Desktop and in the Start menu, and keeps it pointing at the current executable.
        /// `--shot` and the data override skip it so a screenshot pass does not dirty the user's shortcut</summary>
        public static void Ensure(string[] args)
        {
            // A test data folder or a screenshot run leaves the real shortcuts alone.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIX_LAUNCHER_DATA")) || Array.IndexOf(args, "--shot") >= 0) return;
            var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // This is a three-part version such as 2.4.1, so a change in the fourth part alone
            // does not force a rewrite.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            // A version that has not yet written its shortcuts rewrites them once, even when they already point here
            var stale = Config.Get("shortcut_icon_version", "") != version;
            // This stays true only if every folder resolved and its shortcut was written.
            // Otherwise the version is not recorded, and the next start tries again.
            var made = true;
            foreach (var folder in new[] {Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs})
            {
                try
                {
                    var directory = Environment.GetFolderPath(folder);
                    // A Desktop or Programs folder that does not resolve is skipped, but the shortcut is not yet there to vouch for
                    if (string.IsNullOrEmpty(directory)) { made = false; continue; }
                    EnsureLink(directory, exe, stale);
                }
                catch (Exception)
                {
                    made = false;
                }
            }

            // Recording the version here makes the forced rewrite happen once per version.
            if (made) Config.Set("shortcut_icon_version", version);
        }
        /// <summary>Creates the launcher's shortcut in a folder, unless it is already there pointed at the launcher</summary>
        public static void EnsureLink(string directory, string executable, bool refreshIcon = false)
        {
            var exe = Path.GetFullPath(executable);
            if (!File.Exists(exe)) throw new FileNotFoundException("Launcher not found.", exe);
            Directory.CreateDirectory(directory);
            // The shortcut under the old name is removed before the new one is written, so one
            // folder never holds both.
            RemoveOld(directory, exe);
            var link = Path.Combine(directory, Name);
            var shell = new ShellLink();
            try
            {
                var s = (IShellLinkW)shell;
                var file = (System.Runtime.InteropServices.ComTypes.IPersistFile)shell;
                if (File.Exists(link))
                {
                    try
                    {
                        // An existing file is read first so that a shortcut that is already
                        // correct is not rewritten and Explorer is not told of a change.
                        file.Load(link, 0 /* STGM_READ */);
                        // Each buffer holds 32768 characters, enough for the longest
                        // extended-length path Windows allows.
                        var path = new StringBuilder(32768);
                        var args = new StringBuilder(32768);
                        var work = new StringBuilder(32768);
                        var icon = new StringBuilder(32768);
                        // SLGP_RAWPATH returns the stored target without expanding environment
                        // variables, so a shortcut stored with variables does not match and is
                        // rewritten.
                        s.GetPath(path, path.Capacity, IntPtr.Zero, 4 /* SLGP_RAWPATH */);
                        s.GetArguments(args, args.Capacity);
                        s.GetWorkingDirectory(work, work.Capacity);
                        s.GetIconLocation(icon, icon.Capacity, out var iconIndex);
                        // Already the shortcut it would write: leave it as it is
                        if (!refreshIcon && string.Equals(path.ToString(), exe, StringComparison.OrdinalIgnoreCase) && args.Length == 0 &&
                            string.Equals(work.ToString(), Path.GetDirectoryName(exe), StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(icon.ToString(), exe, StringComparison.OrdinalIgnoreCase) && iconIndex == 0) return;
                    }
                    catch (COMException) { /* not a shortcut it can read: replace it below */ }
                }

                // This is reached for a missing link, an unreadable one, a stale one, or a forced
                // refresh. Saving overwrites whatever file is there.
                s.SetPath(exe);
                s.SetArguments("");
                s.SetWorkingDirectory(Path.GetDirectoryName(exe));
                s.SetDescription("TB Hub: FENDANIX and TB22");
                s.SetIconLocation(exe, 0);
                s.SetShowCmd(1 /* SW_SHOWNORMAL */);
                file.Save(link, true);
                // Without this notification Explorer can keep showing the old icon for a shortcut
                // it has cached.
                SHChangeNotify(0x00002000 /* SHCNE_UPDATEITEM */, 0x0005 /* SHCNF_PATHW */, link, IntPtr.Zero);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>Deletes the launcher's shortcuts in the given folders, or on the Desktop and in the Start menu when none are given</summary>
        public static void RemoveAll(string exe, params string[] folders)
        {
            if (folders.Length == 0)
            {
                // A test of the launcher is not an install: the live shortcuts are the user's, not the test's to delete
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FENDANIX_LAUNCHER_DATA"))) return;
                // A folder that cannot be resolved becomes an empty string and is skipped below
                // instead of stopping the removal.
                folders = new[]{Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs}.Select(f =>
                {
                    try { return Environment.GetFolderPath(f); } catch { return ""; }
                }).ToArray();
            }

            foreach (var directory in folders)
            {
                if (string.IsNullOrEmpty(directory)) continue;
                // The shortcut it is called, and the one it was called before: whichever of the two points at this executable goes
                foreach (var name in new[] {Name, OldName}) RemoveIfOurs(Path.Combine(directory, name), exe);
            }
        }

        static void RemoveOld(string directory, string exe) => RemoveIfOurs(Path.Combine(directory, OldName), exe);

        static void RemoveIfOurs(string link, string exe)
        {
            // A file that cannot be loaded as a shortcut returns before deletion, so only a
            // shortcut whose target matches is ever removed.
            if (!File.Exists(link)) return;
            var shell = new ShellLink();
            var target = "";
            try
            {
                var file = (System.Runtime.InteropServices.ComTypes.IPersistFile)shell;
                // The COM object is released in the finally block even on the early return.
                file.Load(link, 0 /* STGM_READ */);
                var path = new StringBuilder(32768);
                ((IShellLinkW)shell).GetPath(path, path.Capacity, IntPtr.Zero, 4 /* SLGP_RAWPATH */);
                target = path.ToString();
            }
            catch (COMException) { return; }
            finally { Marshal.FinalReleaseComObject(shell); }
            // A shortcut to this executable, or to the launcher under its old file name
            if (string.Equals(target, exe, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileName(target), "TB21Launcher.exe", StringComparison.OrdinalIgnoreCase))
            {
                // Deletion is best effort. A locked or protected file is left in place without an
                // error.
                try
                {
                    File.Delete(link);
                    SHChangeNotify(0x00000004 /* SHCNE_DELETE */, 0x0005 /* SHCNF_PATHW */, link, IntPtr.Zero);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        // The shell's link object; it is used through IShellLinkW and IPersistFile
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        class ShellLink { }

        // The methods of IShellLinkW in their declared order, up to SetPath
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellLinkW
        {
            /// <summary>
            /// COM calls these methods by their position in the vtable, so their order must match
            /// the native interface exactly. Methods may be added only after SetPath, and none may
            /// be removed or reordered.
            /// </summary>
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, IntPtr findData, uint flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string text);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int command);
            void SetShowCmd(int command);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
            void Resolve(IntPtr window, uint flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
        }
    }
}
