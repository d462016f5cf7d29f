using System;
using System.Windows.Forms;

namespace Nhl2k8Setup {
    internal static class Program {
        // /register, /uninstall and /uninstall-copy are handled without a window;
        // anything else opens the setup window.
        [STAThread]
        public static void Main(string[] args) {
            // Handle returns true when it has dealt with the arguments itself, and then no window
            // opens.
            if (Uninstaller.Handle(args)) return;
            Application.EnableVisualStyles();
            Application.Run(new Wizard());
        }
    }
}
