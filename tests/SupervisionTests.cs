/*
 * Runs ChildService end to end against real processes on Linux. It starts the service through the
 * console path, or as a mono-service host in service mode, and follows it through its log file.
 * TestFiles polls that log and reads /proc to see which processes are still alive. Covers
 * restarting after the configured delay, ending the whole process tree on stop, and stopping on
 * SIGTERM.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZaldeBex.Tests
{
    // The child is ended through taskkill.exe, so stubs/ must come first on PATH (see README).
    public class SupervisionTests
    {
        [Fact]
        public void ChildOutputAndEnvReachTheLogAndTheChildIsRestartedAfterTheDelay()
        {
            string dir = TestFiles.TempDir();
            string logPath = Path.Combine(dir, "svc.log");
            ChildService svc = new ChildService(TestFiles.LoadConfig(dir,
                "Exe=/bin/sh", "Args=-c \"echo out-$GREETING\"", "Env.GREETING=hello",
                "WorkingDir=" + dir, "LogFile=" + logPath, "RestartDelayMs=2000"));
            svc.StartConsole();
            try
            {
                TestFiles.WaitForLog(logPath, "child exited (code 0)");
                // The child exits at once. One second later is still inside the 2000 ms restart
                // delay, so exactly one start proves the delay is honoured rather than only that a
                // restart happens.
                Thread.Sleep(1000);
                Assert.Equal(1, TestFiles.Count(TestFiles.ReadLog(logPath), "started child pid"));
                // WaitForLog then waits, up to its 20 s limit, for the second start after the
                // delay.
                string log = TestFiles.WaitForLog(logPath, "started child pid", 2);
                Assert.Contains("restarting child after 2000ms", log);
                Assert.Contains("out-hello", log);
            }
            finally { svc.StopConsole(); }
        }

        [Fact]
        public void StopEndsTheWholeChildTree()
        {
            string dir = TestFiles.TempDir();
            string logPath = Path.Combine(dir, "svc.log");
            ChildService svc = new ChildService(TestFiles.LoadConfig(dir,
                "Exe=/bin/sh", "Args=-c \"sleep 300 & wait\"", "LogFile=" + logPath));
            svc.StartConsole();
            int pid = TestFiles.ChildPid(TestFiles.WaitForLog(logPath, "started child pid"));
            int[] sleeps = null;
            // Polls up to 100 times at 50 ms intervals, about 5 s, until the background sleep
            // shows up with sh's pid as its parent.
            for (int i = 0; i < 100 && (sleeps == null || sleeps.Length == 0); i++)
            {
                Thread.Sleep(50);
                sleeps = TestFiles.ChildrenOf(pid);
            }
            Assert.NotEmpty(sleeps);

            svc.StopConsole();
            // Alive counts a zombie as ended, so a process that was killed but not yet reaped
            // still passes.
            Assert.False(TestFiles.Alive(pid), "child still running");
            Assert.False(sleeps.Any(TestFiles.Alive), "grandchild still running");
            // "monitor loop exited" must be the last log line, so nothing is logged after stop
            // returns; the \r is dropped so CRLF line endings also match.
            Assert.EndsWith("monitor loop exited\n", TestFiles.ReadLog(logPath).Replace("\r", ""));
        }

        [Fact]
        public void ServiceModeUnderMonoServiceStopsOnSigterm()
        {
            string dir = TestFiles.TempDir();
            string logPath = Path.Combine(dir, "svc.log");
            string conf = Path.Combine(dir, "svc.conf");
            string lockFile = Path.Combine(dir, "svc.lock");
            File.WriteAllLines(conf, new[] { "Exe=/bin/sleep", "Args=300", "LogFile=" + logPath });
            string exe = typeof(ChildService).Assembly.Location;
            // --no-daemon keeps mono-service in the foreground so WaitForExit can watch it. -l
            // names the lock file whose contents are read below as the pid that receives SIGTERM.
            Process host = Process.Start(new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + lockFile + " " + exe + " " + conf) { UseShellExecute = false });
            try
            {
                int pid = TestFiles.ChildPid(TestFiles.WaitForLog(logPath, "started child pid"));
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                Assert.True(host.WaitForExit(20000), "mono-service did not exit");
                string log = TestFiles.ReadLog(logPath);
                Assert.Contains("service stop - terminating child", log);
                Assert.Contains("monitor loop exited", log);
                Assert.False(TestFiles.Alive(pid), "child still running");
            }
            finally { if (!host.HasExited) host.Kill(); }
        }
    }
}
