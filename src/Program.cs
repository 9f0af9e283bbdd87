/*
 * Prepares and starts an embedded RustDesk client for remote support. Main first refuses a build
 * whose Key still begins with the placeholder prefix. WriteConfig then merges the server settings
 * into the user's RustDesk2.toml. ExtractRustDesk copies the embedded executable into a temp
 * folder and returns its path, and Main launches that path through the shell. Both writers stage
 * their output in a ".tmp" file before moving it into place, and any exception ends in an error
 * dialog and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace GarnoRo
{
    internal static class Program
    {
        const string Host = "remote.support.example";
        const string Relay = "remote.support.example:21117";
        const string Key = "여기에 서버 공개키를 넣으세요";
        const string ApiServer = "https://remote.support.example";
        const string Title = "Northwind 원격 지원";

        [STAThread]
        static int Main()
        {
            try
            {
                // This check runs before any file is touched, so a build without a key leaves the
                // user's config unchanged.
                if (Key.StartsWith("여기에", StringComparison.Ordinal))
                    throw new InvalidOperationException("공개키(Key)가 설정되지 않은 빌드입니다.");

                WriteConfig();
                string rustDesk = ExtractRustDesk();
                Process.Start(new ProcessStartInfo(rustDesk) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(rustDesk) });
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("원격 지원 프로그램을 실행하지 못했습니다.\n\n" + ex.Message + "\n\n문의: helpdesk@support.example", Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        static string ExtractRustDesk()
        {
            string dir = Path.Combine(Path.GetTempPath(), "PRIROTO-RemoteSupport");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "rustdesk.exe");
            byte[] data;
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Resource names carry a namespace prefix, so the match is by suffix, ignoring case,
            // and the first match wins.
            string name = Array.Find(assembly.GetManifestResourceNames(), delegate(string n) { return n.EndsWith("rustdesk.exe", StringComparison.OrdinalIgnoreCase); });
            using (Stream stream = name == null ? null : assembly.GetManifestResourceStream(name))
            {
                if (stream == null) throw new InvalidOperationException("내장된 RustDesk 파일을 찾을 수 없습니다.");
                using (MemoryStream buffer = new MemoryStream()) { stream.CopyTo(buffer); data = buffer.ToArray(); }
            }

            // An existing copy with identical content is reused, so repeated runs skip the rewrite
            // and never try to replace a copy that is already in place.
            if (File.Exists(path) && SameHash(path, data)) return path;
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            // If the old copy cannot be deleted, for example while it is still running, the new
            // one gets a name built from the local time to the second instead of failing.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { path = Path.Combine(dir, "rustdesk-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".exe"); }
            File.Move(temp, path);
            return path;
        }

        static bool SameHash(string path, byte[] data)
        {
            // Any IOException while opening or reading counts as a mismatch, so the caller simply
            // writes a fresh copy.
            try
            {
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    // Differing lengths settle the question without hashing either side.
                    if (stream.Length != data.Length) return false;
                    byte[] a = sha.ComputeHash(stream), b = sha.ComputeHash(data);
                    for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
                    return true;
                }
            }
            catch (IOException) { return false; }
        }

        static void WriteConfig()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "RustDesk2.toml");
            List<KeyValuePair<string, string>> extra = new List<KeyValuePair<string, string>>() {
                new KeyValuePair<string, string>("custom-rendezvous-server", Host),
                new KeyValuePair<string, string>("relay-server", Relay),
                new KeyValuePair<string, string>("key", Key),
                new KeyValuePair<string, string>("approve-mode", "click")
            };
            if (ApiServer.Length > 0) extra.Add(new KeyValuePair<string, string>("api-server", ApiServer));

            List<string> lines = new List<string>();
            if (File.Exists(path))
            {
                string backup = path + ".priroto-backup";
                // The backup is made only when none exists, so it keeps the file as it was before
                // the first run rather than after a later rewrite.
                if (!File.Exists(backup)) File.Copy(path, backup);
                lines.AddRange(File.ReadAllLines(path, new UTF8Encoding(false)));
            }

            string rendezvous = "rendezvous_server = '" + Host + "'";
            // rendezvous_server is a top-level key, so it is searched only above the first section
            // header. When it is missing, it is inserted at index 0, which is still outside any
            // section.
            int top = lines.FindIndex(delegate(string l) { return l.TrimStart().StartsWith("[", StringComparison.Ordinal); });
            int end = top < 0 ? lines.Count : top;
            int rendezvousLine = lines.FindIndex(0, end, delegate(string l) { return l.TrimStart().StartsWith("rendezvous_server", StringComparison.Ordinal); });
            if (rendezvousLine >= 0) lines[rendezvousLine] = rendezvous; else lines.Insert(0, rendezvous);

            int options = lines.FindIndex(delegate(string l) { return l.Trim() == "[options]"; });
            if (options < 0)
            {
                if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add("");
                lines.Add("[options]");
                options = lines.Count - 1;
            }
            // insertAt stops at the next section header or at the end of the list, so new keys
            // land at the end of the [options] section.
            int insertAt = options + 1;
            while (insertAt < lines.Count && !lines[insertAt].TrimStart().StartsWith("[", StringComparison.Ordinal)) insertAt++;
            foreach (KeyValuePair<string, string> pair in extra)
            {
                // Single quotes are stripped from values so they cannot close the TOML literal
                // string, e.g. a'b is written as 'ab'.
                string line = pair.Key + " = '" + pair.Value.Replace("'", "") + "'";
                int found = -1;
                for (int i = options + 1; i < insertAt; i++)
                {
                    string trimmed = lines[i].TrimStart();
                    // Requiring a space or '=' right after the name makes "key" match "key = 'x'"
                    // but not "keyboard = 'x'".
                    if (trimmed.StartsWith(pair.Key + " ", StringComparison.Ordinal) || trimmed.StartsWith(pair.Key + "=", StringComparison.Ordinal)) { found = i; break; }
                }
                if (found >= 0) lines[found] = line;
                else { lines.Insert(insertAt, line); insertAt++; }
            }

            string temp = path + ".tmp";
            File.WriteAllLines(temp, lines, new UTF8Encoding(false));
            // File.Replace swaps the staged file over the existing one, while Move is used when
            // there is nothing to replace.
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
    }
}
