/*
 * Tests the /register and /uninstall switches of Uninstaller.Handle, answering its message boxes
 * with Dialogs.Answer. Before each test the NHL2K8Recompiled uninstall key under the current user
 * is cleared. NHL2K8_DOCS_OVERRIDE is pointed at a scratch docs folder whose nhl2k8 folder holds a
 * save file, so tests can see whether saves survive. Install builds a folder with the four files
 * the tests treat as an install and registers it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Nhl2k8Setup {
    public class UninstallerTests {
        const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\NHL2K8Recompiled";
        readonly string root = Dialogs.Scratch();
        readonly string saves;

        public UninstallerTests() {
            // Passing false means no error is raised when the key is not there.
            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            Environment.SetEnvironmentVariable("NHL2K8_DOCS_OVERRIDE", Path.Combine(root, "docs"));
            saves = Path.Combine(root, "docs", "nhl2k8");
            Directory.CreateDirectory(saves);
            File.WriteAllText(Path.Combine(saves, "save.dat"), "saved");
        }

        // An install folder as setup.bat leaves it, registered with /register.
        internal static string Install(string root, string name) {
            string dir = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(dir, "scripts"));
            Directory.CreateDirectory(Path.Combine(dir, "build"));
            foreach (string f in new[] { "setup.bat", "scripts/setup.ps1", "nhl2k8_manifest.toml", "build/nhl2k8.exe" })
                File.WriteAllText(Path.Combine(dir, f), f);
            // Registering shows one message box, answered with OK, and Handle must return true.
            Dialogs.Answer(delegate { Assert.True(Uninstaller.Handle(new[] { "/register", dir })); }, "OK");
            return dir;
        }

        // Runs /uninstall, answering with the buttons, and returns the last message.
        static string Uninstall(string dir, params string[] buttons) {
            var shown = Dialogs.Answer(delegate { Assert.True(Uninstaller.Handle(new[] { "/uninstall", dir })); }, buttons);
            // Answer has already checked that every button was clicked, so the last text is the
            // final report.
            return shown[shown.Count - 1];
        }

        [Fact]
        public void RegisterCopiesTheProgramAndAddsTheEntry() {
            string dir = Dialogs.Scratch();
            var shown = Dialogs.Answer(delegate { Uninstaller.Handle(new[] { "/register", dir }); }, "OK");
            Assert.Contains("Added to Windows' list of installed apps", shown[0]);
            Assert.True(File.Exists(Path.Combine(dir, "NHL2K8-Recompiled-Setup.exe")));
            Assert.Equal(dir, Uninstaller.FindInstalled());
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RegKey))
                Assert.Contains("/uninstall \"" + dir + "\"", (string)k.GetValue("UninstallString"));

            Registry.CurrentUser.DeleteSubKeyTree(RegKey, false);
            // A folder that does not exist cannot be registered: the message reports the failure
            // and no key is left behind.
            shown = Dialogs.Answer(delegate { Uninstaller.Handle(new[] { "/register", Path.Combine(dir, "missing") }); }, "OK");
            Assert.StartsWith("Could not add the uninstall entry: ", shown[0]);
            Assert.Null(Registry.CurrentUser.OpenSubKey(RegKey));
        }

        [Fact]
        public void UninstallRemovesTheLinkAndTheFolderButNotTheGame() {
            string game = Path.Combine(root, "game");
            Directory.CreateDirectory(Path.Combine(game, "data"));
            File.WriteAllText(Path.Combine(game, "data", "game.bin"), "game");
            string dir = Install(root, "install");
            // Makes assets a symbolic link to the game folder using ln, so this test needs a
            // system that has the ln command.
            using (var ln = System.Diagnostics.Process.Start("ln", "-s \"" + game + "\" \"" + Path.Combine(dir, "assets") + "\""))
                ln.WaitForExit();

            // Yes confirms the removal, No keeps the saves, and OK closes the report. Removing the
            // folder must not follow the link into the game files.
            Assert.Contains("Your saves and settings were kept.", Uninstall(dir, "Yes", "No", "OK"));
            Assert.False(Directory.Exists(dir));
            Assert.Equal("game", File.ReadAllText(Path.Combine(game, "data", "game.bin")));
            Assert.Null(Uninstaller.FindInstalled());
            Assert.True(File.Exists(Path.Combine(saves, "save.dat")));
        }

        [Fact]
        public void UninstallRefusesOrStopsWithoutChangingAnything() {
            string other = Path.Combine(root, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "setup.bat"), "");
            // A folder holding only setup.bat is refused with a single OK and left unchanged.
            Assert.Contains("does not look like an NHL 2K8 Recompiled install folder", Uninstall(other, "OK"));
            Assert.True(File.Exists(Path.Combine(other, "setup.bat")));

            string dir = Install(root, "install");
            // Answering No to the first question stops before anything is deleted or unregistered.
            Assert.Contains("Continue?", Uninstall(dir, "No"));
            Assert.True(File.Exists(Path.Combine(dir, "build", "nhl2k8.exe")));
            Assert.Equal(dir, Uninstaller.FindInstalled());
        }

        [Fact]
        public void UninstallKeepsRealAssetsAndDeletesSavesWhenAsked() {
            string dir = Install(root, "first");
            Directory.CreateDirectory(Path.Combine(dir, "assets"));
            File.WriteAllText(Path.Combine(dir, "assets", "own.bin"), "own");
            // Registering a second folder points the entry at it, and uninstalling the first must
            // leave that entry in place.
            string second = Install(root, "second");

            // The second Yes asks for the saves to be deleted as well.
            string done = Uninstall(dir, "Yes", "Yes", "OK");
            Assert.Contains("The 'assets' folder was kept because it holds real files.", done);
            Assert.Contains("Your saves and settings were deleted.", done);
            // Only the assets folder, which holds a real file, remains in the first install.
            Assert.Equal(new[] { Path.Combine(dir, "assets") }, Directory.GetFileSystemEntries(dir));
            Assert.True(File.Exists(Path.Combine(dir, "assets", "own.bin")));
            Assert.False(Directory.Exists(saves));
            Assert.Equal(second, Uninstaller.FindInstalled());
        }
    }
}
