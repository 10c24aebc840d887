/*
 * Installs, updates and removes a licensed program for the current user. Run gets a signed lease
 * for the licence code and this machine, checks it and stores it, then fetches a signed zip
 * package, unpacks it into the program folder with copies of the setup files, and writes shortcuts
 * and an uninstall entry. Update repeats Run with the code from the stored lease, and Uninstall
 * removes what Run created except the data folder. TestRoot sends every folder under one root and
 * skips the registry.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using static System.Environment;

namespace GxSetup {
    static class Core {
        /// <summary>
        /// TestRoot, when set, puts each special folder in a subfolder named after the enum value
        /// and turns off registry writes; ServerOverride replaces Config.Server in Post.
        /// </summary>
        public static string TestRoot, ServerOverride;
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Config.UninstallKey;
        /// <summary>
        /// These setup files are copied beside the installed program and into the temp folder, and
        /// the uninstall entry runs the copied GxSetup.exe.
        /// </summary>
        static readonly string[] Own = { "GxSetup.exe", "BouncyCastle.Cryptography.dll" };
        static string Me => AppDomain.CurrentDomain.BaseDirectory;
        static string Dir(SpecialFolder f) => TestRoot == null ? GetFolderPath(f) : Path.Combine(TestRoot, f.ToString());
        static string ProgDir => Path.Combine(Dir(SpecialFolder.LocalApplicationData), "Programs", Config.InstallDir);
        static string Licence => Path.Combine(Dir(SpecialFolder.ApplicationData), Config.DataDir, "licence.txt");
        /// <summary>
        /// Folders for which GetFolderPath gives an empty string are skipped, so there may be zero,
        /// one or two shortcuts.
        /// </summary>
        static string[] Links => new[] { SpecialFolder.DesktopDirectory, SpecialFolder.Programs }.Where(f => Dir(f) != "").Select(f => Path.Combine(Dir(f), Config.ShortcutName + ".url")).ToArray();
        /// <summary>
        /// Uppercase hex SHA-256 of the salt plus machine name, with BitConverter's dashes removed;
        /// it is sent to the server and compared with the lease's second field.
        /// </summary>
        static string Device => BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Config.Salt + MachineName))).Replace("-", "");

        /// <summary>
        /// Keeps only letters and digits and uppercases them, so "ab-12 cd" becomes "AB12CD".
        /// </summary>
        public static string NormCode(string code) => new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        static byte[] Post(string path, string code) {
            using (var w = new WebClient()) try {
                // When the server answers with an error status, its response body becomes the
                // exception message shown to the user; other failures pass through unchanged.
                return w.UploadValues((ServerOverride ?? Config.Server) + "/" + path, new NameValueCollection { { "app", Config.AppCode }, { "pkg", Config.PkgName }, { "code", code }, { "device", Device } });
            } catch (WebException ex) when (ex.Response != null) { throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd()); }
        }

        static bool Signed(string key, byte[] data, byte[] sig) {
            // Reads the 32-byte public key starting at byte 12 of the decoded Base64.
            var s = new Ed25519Signer(); s.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(key), 12));
            s.BlockUpdate(data, 0, data.Length); return s.VerifySignature(sig);
        }

        public static string Run(string code, string activation, string package, Action<string, int> log) {
            if (code == "") throw new Exception("Enter the licence code.");
            log("Installing " + Config.Title, 0);
            // A given activation text skips the server call.
            string lease = activation ?? Encoding.UTF8.GetString(Post("activate", code));
            string[] l = lease.Trim().Split('\n'), f = l[0].Trim().Split('|');
            DateTime end = default(DateTime); bool ok = false;
            // The lease's first line holds '|' fields (code, device, an unchecked third field,
            // expiry as yyyy-MM-dd) and its second line the Base64 signature of the trimmed first
            // line; any exception from missing lines or fields or bad Base64 leaves ok false.
            try { ok = Signed(Config.LeasePublic, Encoding.UTF8.GetBytes(l[0].Trim()), Convert.FromBase64String(l[1])) && f[0] == code && f[1] == Device && DateTime.TryParseExact(f[3], "yyyy-MM-dd", null, 0, out end); } catch { }
            if (!ok) throw new Exception("The licence is not valid for this computer.");
            // An expiry date equal to today still passes.
            if (end < DateTime.Today) throw new Exception("The licence expired on " + f[3] + ".");
            // The lease is stored before the download, so a failed download still leaves it for
            // Update.
            Directory.CreateDirectory(Path.GetDirectoryName(Licence)); File.WriteAllText(Licence, lease);
            log("Downloading", 20);
            byte[] pkg = package != null ? File.ReadAllBytes(package) : Post("package", code);
            // The first 64 bytes are the Ed25519 signature over the rest, which is the zip
            // archive.
            if (!Signed(Config.ReleasePublic, pkg.Skip(64).ToArray(), pkg.Take(64).ToArray())) throw new Exception("The package is not signed.");
            log("Copying files", 60);
            // The old folder is removed first because ExtractToDirectory throws on files that
            // already exist.
            if (Directory.Exists(ProgDir)) Directory.Delete(ProgDir, true);
            new ZipArchive(new MemoryStream(pkg, 64, pkg.Length - 64)).ExtractToDirectory(ProgDir);
            foreach (var n in Own) File.Copy(Path.Combine(Me, n), Path.Combine(ProgDir, n), true);
            string exe = Path.Combine(ProgDir, Config.ExeName), v = FileVersionInfo.GetVersionInfo(exe).FileVersion;
            foreach (var s in Links) { Directory.CreateDirectory(Path.GetDirectoryName(s)); File.WriteAllText(s, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\n"); }
            if (TestRoot == null) using (var k = Registry.CurrentUser.CreateSubKey(Key)) { k.SetValue("DisplayName", Config.Title); k.SetValue("DisplayVersion", v);
                k.SetValue("InstallLocation", ProgDir); k.SetValue("UninstallString", "\"" + Path.Combine(ProgDir, "GxSetup.exe") + "\" /uninstall"); }
            log("Installed version " + v, 100); return v;
        }

        public static string Update(Action<string, int> log) {
            if (!File.Exists(Licence)) throw new Exception("No licence is stored on this computer.");
            // The code is the first '|' field of the stored lease; passing null activation makes
            // Run ask the server for a fresh lease.
            return Run(File.ReadAllText(Licence).Split('|')[0].Trim(), null, null, log);
        }

        // Keeps the data folder, where the school data and the licence are.
        public static void Uninstall() {
            if (Directory.Exists(ProgDir)) Directory.Delete(ProgDir, true);
            foreach (var s in Links.Where(File.Exists)) File.Delete(s);
            if (TestRoot == null) Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        // A copy in the temp folder can replace or remove the folder this exe runs from.
        public static bool RelaunchFromTemp(string[] args) {
            string tmp = Path.Combine(Path.GetTempPath(), Config.InstallDir + "-setup");
            // Returns false when already running from the temp copy, so the relaunched process
            // does its work instead of copying itself again.
            if (Me.TrimEnd('\\', '/').Equals(tmp, StringComparison.OrdinalIgnoreCase)) return false;
            Directory.CreateDirectory(tmp);
            foreach (var n in Own) File.Copy(Path.Combine(Me, n), Path.Combine(tmp, n), true);
            Process.Start(Path.Combine(tmp, "GxSetup.exe"), string.Join(" ", args)); return true;
        }
    }
}
