/*
 * Removes an install folder and its uninstall entry, and registers that entry; Main calls Handle
 * first, and it routes "/uninstall", "/uninstall-copy" and "/register" here before any wizard
 * opens. Run keeps a fixed order: it validates the folder, refuses while the game runs, and
 * relaunches itself from %TEMP% if it sits inside the folder. Only then does it ask the user,
 * unlink or keep 'assets', delete, and clean up the shortcut and registry entry. All deletion goes
 * through cmd.exe rmdir, with the target path handed over in an environment variable. Path
 * comparisons are ordinal and case-insensitive, with trailing backslashes trimmed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Nhl2k8Setup {
    // Uninstaller for the recompile.
    //
    // It removes the install folder. An 'assets' folder inside it that is a link is
    // removed as a link only, never what it points at; an 'assets' folder that holds
    // real files is kept.

    internal static class Uninstaller {
        /// <summary>
        /// Per-user uninstall key. Register writes it, while FindInstalled and RemoveRegistration
        /// read it.
        /// </summary>
        const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NHL2K8Recompiled";
        const string Title = "NHL 2K8 Recompiled - Uninstall";
        /// <summary>
        /// File name of the copy Register keeps in the install folder; the uninstall entry launches
        /// this copy.
        /// </summary>
        const string CopyName = "NHL2K8-Recompiled-Setup.exe";

        // Called from Main() before the wizard opens.
        public static bool Handle(string[] args) {
            // Returning false lets Main go on to the wizard; true means the command was handled
            // here.
            if (args == null || args.Length == 0) return false;
            string mode = args[0].ToLowerInvariant();
            // With no folder argument, the folder holding the running .exe is used.
            string dir = args.Length > 1 ? args[1] : Path.GetDirectoryName(Application.ExecutablePath);

            if (mode == "/uninstall") { Run(null, dir, false); return true; }
            // "/uninstall-copy" is the mode the %TEMP% copy is started with, so that copy skips
            // the relaunch step.
            if (mode == "/uninstall-copy") { Run(null, dir, true); return true; }
            if (mode == "/register") {
                // The folder is normalized first. A null result makes Register do nothing.
                Register(Normalize(dir), delegate(string s) { MessageBox.Show(s, Title); });
                return true;
            }
            return false;
        }

        // The folder from the uninstall entry, or null if there is none or it is gone.
        public static string FindInstalled() {
            // Registry errors are swallowed, so any failure reads as "not installed".
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) {
                    if (k == null) return null;
                    string d = k.GetValue("InstallLocation") as string;
                    // A stale entry whose folder has been deleted also gives null.
                    if (d != null && Directory.Exists(d)) return d;
                }
            } catch (Exception) { }
            return null;
        }

        // ---- Windows' list of installed apps ------------------------------------------
        // A copy of this .exe is kept in the install folder, and the uninstall entry starts it.
        public static void Register(string dir, Action<string> log) {
            if (dir == null) return;
            try {
                string keep = Path.Combine(dir, CopyName);
                string self = Application.ExecutablePath;
                // The copy is skipped when this .exe already is the kept copy, since a file cannot
                // be copied onto itself. An existing copy is overwritten.
                if (!SamePath(self, keep)) File.Copy(self, keep, true);

                string dist = Path.Combine(dir, "dist");
                string icon = Path.Combine(dist, "nhl2k8.ico");

                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RegKey)) {
                    k.SetValue("DisplayName",     "NHL 2K8 Recompiled");
                    k.SetValue("DisplayVersion",  "0.1");
                    k.SetValue("Publisher",       "calreto");
                    k.SetValue("InstallLocation", dir);
                    // Falls back to the game .exe as the icon source when no .ico is present.
                    k.SetValue("DisplayIcon",     File.Exists(icon) ? icon : Path.Combine(dist, "nhl2k8.exe"));
                    // Both paths are quoted so spaces survive, which results in Handle receiving
                    // "/uninstall" and the folder as args[0] and args[1].
                    k.SetValue("UninstallString", "\"" + keep + "\" /uninstall \"" + dir + "\"");
                    // Set as DWORD 1 so the Modify and Repair buttons are hidden for this entry.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
                log("Added to Windows' list of installed apps (Settings, Apps). Uninstaller: " + keep);
            } catch (Exception e) {
                log("Could not add the uninstall entry: " + e.Message);
            }
        }

        // Returns 1 when done, 0 if cancelled or stopped, 2 if a copy is relaunching.
        public static int Run(IWin32Window owner, string dir) { return Run(owner, dir, false); }
        /// <summary>
        /// Every path that returns 0 has shown a message first, and any exception ends in the catch
        /// below. Deletions already done are not undone.
        /// </summary>
        public static int Run(IWin32Window owner, string dir, bool fromCopy) {
            try {
                // For example, "\"D:\\Games\\NHL\\\"" becomes "D:\Games\NHL". An unparsable path
                // becomes null, which CheckFolder rejects.
                dir = Normalize(dir);
                string problem = CheckFolder(dir);
                if (problem != null) {
                    MessageBox.Show(owner, problem, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }
                if (GameIsRunning(dir)) {
                    MessageBox.Show(owner, "The game is running. Close it and try again.", Title,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 0;
                }

                // A running .exe cannot delete the folder it sits in: hand a copy in
                // %TEMP% the work, and let this one finish.
                if (!fromCopy && IsInside(Application.ExecutablePath, dir)) {
                    // A fixed name in %TEMP%, overwritten each time.
                    string copy = Path.Combine(Path.GetTempPath(), "NHL2K8-Recompiled-Uninstall.exe");
                    File.Copy(Application.ExecutablePath, copy, true);
                    // Returns 2 straight away without waiting for the copy; the copy then repeats
                    // every check with fromCopy set.
                    Process.Start(new ProcessStartInfo(copy, "/uninstall-copy \"" + dir + "\"") { UseShellExecute = false });
                    return 2;
                }

                string assetsDir = Path.Combine(dir, "assets");
                // The link test must come first: Directory.Exists is also true for a folder link,
                // and that would wrongly mark it as real.
                bool linksFolder = IsReparse(assetsDir);
                bool hasRealFolder = !linksFolder && Directory.Exists(assetsDir);

                string msg = "This removes NHL 2K8 Recompiled from:\r\n" + dir + "\r\n\r\n" +
                             "It does NOT touch your game files, Git or Visual Studio.";
                if (hasRealFolder) msg += "\r\n\r\nThe 'assets' folder inside it holds real files (it is not a link to your game folder), so it will be kept.";
                msg += "\r\n\r\nContinue?";

                // Button2 (No) is the default, so pressing Enter cancels.
                if (MessageBox.Show(owner, msg, Title, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 0;

                // An environment variable can redirect the user-data location; otherwise the
                // Documents folder is used.
                string docs = Environment.GetEnvironmentVariable("NHL2K8_DOCS_OVERRIDE");
                if (string.IsNullOrEmpty(docs))
                    docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string userData = Path.Combine(docs, "nhl2k8");

                bool deleteSaves = false;
                if (Directory.Exists(userData)) {
                    string ask = "Your saves, achievements, settings and shader cache are stored in:\r\n" + userData + "\r\n\r\n" +
                                 "Every build of this game on this PC shares them. Delete them too?\r\n\r\n" +
                                 "Yes = delete them permanently\r\nNo = keep them (recommended)";
                    // The default button is again No, so saves are kept unless Yes is chosen.
                    deleteSaves = MessageBox.Show(owner, ask, Title, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                }

                // The .exe is held open: wait for it to close before deleting the folder.
                if (fromCopy) Thread.Sleep(1500);

                // Plain rmdir without /s removes only the link entry itself. If the link remains,
                // the throw happens before any other deletion.
                if (linksFolder) {
                    RunCmd("rmdir \"%UNINSTALL_TARGET%\"", assetsDir);
                    if (IsReparse(assetsDir) || Directory.Exists(assetsDir))
                        throw new Exception("The link to your game folder could not be removed, so nothing was deleted. Your game files are safe.");
                }

                bool leftSomething = false;
                // A real 'assets' folder is kept: every other top-level subfolder and file is
                // deleted one by one, and failures are only counted.
                if (hasRealFolder) {
                    foreach (string sub in Directory.GetDirectories(dir))
                        if (!SamePath(sub, assetsDir) && !DeleteDir(sub)) leftSomething = true;
                    foreach (string file in Directory.GetFiles(dir))
                        if (!DeleteFileSafe(file)) leftSomething = true;
                } else {
                    // No real 'assets' folder, so the whole folder goes in one rmdir /s.
                    if (!DeleteDir(dir)) leftSomething = true;
                }

                try {
                    string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NHL 2K8 Recompiled.lnk");
                    if (File.Exists(lnk)) {
                        string target = ShortcutTarget(lnk);
                        // The shortcut is deleted only when its target lies inside this folder. If
                        // the target cannot be read, it is kept.
                        if (target != null && IsInside(target, dir)) File.Delete(lnk);
                    }
                } catch (Exception) { }

                // Runs even when some files were left, so the Apps list no longer shows this
                // install.
                RemoveRegistration(dir);

                bool savesLeft = false;
                // Saves are deleted last, after the install itself, and only if the user said Yes
                // earlier.
                if (deleteSaves && !DeleteDir(userData)) savesLeft = true;

                string done = "NHL 2K8 Recompiled was removed from " + dir + ".";
                if (leftSomething) done += "\r\n\r\nSome files could not be deleted. Close anything that is using them and delete the folder by hand.";
                if (hasRealFolder) done += "\r\n\r\nThe 'assets' folder was kept because it holds real files.";
                if (deleteSaves) done += savesLeft ? "\r\n\r\nSome of your saves could not be deleted." : "\r\n\r\nYour saves and settings were deleted.";
                else if (Directory.Exists(userData)) done += "\r\n\r\nYour saves and settings were kept.";
                done += "\r\n\r\nYour game folder, Git and Visual Studio were not touched.";

                MessageBox.Show(owner, done, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            } catch (Exception e) {
                // Any exception ends here, including the deliberate throw when the link could not
                // be removed.
                MessageBox.Show(owner, "The uninstall stopped: " + e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 0;
            }
        }

        static string CheckFolder(string dir) {
            // Null or very short paths are rejected; "C:\ab" (5 characters) fails this test.
            if (dir == null || dir.Length < 6) return "That install folder is not valid.";
            if (!Directory.Exists(dir)) return "The folder does not exist:\r\n" + dir;
            // Normalize strips the trailing backslash, so "C:" is compared with its root "C:\" and
            // treated as a whole drive.
            if (SamePath(dir, Path.GetPathRoot(dir))) return "That is a whole drive, not an install folder.";
            // All three files must be present before anything in the folder is touched.
            if (!File.Exists(Path.Combine(dir, "setup.bat")) ||
                !File.Exists(Path.Combine(dir, "scripts\\setup.ps1")) ||
                !File.Exists(Path.Combine(dir, "nhl2k8_manifest.toml")))
                return "This does not look like an NHL 2K8 Recompiled install folder, so nothing was changed:\r\n" + dir;
            return null;
        }

        static bool GameIsRunning(string dir) {
            foreach (Process p in Process.GetProcessesByName("nhl2k8")) {
                // Processes whose module path can't be read are skipped and count as not running.
                try { if (IsInside(p.MainModule.FileName, dir)) return true; }
                catch (Exception) { }
            }
            return false;
        }

        // ---- small helpers ------------------------------------------------------------
        static string Normalize(string dir) {
            if (dir == null) return null;
            // Trims surrounding whitespace and quote marks, which a quoted command-line argument
            // may still carry.
            try { return Path.GetFullPath(dir.Trim().Trim('"')).TrimEnd('\\'); }
            catch (Exception) { return null; }
        }

        static bool SamePath(string a, string b) {
            if (a == null || b == null) return false;
            try {
                // Trailing backslashes are removed so "D:\X\" and "D:\X" compare equal.
                string x = Path.GetFullPath(a).TrimEnd('\\');
                string y = Path.GetFullPath(b).TrimEnd('\\');
                return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) { return false; }
        }

        static bool IsInside(string path, string dir) {
            if (path == null || dir == null) return false;
            try {
                string full = Path.GetFullPath(path);
                // The added backslash stops "D:\Game2" from matching "D:\Game". The folder itself
                // is not counted as inside itself.
                string prefix = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            } catch (Exception) { return false; }
        }

        static bool IsReparse(string path) {
            // A missing path throws and gives false.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return false; }
        }

        // Runs a hidden cmd.exe command and returns its exit code, or -1. The path it
        // works on is passed in the UNINSTALL_TARGET environment variable.
        static int RunCmd(string args, string target) {
            try {
                // The command text refers to %UNINSTALL_TARGET% instead of the literal path, which
                // cmd expands inside the quotes.
                ProcessStartInfo si = new ProcessStartInfo("cmd.exe", "/c " + args);
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.EnvironmentVariables["UNINSTALL_TARGET"] = target;
                // Blocks until cmd exits.
                using (Process p = Process.Start(si)) { p.WaitForExit(); return p.ExitCode; }
            } catch (Exception) { return -1; }
        }

        // Retries: Windows sometimes refuses a rmdir the first time through.
        static bool DeleteDir(string path) {
            // Up to three tries with one second between them; each try is judged by whether the
            // folder still exists, not by the exit code.
            for (int i = 0; i < 3; i++) {
                if (!Directory.Exists(path)) return true;
                RunCmd("rmdir /s /q \"%UNINSTALL_TARGET%\"", path);
                if (!Directory.Exists(path)) return true;
                Thread.Sleep(1000);
            }
            return !Directory.Exists(path);
        }

        static bool DeleteFileSafe(string path) {
            // Normal attributes are set first because File.Delete refuses read-only files. Success
            // is judged by whether the file is gone.
            try { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            catch (Exception) { }
            return !File.Exists(path);
        }

        // Desktop .lnk target, via WScript.Shell.
        static string ShortcutTarget(string lnk) {
            try {
                // Late-bound COM through the ProgID: CreateShortcut opens the existing .lnk and
                // TargetPath reads its target.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                object target = sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null);
                return target as string;
            } catch (Exception) { return null; }
        }

        // Only removes the entry if it points at exactly this folder.
        static void RemoveRegistration(string dir) {
            try {
                string mine = null;
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey)) {
                    if (k != null) mine = k.GetValue("InstallLocation") as string;
                }
                // Passing false means a key deleted meanwhile does not throw.
                if (mine != null && SamePath(mine, dir)) Registry.CurrentUser.DeleteSubKey(RegKey, false);
            } catch (Exception) { }
        }
    }
}
