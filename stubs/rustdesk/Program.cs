// Stand-in for the real remote-support client (rustdesk.exe), a host program that is not rebuilt
// here. It only reads the config that the launcher wrote and prints the settings it found.
using System;
using System.IO;
using System.Text;

namespace GarnoRo.Stub
{
    internal static class Program
    {
        static int Main()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "RustDesk2.toml");
            if (!File.Exists(path))
            {
                Console.WriteLine("설정 파일이 없습니다: " + path);
                return 1;
            }

            Console.WriteLine("설정 파일: " + path);
            string section = "";
            foreach (string raw in File.ReadAllLines(path, new UTF8Encoding(false)))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                // Section headers prefix the names below them, as in "options.key".
                if (line.StartsWith("[", StringComparison.Ordinal)) section = line.Trim('[', ']') + ".";
                else if (equals > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                    Console.WriteLine(section + line.Substring(0, equals).Trim() + " = " + line.Substring(equals + 1).Trim().Trim('\''));
            }
            return 0;
        }
    }
}
