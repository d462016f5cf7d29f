/*
 * Helpers for the UI tests. Answer runs code that opens windows and message boxes, while a 100 ms
 * timer on the same thread finds the open forms and clicks the expected buttons in order. Scratch
 * gives each caller its own empty folder. Parallel test runs are turned off because Answer looks
 * at every open form in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nhl2k8Setup {
    // Clicks the given buttons, in order, in the windows and message boxes the code
    // under test opens, and keeps the text of each message box it answers.
    static class Dialogs {
        public static List<string> Answer(Action run, params string[] buttons) {
            var shown = new List<string>();
            var done = new HashSet<Form>();
            int ticks = 0;
            string unanswered = null;
            using (var timer = new Timer() { Interval = 100 }) {
                // The tick only fires while run pumps messages, through Application.Run or a modal
                // dialog, so run must show its UI on this thread.
                timer.Tick += delegate {
                    bool stuck = ++ticks > 600;   // a stuck test fails instead of hanging
                    var open = new List<Form>();
                    foreach (Form f in Application.OpenForms) open.Add(f);
                    foreach (Form f in open) {
                        // A message box keeps its text in the private msgbox_text field, and any
                        // other form reports its title.
                        FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        string text = field != null ? (string)field.GetValue(f) : f.Text;
                        if (stuck) { unanswered = text; f.Close(); continue; }
                        // Each answered form takes exactly one button, in order. The done set
                        // stops a form from being clicked again while its deferred click is still
                        // pending.
                        if (done.Contains(f) || !f.Visible || shown.Count >= buttons.Length) continue;
                        foreach (Control c in f.Controls) {
                            if (!(c is Button) || c.Text.Replace("&", "") != buttons[shown.Count]) continue;
                            shown.Add(text);
                            done.Add(f);
                            // The click may close this form or open the next one, so it is
                            // deferred to run after this loop ends.
                            f.BeginInvoke((MethodInvoker)((Button)c).PerformClick);
                            break;
                        }
                    }
                };
                timer.Start();
                run();
            }
            // After 600 ticks, about a minute, every form is closed and the last one's text is
            // named here.
            Assert.True(shown.Count == buttons.Length, "Not answered: " + unanswered);
            return shown;
        }

        // A fresh folder under the temp folder.
        public static string Scratch() {
            string dir = Path.Combine(Path.GetTempPath(), "nhl2k8-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
