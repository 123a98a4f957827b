using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZaldeBex.Tests
{
    // Temporary folders, config files, log polling and /proc reads shared by the tests.
    static class TestFiles
    {
        public static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "zaldebex-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Writes the config into dir and loads it as Main does.
        public static Config LoadConfig(string dir, params string[] lines)
        {
            string path = Path.Combine(dir, "test.conf");
            File.WriteAllLines(path, lines);
            return Config.Load(path);
        }

        public static string ReadLog(string path)
        {
            try { return File.ReadAllText(path); } catch (IOException) { return ""; }
        }

        // Polls the log until it holds the text the given number of times, failing after 20s.
        public static string WaitForLog(string path, string text, int times = 1)
        {
            for (int i = 0; i < 200; i++)
            {
                string log = ReadLog(path);
                if (Count(log, text) >= times) return log;
                Thread.Sleep(100);
            }
            Assert.Fail("log never showed \"" + text + "\":\n" + ReadLog(path));
            return null;
        }

        public static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        public static int ChildPid(string log)
        {
            string rest = log.Substring(log.IndexOf("started child pid ") + "started child pid ".Length);
            return int.Parse(rest.Substring(0, rest.IndexOf(':')));
        }

        // The fields of /proc/<pid>/stat after the command name: state, ppid, ...; null when gone.
        static string[] Stat(int pid)
        {
            try
            {
                string s = File.ReadAllText("/proc/" + pid + "/stat");
                return s.Substring(s.LastIndexOf(')') + 2).Split(' ');
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        // A zombie has ended: it only waits to be reaped by its parent.
        public static bool Alive(int pid)
        {
            string[] st = Stat(pid);
            return st != null && st[0] != "Z";
        }

        public static int[] ChildrenOf(int pid)
        {
            return Directory.GetDirectories("/proc").Select(Path.GetFileName)
                .Where(n => n.All(char.IsDigit)).Select(int.Parse)
                .Where(p => { string[] st = Stat(p); return st != null && st[1] == pid.ToString(); })
                .ToArray();
        }
    }
}
