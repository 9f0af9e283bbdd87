/*
 * Drives Program's private launcher steps through reflection: writing the RustDesk config,
 * extracting the embedded client, and Main's early exit. The constructor gives each test a fresh
 * config home and an emptied extract folder, so tests do not see each other's files. Expected
 * config lines are built from Program's own constants.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GarnoRo.Tests
{
    // Program's methods are private, so they are called through reflection, as Main joins them.
    public class ProgramTests
    {
        /// <summary>
        /// Passing true makes GetType throw when the type or assembly is missing, so every test
        /// fails at construction instead of getting null.
        /// </summary>
        static readonly Type Program = Type.GetType("GarnoRo.Program, GarnoRo", true);
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        readonly string config;
        readonly string extractDir = Path.Combine(Path.GetTempPath(), "PRIROTO-RemoteSupport");

        public ProgramTests()
        {
            // Mono reads TMPDIR only once, so the extract folder is emptied instead of moved.
            string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // A new unique XDG_CONFIG_HOME means the config path does not exist when each test
            // starts.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            config = Path.Combine(home, "RustDesk", "config", "RustDesk2.toml");
            if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);
        }

        static object Call(string name)
        {
            // Invoking with a null target and no arguments works only for parameterless static
            // methods; an int result comes back boxed.
            return Program.GetMethod(name, Private).Invoke(null, null);
        }

        static string Line(string name, string setting)
        {
            // GetRawConstantValue requires Host, Relay, Key and ApiServer to be const fields; the
            // quotes match the single-quoted values WriteConfig writes.
            return name + " = '" + Program.GetField(setting, Private).GetRawConstantValue() + "'";
        }

        static byte[] Embedded()
        {
            using (Stream stream = Program.Assembly.GetManifestResourceStream("rustdesk.exe"))
            using (MemoryStream buffer = new MemoryStream()) { stream.CopyTo(buffer); return buffer.ToArray(); }
        }

        [Fact]
        public void LaunchWritesConfigAndExtractsClient()
        {
            Call("WriteConfig");
            string[] lines = File.ReadAllLines(config);
            // The blank line and the order give the expected layout: the top-level
            // rendezvous_server first, then the options table.
            Assert.Equal(new string[] { Line("rendezvous_server", "Host"), "", "[options]", Line("custom-rendezvous-server", "Host"),
                Line("relay-server", "Relay"), Line("key", "Key"), "approve-mode = 'click'", Line("api-server", "ApiServer") }, lines);

            string path = (string)Call("ExtractRustDesk");
            Assert.Equal(Path.Combine(extractDir, "rustdesk.exe"), path);
            Assert.Equal(Embedded(), File.ReadAllBytes(path));
        }

        [Fact]
        public void ExistingConfigIsMergedAndBackedUpOnce()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            string original = "a = 1\n[options]\nkey-x = 'keep'\nkey = 'old'\n[other]\nrendezvous_server = 'other'\n";
            File.WriteAllText(config, original);
            Call("WriteConfig");
            File.AppendAllText(config, "b = 2\n");
            // A second write after the append checks that the backup still holds the first
            // original content.
            Call("WriteConfig");

            string[] lines = File.ReadAllLines(config);
            // Only the first five and last three lines are asserted, so lines between them are not
            // checked.
            Assert.Equal(new string[] { Line("rendezvous_server", "Host"), "a = 1", "[options]", "key-x = 'keep'", Line("key", "Key") }, new ArraySegment<string>(lines, 0, 5));
            Assert.Equal(new string[] { "[other]", "rendezvous_server = 'other'", "b = 2" }, new ArraySegment<string>(lines, lines.Length - 3, 3));
            Assert.Equal(original, File.ReadAllText(config + ".priroto-backup"));
        }

        [Fact]
        public void IdenticalCopyIsReusedAndOtherReplaced()
        {
            string path = (string)Call("ExtractRustDesk");
            DateTime old = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(path, old);
            Call("ExtractRustDesk");
            // An unchanged write time shows that an identical copy is reused rather than
            // rewritten.
            Assert.Equal(old, File.GetLastWriteTime(path));

            File.WriteAllBytes(path, new byte[] { 1 });
            Assert.Equal(Embedded(), File.ReadAllBytes((string)Call("ExtractRustDesk")));

            // An immutable old copy is refused deletion with access denied, as a running exe is on Windows.
            File.WriteAllBytes(path, new byte[] { 1 });
            // chattr needs the immutable flag on the temp filesystem; the finally clears it so the
            // next constructor can delete the folder.
            Process.Start("chattr", "+i " + path).WaitForExit();
            try
            {
                string other = (string)Call("ExtractRustDesk");
                Assert.NotEqual(path, other);
                Assert.Equal(Embedded(), File.ReadAllBytes(other));
            }
            finally { Process.Start("chattr", "-i " + path).WaitForExit(); }
        }

        [Fact]
        public void PlaceholderKeyIsRefusedBeforeAnyFile()
        {
            // The error dialog is a form under Mono, so a timer on this thread closes it.
            Timer timer = new Timer() { Interval = 500, Enabled = true };
            // Closing only the first open form and then breaking avoids changing OpenForms while
            // it is being enumerated.
            timer.Tick += delegate(object sender, EventArgs e) { foreach (Form form in Application.OpenForms) { form.Close(); break; } };
            object code = Call("Main");
            timer.Stop();

            Assert.Equal(1, code);
            // Finding no config and no extract folder shows Main exits before any file is written.
            Assert.False(File.Exists(config));
            Assert.False(Directory.Exists(extractDir));
        }
    }
}
