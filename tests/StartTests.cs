/*
 * Checks the exit codes and error text that ChildService.Main gives for a bad command line or
 * config, and the rules Config.Load applies to a config file written to disk. RunMain captures
 * standard error around each Main call so the tests can assert on the messages.
 */
using System.IO;
using Xunit;

namespace ZaldeBex.Tests
{
    public class StartTests
    {
        static int RunMain(out string stderr, params string[] argv)
        {
            // Console.Error is swapped and then restored in finally, so a Main that throws cannot
            // leave later tests writing into this StringWriter; stderr is read only after the
            // restore.
            TextWriter saved = System.Console.Error;
            StringWriter err = new StringWriter();
            System.Console.SetError(err);
            try { return ChildService.Main(argv); }
            finally { System.Console.SetError(saved); stderr = err.ToString(); }
        }

        [Fact]
        public void MainRefusesAMissingOrBadConfig()
        {
            string err;
            // With no arguments at all, Main is expected to return 2 and print the usage line.
            Assert.Equal(2, RunMain(out err));
            Assert.Contains("usage: zaldebex-svc <config> [--console]", err);

            string dir = TestFiles.TempDir();
            // A config path that does not exist gives exit code 3, and --console does not change
            // that.
            Assert.Equal(3, RunMain(out err, Path.Combine(dir, "missing.conf"), "--console"));
            Assert.Contains("config error", err);

            string noExe = Path.Combine(dir, "no-exe.conf");
            // An Exe key with an empty value counts as missing, so this also gives exit code 3.
            File.WriteAllText(noExe, "Args=server.cjs\nExe=\n");
            Assert.Equal(3, RunMain(out err, noExe));
            Assert.Contains("config error: Exe is required", err);
        }

        [Fact]
        public void ConfigLoadRules()
        {
            string dir = TestFiles.TempDir();
            // Expected rules: blank lines and lines starting with # are skipped, whitespace around
            // keys and values is trimmed, and only the first '=' splits a line, so later '=' stay
            // in the value. A repeated Env key keeps its last value, which leaves two entries, and
            // "3s" is read as 3000 ms.
            Config c = TestFiles.LoadConfig(dir,
                "# a comment",
                "",
                "  Exe = /bin/node  ",
                "#Exe=commented-out",
                "Args=--opt=a=b server.cjs",
                "WorkingDir=/srv/app",
                "Env.PORT=80",
                "Env.PORT=8080",
                "Env.MODE=x=y",
                "RestartDelayMs=3s");
            Assert.Equal("/bin/node", c.Exe);
            Assert.Equal("--opt=a=b server.cjs", c.Args);
            Assert.Equal("8080", c.Env["PORT"]);
            Assert.Equal("x=y", c.Env["MODE"]);
            Assert.Equal(2, c.Env.Count);
            Assert.Equal(3000, c.RestartDelayMs);
            // Without a LogFile key, the log sits in WorkingDir, or in "." when no WorkingDir is
            // set.
            Assert.Equal(Path.Combine("/srv/app", "zaldebex-svc.log"), c.LogFile);

            c = TestFiles.LoadConfig(dir, "Exe=x", "RestartDelayMs=250");
            Assert.Equal(250, c.RestartDelayMs);
            Assert.Equal(Path.Combine(".", "zaldebex-svc.log"), c.LogFile);
        }
    }
}
