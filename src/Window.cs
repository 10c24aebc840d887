/*
 * Shows the setup form and runs an install or update from its button. In install mode a licence
 * code box appears and Core.Run gets the normalized code; otherwise Core.Update uses the stored
 * licence. The work runs on a pool thread, and progress and the final result or error message go
 * back to the UI thread through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GxSetup {
    class Window : Form {
        public Window(string mode) {
            bool install = mode == "install";
            Text = Config.Title; ClientSize = new Size(640, 470);
            var list = new ListBox { Bounds = new Rectangle(440, 10, 190, 340) }; list.Items.AddRange(Config.Captions.Split('|'));
            var code = new TextBox { Bounds = new Rectangle(110, 360, 320, 24) };
            var go = new Button { Text = install ? "Install" : "Update", Bounds = new Rectangle(440, 358, 190, 28) };
            var status = new Label { Bounds = new Rectangle(10, 400, 620, 20) };
            var bar = new ProgressBar { Bounds = new Rectangle(10, 430, 620, 24) };
            Controls.AddRange(new Control[] { new TextBox { Text = Config.About, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Bounds = new Rectangle(10, 10, 420, 340) }, list, go, status, bar });
            if (install) Controls.AddRange(new Control[] { new Label { Text = "Licence code", Bounds = new Rectangle(10, 364, 100, 20) }, code });
            // Core calls this from the worker thread, so control updates are queued onto the UI
            // thread; percentages from 0 to 100 fit the bar's default range.
            Action<string, int> log = (t, p) => BeginInvoke((Action)(() => { status.Text = t; bar.Value = p; }));
            go.Click += (s, e) => {
                // The button stays disabled until the task finishes, so a second run can't start
                // meanwhile.
                go.Enabled = false; string c = Core.NormCode(code.Text);
                Task.Run(() => { try { return "Version " + (install ? Core.Run(c, null, null, log) : Core.Update(log)); } catch (Exception ex) { return ex.Message; } })
                    .ContinueWith(t => BeginInvoke((Action)(() => { status.Text = t.Result; go.Enabled = true; })));
            };
        }
    }
}
