/*
 * Main reads command-line switches and chooses one of four paths: a headless test run, an
 * uninstall with a confirmation dialog, an update window or, by default, an install window. The
 * test run reports through a result file and exit codes instead of dialogs. The Core class does
 * the actual work in every path. Config holds fixed settings, and of these Main itself reads only
 * Title, as the caption for its dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace GxSetup {
    static class Config {
        public const string AppCode  = "tt";
        public const string Title    = "GALLERA Timetable by Garvodex Pelvonor";
        public const string ExeName  = "GALLERA Timetable by Garvodex Pelvonor.exe";
        public const string InstallDir = "gx-timetable";
        public const string Server   = "https://timetable-licence.example";
        public const string Salt     = "gx-tt-device-v1";
        public const string ShortcutName = "GALLERA Timetable";
        public const string UninstallKey = "gx-timetable";
        public const string DataDir  = "GALLERA Timetable by RalveRix";
        public const string LeasePublic   = "MCowBQYDK2VwAyEAg68uPFsTyjlgu48FbJmfoQiMFBBEwz0UyuVSNOiDY0w=";
        public const string ReleasePublic = "MCowBQYDK2VwAyEAby0R/p4emeJZQNLRoOeoYXt3EFjTZLAKfrOtpzdSMl8=";
        public const string PkgName  = "gX-Timetable";
        /// <summary>
        /// Eight labels packed into one string and separated by '|', so splitting on '|' yields
        /// them in this order.
        /// </summary>
        public const string Captions = "The Board: classes|The Board: teachers|Lessons|Rules for the automatic maker|Check|Print|Duties|Demo timetables";
        public const string About    = "GALLERA Timetable by Garvodex Pelvonor\r\n\r\nMake the whole school timetable without clashes between teachers, classes and rooms.\r\n\r\n- Enter days and periods, subjects, classes, teachers, rooms and lessons.\r\n- The automatic maker fills the timetable and keeps the wishes you mark \"Must\"; or place lessons yourself on the Board.\r\n- Check, free teachers, substitution sheet and duties.\r\n- Print class, teacher, room and subject timetables, summary sheets and wall posters as PDF.\r\n- Works offline; your timetable is kept in an encrypted file on your own computer.\r\n\r\nAbout this software\r\nIt is tested by us before release. It is an independent tool made to help teachers with their day-to-day work, and is not an official product of any department or organisation.\r\n\r\nYour school's data (timetable, teachers and classes) stays on your own computer, encrypted. We do not collect or store it. Only licence details (school name, licence code and a computer identifier) are exchanged with our licence server to give and renew the licence.";
    }

    static class Program {
        [STAThread]
        static int Main(string[] args) {
            List<string> argv = args.ToList();
            // Returns the token after the first case-insensitive match of the switch, or null when
            // the switch is absent or is the last token; for "/code AB12", arg("/code") gives
            // "AB12".
            Func<string, string> arg = n => { int i = argv.FindIndex(x => x.Equals(n, StringComparison.OrdinalIgnoreCase)); return (i >= 0 && i + 1 < argv.Count) ? argv[i + 1] : null; };
            Func<string, bool> flag = n => argv.Any(x => x.Equals(n, StringComparison.OrdinalIgnoreCase));

            // Exit codes here: 0 on success, 1 when Core throws, 2 for bad arguments.
            if (flag("/test")) {
                Core.TestRoot = arg("/test");
                // With no folder after /test, the run ends before any file or folder is created.
                if (string.IsNullOrEmpty(Core.TestRoot)) return 2;
                System.IO.Directory.CreateDirectory(Core.TestRoot);
                string srv = arg("/server");
                if (srv != null) {
                    if (!srv.StartsWith("http://127.0.0.1:") && !srv.StartsWith("http://localhost:")) return 2;
                    Core.ServerOverride = srv.TrimEnd('/');
                }
                var log = new System.Text.StringBuilder();
                // Only messages reported at 0 or below, or at exactly 100, reach the log;
                // intermediate progress is dropped.
                Action<string, int> progress = (t, p) => { if (p <= 0 || p == 100) log.AppendLine(t); };
                try {
                    // /uninstall wins over /update, and install is the fallback; a missing /code
                    // becomes "" before NormCode, while /activation and /package may stay null.
                    if (flag("/uninstall")) Core.Uninstall();
                    else if (flag("/update")) log.AppendLine("version " + Core.Update(progress));
                    else log.AppendLine("version " + Core.Run(Core.NormCode(arg("/code") ?? ""), arg("/activation"), arg("/package"), progress));
                    // result.txt is written on both outcomes, ending in "OK" or in "ERROR" plus
                    // the exception message.
                    log.AppendLine("OK"); System.IO.File.WriteAllText(System.IO.Path.Combine(Core.TestRoot, "result.txt"), log.ToString());
                    return 0;
                } catch (Exception ex) { log.AppendLine("ERROR " + ex.Message); System.IO.File.WriteAllText(System.IO.Path.Combine(Core.TestRoot, "result.txt"), log.ToString()); return 1; }
            }

            Application.EnableVisualStyles();
            if (flag("/uninstall")) {
                // When the relaunch starts, this process exits with 0 at once; otherwise it goes
                // on here and asks for confirmation.
                if (Core.RelaunchFromTemp(new[] { "/uninstall" })) return 0;
                // Any answer other than Yes exits with 0 and leaves everything installed.
                if (MessageBox.Show("Remove GALLERA Timetable by Garvodex Pelvonor from this computer?\n\nSchool data, backups and the licence stay safe on this computer.", Config.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
                try { Core.Uninstall(); MessageBox.Show("GALLERA Timetable by Garvodex Pelvonor was removed. School data was not touched.", Config.Title); return 0; }
                catch (Exception ex) { MessageBox.Show(ex.Message, Config.Title); return 1; }
            }
            // Uses the same relaunch-or-continue pattern, then opens the window in its "update"
            // mode.
            if (flag("/update")) { if (Core.RelaunchFromTemp(new[] { "/update" })) return 0; Application.Run(new Window("update")); return 0; }
            Application.Run(new Window("install")); return 0;
        }
    }
}
