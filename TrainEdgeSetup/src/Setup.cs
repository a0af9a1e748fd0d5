/*
 * Installs and uninstalls a game launcher from resources embedded in this executable, driven
 * either by command-line switches or by a SetupForm window. Main sends /uninstall to Uninstall, /S
 * to a silent Install, and otherwise runs the form; the other public members are left for other
 * code to call. Install writes the launcher, its ini, a licence file and a copy of this executable
 * as uninstall.exe, unpacks game.zip when it is embedded, then creates shortcuts and a per-user
 * uninstall registry entry. Uninstall runs in two passes: the installed copy relaunches itself
 * from the temp folder, and that copy removes shortcuts, the registry entry and files, then
 * schedules its own deletion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TrainEdgeSetup
{
    static class Setup
    {
        /// <summary>
        /// Used as the shortcut file names, the Start Menu folder name, the registry DisplayName
        /// and every message box title.
        /// </summary>
        public const string AppName = "Pociąg na krawędzi";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER, so writing and deleting this entry needs no elevation.
        /// </summary>
        public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TrainEdgeLauncher";
        public const string LauncherExe = "TrainEdgeLauncher.exe";
        /// <summary>
        /// The same name is used to add and to delete rules, so deleting by this name removes every
        /// rule added by AddFirewallRule.
        /// </summary>
        public const string FwRule = "Pociag na krawedzi (TrainEdge)";

        public static readonly Color Brass = Color.FromArgb(221, 172, 92);
        public static readonly Color Back = Color.FromArgb(18, 14, 10);
        public static readonly Color Cream = Color.FromArgb(240, 228, 204);

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        /// <summary>
        /// Per-user folder under LocalApplicationData, which matches the per-user registry entry so
        /// a default install needs no administrator rights.
        /// </summary>
        public static string DefaultDir
        {
            get
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(local, "Programs", "PociagNaKrawedzi");
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // The P/Invoke can throw if the entry point is unavailable; failure only leaves the
            // default DPI scaling.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Matched anywhere in the arguments and case-insensitively; the flag is also passed to
            // Uninstall, so /S makes both modes silent.
            bool silent = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
            if (args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
                return Uninstall(args, silent);

            if (silent)
            {
                string dir = DefaultDir;
                // Takes the rest of the argument and strips quotes, e.g. /D="C:\Games\TE" gives
                // C:\Games\TE; a path with spaces must be quoted so it stays one argument.
                string d = args.FirstOrDefault(a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase));
                if (d != null) dir = d.Substring(3).Trim('"');
                // A silent install always creates both shortcuts and discards progress messages;
                // any exception becomes exit code 1 with its message on stderr.
                try { Install(dir, true, true, s => { }); return 0; }
                catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
            }
            Application.Run(new SetupForm());
            return 0;
        }

        /// <summary>
        /// True only when game.zip is embedded; the stream is opened just to test that it exists
        /// and is disposed at once.
        /// </summary>
        public static bool IsFull
        {
            get
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("game.zip"))
                    return s != null;
            }
        }

        public static string GameExe(string dir)
        {
            // GetFullPath resolves a relative dir against the current directory, giving the same
            // absolute form that Install stores.
            return Path.Combine(Path.GetFullPath(dir), "Game", "TrainEdge.exe");
        }

        static void ExtractGame(string dir, Action<string> log)
        {
            string target = Path.Combine(dir, "Game");
            // Running game processes are killed first so their files can be overwritten; each gets
            // up to 3 seconds to exit, and failures are ignored.
            foreach (Process p in Process.GetProcessesByName("TrainEdge"))
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("game.zip"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                int done = 0, total = zip.Entries.Count;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    done++;
                    // Each entry is resolved to a full path and skipped unless it lies inside the
                    // Game folder; the appended separator stops a sibling such as GameX from
                    // passing the prefix test, and an entry like ../x.dll resolves outside and is
                    // skipped.
                    string p = Path.GetFullPath(Path.Combine(target, e.FullName));
                    if (!p.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                    // Entry names ending in a slash are directory entries and only create the
                    // folder.
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(p);
                        continue;
                    }
                    // Parent folders are created here because an archive need not list directory
                    // entries before their files.
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    using (Stream inS = e.Open())
                    using (FileStream outS = File.Create(p))
                        inS.CopyTo(outS, 1 << 20);
                    // Reports on every tenth entry and on the last one, with integer percent: for
                    // 25 entries it logs 40% at 10, 80% at 20 and 100% at 25. With no entries the
                    // loop never runs, so no division by zero occurs.
                    if (done % 10 == 0 || done == total)
                        log("Rozpakowywanie gry: " + (done * 100 / total) + "% (" + done + "/" + total + ")");
                }
            }
        }

        static byte[] Res(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // Returns null when no resource has this name; callers test for null before using
                // the bytes.
                if (s == null) return null;
                byte[] buf = new byte[s.Length];
                int read = 0;
                // Read may return fewer bytes than asked, so it loops until the buffer, sized from
                // the stream length, is full or the stream ends.
                while (read < buf.Length)
                {
                    int r = s.Read(buf, read, buf.Length - read);
                    if (r <= 0) break;
                    read += r;
                }
                return buf;
            }
        }

        public static Image ResImage(string name)
        {
            byte[] b = Res(name);
            // The MemoryStream is left open because Image.FromStream needs its stream for the
            // image's whole lifetime.
            return b == null ? null : Image.FromStream(new MemoryStream(b));
        }

        public static void Install(string dir, bool desktop, bool startMenu, Action<string> log)
        {
            // Normalised once so the shortcuts, the uninstall.exe comparison and the registry all
            // hold the same absolute path.
            dir = Path.GetFullPath(dir);
            log("Folder: " + dir);
            Directory.CreateDirectory(dir);

            // A running launcher is killed so its executable can be overwritten on reinstall.
            foreach (Process p in Process.GetProcessesByName("TrainEdgeLauncher"))
                try { p.Kill(); p.WaitForExit(3000); } catch { }

            File.WriteAllBytes(Path.Combine(dir, LauncherExe), Res(LauncherExe));
            string ini = Path.Combine(dir, "launcher.ini");
            // On first install the embedded default ini is written; an existing ini is kept so its
            // settings survive reinstalls.
            if (!File.Exists(ini))
            {
                File.WriteAllBytes(ini, Res("launcher.ini"));
            }
            else
            {
                try
                {
                    string cur = File.ReadAllText(ini);
                    // An existing ini is changed only while a ServerUrl line still contains
                    // SERWER; it then takes the first ServerUrl line of the embedded default that
                    // does not contain SERWER. Any error leaves the file untouched.
                    if (System.Text.RegularExpressions.Regex.IsMatch(cur, @"(?m)^ServerUrl=.*SERWER"))
                    {
                        // Split on newline only; the Trim below removes any trailing carriage
                        // return from each line.
                        string[] defLines = Encoding.UTF8.GetString(Res("launcher.ini"))
                                                      .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string raw in defLines)
                        {
                            string v = raw.Trim();
                            if (v.StartsWith("ServerUrl=") && !v.Contains("SERWER"))
                                cur = System.Text.RegularExpressions.Regex.Replace(cur, @"(?m)^ServerUrl=.*$", v);
                        }
                        File.WriteAllText(ini, cur);
                    }
                }
                catch { }
            }
            byte[] lic = Res("LICENSES.txt");
            if (lic != null) File.WriteAllBytes(Path.Combine(dir, "LICENSES.txt"), lic);

            string selfPath = Assembly.GetExecutingAssembly().Location;
            string uninstExe = Path.Combine(dir, "uninstall.exe");
            // Skips the copy when this process already runs as uninstall.exe in the target folder,
            // where copying onto itself would fail.
            if (!String.Equals(Path.GetFullPath(selfPath), uninstExe, StringComparison.OrdinalIgnoreCase))
                File.Copy(selfPath, uninstExe, true);
            log("Skopiowano launcher.");

            // Without game.zip only the launcher is installed, and the Game folder is left as it
            // is.
            if (IsFull)
                ExtractGame(dir, log);

            string launcher = Path.Combine(dir, LauncherExe);

            if (desktop)
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                         AppName + ".lnk"), launcher, Path.GetDirectoryName(launcher));
            if (startMenu)
            {
                string smDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                Directory.CreateDirectory(smDir);
                Shortcut(Path.Combine(smDir, AppName + ".lnk"), launcher, Path.GetDirectoryName(launcher));
                // The uninstall shortcut passes /uninstall, so it starts the first pass of
                // Uninstall.
                Shortcut(Path.Combine(smDir, "Odinstaluj " + AppName + ".lnk"), uninstExe, dir, "/uninstall");
            }
            log("Utworzono skróty.");

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayIcon", launcher + ",0");
                // The version comes from the launcher file just written; 1.0.0 is used when it has
                // no file version.
                key.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(launcher).FileVersion ?? "1.0.0");
                key.SetValue("Publisher", "TrainEdge");
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + uninstExe + "\" /uninstall");
                // Same command with /S, used for a quiet removal without any message box.
                key.SetValue("QuietUninstallString", "\"" + uninstExe + "\" /uninstall /S");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                key.SetValue("EstimatedSize", 2600000, RegistryValueKind.DWord);
            }
            log("Dodano wpis odinstalowania.");
        }

        // ---- Microsoft Visual C++ 2015-2022 Redistributable (x64) ----

        public static bool VcRedistInstalled()
        {
            // Both 64-bit and 32-bit registry views are checked. The runtime counts only when
            // Installed is 1 and the version is at least 14.40: 14.38 gives false, while 14.40 or
            // 15.0 gives true. A missing key or a read error moves on to the next view.
            foreach (RegistryView v in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, v))
                    using (RegistryKey key = root.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X64"))
                    {
                        if (key != null && Convert.ToInt32(key.GetValue("Installed", 0)) == 1)
                        {
                            int major = Convert.ToInt32(key.GetValue("Major", 0));
                            int minor = Convert.ToInt32(key.GetValue("Minor", 0));
                            if (major > 14 || (major == 14 && minor >= 40)) return true;
                        }
                    }
                }
                catch { }
            }
            return false;
        }

        public static int InstallVcRedist()
        {
            // Returns -1 when no installer is embedded, -2 when it cannot be started (a declined
            // elevation prompt also throws), otherwise the installer's own exit code.
            byte[] b = Res("vc_redist.x64.exe");
            if (b == null) return -1;
            string tmp = Path.Combine(Path.GetTempPath(), "trainedge_vc_redist.x64.exe");
            File.WriteAllBytes(tmp, b);
            try
            {
                // The runas verb with shell execute requests elevation; the temp file is deleted
                // in finally whichever path is taken.
                Process p = Process.Start(new ProcessStartInfo(tmp, "/install /quiet /norestart")
                                          { UseShellExecute = true, Verb = "runas" });
                p.WaitForExit();
                return p.ExitCode;
            }
            catch (Exception) { return -2; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        // ---- firewall rules (admin) ----

        public static bool AddFirewallRule(string dir)
        {
            try
            {
                // Percent signs are doubled because the path goes into a batch file, where a
                // single % would start variable expansion.
                string d = Path.GetFullPath(dir).Replace("%", "%%");
                string tmp = Path.Combine(Path.GetTempPath(), "trainedge_fw.bat");
                // One elevated cmd runs all netsh calls, so a single elevation prompt covers them:
                // old rules of the same name are deleted, then the UDP port rule and rules for
                // both game executable paths are added.
                string bat =
                    "@echo off\r\n" +
                    "netsh advfirewall firewall delete rule name=\"" + FwRule + "\" >nul 2>&1\r\n" +
                    "netsh advfirewall firewall add rule name=\"" + FwRule + "\" dir=in action=allow protocol=UDP localport=7777,7778 profile=any\r\n" +
                    "netsh advfirewall firewall add rule name=\"" + FwRule + "\" dir=in action=allow program=\"" +
                    Path.Combine(d, "Game", "TrainEdge.exe") + "\" enable=yes profile=any\r\n" +
                    "netsh advfirewall firewall add rule name=\"" + FwRule + "\" dir=in action=allow program=\"" +
                    Path.Combine(d, "Game", "TrainEdge", "Binaries", "Win64", "TrainEdge.exe") + "\" enable=yes profile=any\r\n" +
                    "exit /b 0\r\n";
                File.WriteAllText(tmp, bat, Encoding.Default);
                Process p = Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + tmp + "\"\"")
                                          { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
                p.WaitForExit();
                try { File.Delete(tmp); } catch { }
                // The batch ends with exit /b 0, so this returns true whenever the batch ran;
                // false comes from a start failure or a declined prompt.
                return p.ExitCode == 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes every rule named FwRule in one elevated netsh call; failures and a declined
        /// prompt are ignored.
        /// </summary>
        public static void RemoveFirewallRule()
        {
            try
            {
                Process p = Process.Start(new ProcessStartInfo("netsh.exe",
                    "advfirewall firewall delete rule name=\"" + FwRule + "\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
                p.WaitForExit();
            }
            catch (Exception) { }
        }

        static void Shortcut(string lnk, string target, string workDir, string args = "")
        {
            // Uses the WScript.Shell COM object through late binding, so no interop assembly is
            // needed.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            try
            {
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type ty = sc.GetType();
                ty.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
                ty.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
                ty.InvokeMember("Arguments", BindingFlags.SetProperty, null, sc, new object[] { args });
                // The icon is the first icon of the target file.
                ty.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                ty.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { AppName });
                ty.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
                Marshal.FinalReleaseComObject(sc);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        static int Uninstall(string[] args, bool silent)
        {
            string self = Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(self);
            string from = args.FirstOrDefault(a => a.StartsWith("/from=", StringComparison.OrdinalIgnoreCase));
            // With no /from= this is the first pass, started from the installed uninstall.exe or
            // its shortcut.
            if (from == null)
            {
                bool keepGame = true;
                if (!silent)
                {
                    DialogResult r = MessageBox.Show(
                        "Odinstalować " + AppName + "?\n\nTAK = usuń launcher i pobraną grę (razem z ustawieniami, profilem i logami w Game\\TrainEdge\\Saved).\nNIE = usuń tylko launcher (folder \"Game\" zostaje).",
                        AppName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (r == DialogResult.Cancel) return 1;
                    // Yes removes the Game folder as well, No keeps it, and Cancel exits with code
                    // 1; silent mode always keeps the game.
                    keepGame = (r == DialogResult.No);
                }
                // Copy uninstaller to temp and relaunch from there (allows deleting the install dir).
                string tmp = Path.Combine(Path.GetTempPath(), "trainedge_uninstall.exe");
                // The temp copy is started with /from= set to the install folder, and /keepgame
                // and /S are passed on. This process then returns so its own file in the install
                // folder is no longer locked.
                File.Copy(self, tmp, true);
                Process.Start(new ProcessStartInfo(tmp,
                    "/uninstall /from=\"" + dir + "\"" + (keepGame ? " /keepgame" : "") + (silent ? " /S" : ""))
                { UseShellExecute = false });
                return 0;
            }
            // Second pass: Substring(6) drops the "/from=" prefix and quotes are trimmed.
            dir = from.Substring(6).Trim('"');
            bool keeping = args.Any(a => a.Equals("/keepgame", StringComparison.OrdinalIgnoreCase));

            // Gives the first-pass process time to exit so uninstall.exe can be deleted.
            Thread.Sleep(1200);
            foreach (Process p in Process.GetProcessesByName("TrainEdgeLauncher"))
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                              AppName + ".lnk")); } catch { }
            try
            {
                string smDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                Directory.Delete(smDir, true);
            }
            catch { }
            // The false argument makes a missing key a no-op instead of an error.
            try { Registry.CurrentUser.DeleteSubKeyTree(RegKey, false); } catch { }
            if (!silent && MessageBox.Show("Usunąć też regułę Zapory Windows dodaną dla gry? (wymaga potwierdzenia administratora)",
                    AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                RemoveFirewallRule();

            // Files are deleted only when the folder holds the launcher or uninstall.exe, so an
            // unrelated folder passed in /from= is left alone.
            if (File.Exists(Path.Combine(dir, LauncherExe)) || File.Exists(Path.Combine(dir, "uninstall.exe")))
            {
                // Only these named files are removed; anything else, such as user files, stays in
                // place.
                foreach (string f in new[] { "TrainEdgeLauncher.exe", "TrainEdgeLauncher.exe.new", "launcher.ini",
                                             "LICENSES.txt", "uninstall.exe", "OFL-AlegreyaSans.txt" })
                    try { File.Delete(Path.Combine(dir, f)); } catch { }
                if (!keeping) try { Directory.Delete(Path.Combine(dir, "Game"), true); } catch { }
                // The install folder itself is removed only when nothing is left in it, e.g. when
                // the game was kept it stays.
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
            }
            if (!silent)
                MessageBox.Show(AppName + " został odinstalowany.", AppName, MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
            // A running executable cannot delete itself, so cmd waits by pinging the loopback
            // address three times (about two seconds) and then deletes this temp copy.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/c ping 127.0.0.1 -n 3 >nul & del \"" + Assembly.GetExecutingAssembly().Location + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            return 0;
        }
    }
}
