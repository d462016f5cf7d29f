/*
 * Runs Program.Main without arguments against an install registered under a scratch documents
 * folder. It clicks Uninstall..., Yes and OK, then checks the window title, the confirmation text,
 * and that both the folder and its registration are gone.
 */
using System;
using System.IO;
using Xunit;

namespace Nhl2k8Setup {
    public class ProgramTests {
        [Fact]
        public void StartOpensTheWindowWhoseUninstallRemovesTheInstall() {
            string root = Dialogs.Scratch();
            Environment.SetEnvironmentVariable("NHL2K8_DOCS_OVERRIDE", root);
            string dir = UninstallerTests.Install(root, "install");

            var shown = Dialogs.Answer(delegate { Program.Main(new string[0]); }, "Uninstall...", "Yes", "OK");
            Assert.Equal("NHL 2K8 Recompiled - Setup", shown[0]);
            Assert.StartsWith("This removes NHL 2K8 Recompiled from:\r\n" + dir, shown[1]);
            Assert.False(Directory.Exists(dir));
            Assert.Null(Uninstaller.FindInstalled());
        }
    }
}
