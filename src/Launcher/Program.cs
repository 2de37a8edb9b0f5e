/*
 * Main parses the arguments, builds the install layout and log, then either uninstalls or runs the
 * launcher window while holding a per-session mutex. When the window ends with Relaunch, Main
 * starts the launcher exe at the install root with the same arguments plus --relaunched, quoted by
 * CommandLine. Shell manages the shortcuts and the per-user uninstall entry, and Uninstall removes
 * these along with the game files, cache and state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Text;
using System.Windows.Forms;

namespace Lunar.Launcher {
    // ---------------------------------------------------------------- UI

    internal static class Program {
        private const string Title = "Lunar Protocol";

        [STAThread]
        private static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Options options;
            // Bad arguments give exit code 2, apart from a failed run's 1. Nothing is logged
            // because the layout is not known yet.
            try { options = Options.Parse(args); }
            catch (ArgumentException e) {
                MessageBox.Show(e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 2;
            }

            // An explicit directory wins. Otherwise InstallOf yields this exe's folder only when
            // the exe is LunarProtocol.exe with state.json beside it, and null falls through to
            // Layout's per-user default root.
            Layout layout = new Layout(options.Dir ?? Layout.InstallOf(Application.ExecutablePath));
            Log log = new Log(layout.LogFile);
            log.Write("start " + string.Join(" ", args) + " (" + Application.ExecutablePath + ")");

            // Uninstall runs before the mutex is taken, so it relies on the game exe being free
            // rather than on no launcher being open.
            if (options.Uninstall) return Uninstall(layout, log);

            // Only one installer at a time. When we are relaunching for an update, wait while the
            // old one is still on its way out.
            LauncherForm form;
            using (Mutex mutex = new Mutex(false, @"Local\LunarProtocolLauncher")) {
                // A normal start gives up at once if the mutex is held. A relaunch waits up to 20
                // s for the exiting instance to release it.
                if (!Acquire(mutex, options.Relaunched ? 20000 : 0)) {
                    log.Write("another launcher is running");
                    return 0;
                }

                try {
                    form = new LauncherForm(options, layout, log);
                    Application.Run(form);
                } finally {
                    // This is released before the relaunch below starts, so the new process's wait
                    // in Acquire can succeed.
                    mutex.ReleaseMutex();
                }
            }

            try {
                if (form.Result == LauncherForm.End.Relaunch) {
                    // With Own holding --dir X and Game holding -windowed, the list becomes --dir
                    // X --relaunched -- -windowed. The -- separator is added only when there are
                    // game arguments.
                    List<string> relaunch = new List<string>(options.Own);
                    relaunch.Add("--relaunched");
                    if (options.Game.Count > 0) relaunch.Add("--");
                    relaunch.AddRange(options.Game);
                    // This starts the launcher at the install root, which need not be the running
                    // image.
                    Process.Start(new ProcessStartInfo(layout.Launcher, CommandLine(relaunch)) {
                        UseShellExecute = false,
                        WorkingDirectory = layout.Root
                    });
                }
            } catch (Exception e) {
                log.Write("start: " + e);
                MessageBox.Show("Lunar Protocol did not start: " + e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            return form.Result == LauncherForm.End.Failed ? 1 : 0;
        }

        // A second instance sees a locked mutex until the first one is gone.
        private static bool Acquire(Mutex m, int ms) {
            // WaitOne(0) tests without blocking. An abandoned mutex means the previous owner
            // exited holding it, but the wait still grants ownership, so it counts as acquired.
            try { return m.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }

        // The quoting Windows uses for a command line to argv.
        internal static string CommandLine(IEnumerable<string> args) {
            StringBuilder s = new StringBuilder();
            foreach (string a in args) {
                if (s.Length > 0) s.Append(' ');
                // Arguments with no space, tab or quote go out bare. An empty argument fails the
                // length test and becomes "", so it is not dropped.
                if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) {
                    s.Append(a);
                    continue;
                }
                s.Append('"');
                // Backslashes are counted, not copied, because their meaning depends on what
                // follows. Before a quote they are doubled and one more escapes the quote, so say
                // "hi" becomes "say \"hi\"".
                int slashes = 0;
                foreach (char c in a) {
                    if (c == '\\') { slashes++; continue; }
                    if (c == '"') s.Append('\\', slashes * 2 + 1).Append('"');
                    else { s.Append('\\', slashes); s.Append(c); }
                    slashes = 0;
                }
                // Trailing backslashes are doubled so they do not escape the closing quote: C:\My
                // Dir\ becomes "C:\My Dir\\".
                s.Append('\\', slashes * 2).Append('"');
            }
            return s.ToString();
        }

        // "Apps & features" lands here. Taking the game away keeps the account and the
        // settings, so coming back is a download away.
        private static int Uninstall(Layout l, Log log) {
            if (MessageBox.Show("Remove Lunar Protocol from this PC?\n\nYour settings and saved logins stay.",
                    Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;

            // GameFree tries an exclusive read-write open of the game exe. If that fails, nothing
            // is removed.
            if (!l.GameFree()) {
                MessageBox.Show("Lunar Protocol is running: close it, then try again.", Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            try {
                // Both calls swallow their own errors, so a shortcut or registry failure does not
                // stop the file removal.
                Shell.RemoveShortcuts();
                Shell.Unregister();
                // A file that cannot be deleted throws to the catch below, and whatever was
                // removed before it stays removed.
                foreach (string dir in new string[] { l.GameDir, l.Cache })
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                foreach (string f in new string[] { l.StateFile, l.ManifestFile, l.LogFile, l.Launcher + ".new" })
                    if (File.Exists(f)) File.Delete(f);
                // Each match is deleted on its own with failures ignored, so one locked copy does
                // not abort removal.
                foreach (string f in Directory.GetFiles(l.Root, "LunarProtocol.old-*.exe"))
                    try { File.Delete(f); } catch (Exception) { }

                MessageBox.Show("Lunar Protocol was removed.", Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Take ourselves too, once this process has let go of the file.
                string script = string.Format("/c ping -n 3 127.0.0.1 >nul & del /f /q \"{0}\" & rmdir \"{1}\"",
                    l.Launcher, l.Root);
                Process.Start(new ProcessStartInfo("cmd.exe", script) {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
                });
                return 0;
            } catch (Exception e) {
                log.Write("uninstall: " + e);
                MessageBox.Show("Lunar Protocol could not be removed completely: " + e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }

    // ------------------------------------------------------ desktop things

    // Everything here is best effort: a machine where COM or the registry say no must still play.
    internal static class Shell {
        private const string Name = "Lunar Protocol";
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LunarProtocol";

        private static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk"); } }
        private static string StartMenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk"); } }

        public static void CreateShortcuts(Layout l) {
            Shortcut(DesktopLink, l);
            Shortcut(StartMenuLink, l);
        }

        /// <summary>
        /// Each link is deleted independently and failures are ignored. CreateShortcuts, by
        /// contrast, lets COM errors from Shortcut reach its caller.
        /// </summary>
        public static void RemoveShortcuts() {
            foreach (string p in new string[] { DesktopLink, StartMenuLink })
                try { if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
        }

        // Late bound, so the launcher carries no reference assembly to build against.
        private static void Shortcut(string path, Layout l) {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try {
                object link = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
                try {
                    Type lt = link.GetType();
                    lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { l.Launcher });
                    lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { l.Root });
                    lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { "Play Lunar Protocol" });
                    lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, link, new object[] { l.Launcher + ",0" });
                    lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
                } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); }
            } finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        }

        public static void Register(Layout l, string version, long size) {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", Name);
                k.SetValue("Publisher", Name);
                k.SetValue("DisplayIcon", l.Launcher);
                k.SetValue("InstallLocation", l.Root);
                k.SetValue("UninstallString", "\"" + l.Launcher + "\" --uninstall");
                k.SetValue("URLInfoAbout", "https://game-studio.example/");
                // NoModify and NoRepair hide those buttons in the Windows uninstall list, leaving
                // only Uninstall, which runs UninstallString.
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                if (version != null) k.SetValue("DisplayVersion", version);
                // EstimatedSize is in kilobytes, so 3,221,225,472 bytes is stored as 3,145,728.
                if (size > 0) k.SetValue("EstimatedSize", (int) (size / 1024), Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        public static void SetVersion(string version, long size) {
            // The key is opened writable but never created, so with no entry registered this does
            // nothing.
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey, true)) {
                if (k == null) return;
                k.SetValue("DisplayVersion", version);
                k.SetValue("EstimatedSize", (int) (size / 1024), Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        public static void Unregister() {
            // Passing false makes a missing key not an error, and any other failure is ignored.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch (Exception) { }
        }
    }

    internal sealed class LauncherException : Exception {
        public LauncherException(string message) : base(message) { }
    }
}
