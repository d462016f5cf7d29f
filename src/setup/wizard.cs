using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Nhl2k8Setup {
    // The setup window: imports rosters into the game's saves, and removes the
    // registered install through the uninstaller.
    public class Wizard : Form {
        const string Title = "NHL 2K8 Recompiled - Setup";
        readonly TextBox rosterName = new TextBox();
        /// <summary>
        /// Looked up once when the window is built. Null disables the Uninstall button.
        /// </summary>
        readonly string installed = Uninstaller.FindInstalled();

        public Wizard() {
            Text = Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(360, 125);

            var label = new Label() { Text = "Roster name (optional):", Location = new Point(12, 12), AutoSize = true };
            rosterName.SetBounds(12, 34, 336, 23);
            var import = new Button() { Text = "Import roster...", Location = new Point(12, 80), Size = new Size(160, 30) };
            import.Click += delegate { ImportClicked(); };
            var uninstall = new Button() { Text = "Uninstall...", Location = new Point(188, 80), Size = new Size(160, 30), Enabled = installed != null };
            uninstall.Click += delegate {
                int result = Uninstaller.Run(this, installed);
                // Only results 1 and 2 close the window. Any other result leaves it open.
                if (result == 1 || result == 2) Close();
            };
            Controls.AddRange(new Control[] { label, rosterName, import, uninstall });
        }

        void ImportClicked() {
            using (var pick = new OpenFileDialog()) {
                pick.Title = "Choose a roster";
                pick.Filter = "Roster files (*.ros, SaveGame.dat, *.zip)|*.ros;SaveGame.dat;*.zip|All files (*.*)|*.*";
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // Anything Import throws is shown as a warning holding its message, and the
                    // window stays open.
                    MessageBox.Show(this, Import(pick.FileName, rosterName.Text), Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception e) {
                    MessageBox.Show(this, e.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        // Writes every roster in the file under the typed name, or under its own name
        // when nothing is left of it after cleaning, and says where each one went.
        // What the importer throws comes through before anything is written.
        public static string Import(string path, string typedName) {
            // The typed name is cleaned once for all rosters. If cleaning leaves nothing, as with
            // "?!", each roster uses its own DisplayName.
            string name = RosterImport.CleanName(typedName);
            var done = new StringBuilder("Imported into the game's saves:");
            foreach (RosterFile r in RosterImport.Load(path)) {
                string shown = name.Length > 0 ? name : r.DisplayName;
                // The tests split this on blank lines: the heading comes first, then one part per
                // roster, holding the name line and then the install path.
                done.Append("\r\n\r\n" + shown + " (" + r.Source + ")\r\n" + RosterImport.Install(r, shown));
            }
            return done.ToString();
        }
    }
}
