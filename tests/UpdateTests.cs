/*
 * Exercises the update step that runs before the child starts, by placing pending.json jobs in the
 * update-staging folder of a per-test app folder and running one console start. Expected
 * behaviour: a bundle with a bad signature is refused and its version is added to failed-versions.
 * The pending job is removed and server.cjs and package.json stay untouched. Malformed,
 * blocklisted and missing-file jobs are cleared without verification. When Args runs a script
 * other than server.cjs, no apply step runs and the job is kept.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace ZaldeBex.Tests
{
    // A server.cjs child under node, in an app folder of the test's own. The signature check is
    // exercised up to its refusal only: no bundle here is signed with the built-in key.
    public class UpdateTests
    {
        const string Server = "setInterval(function () {}, 1000);\n";
        const string Package = "{\"name\":\"app\",\"version\":\"1.0.0\"}\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh app folder.
        /// </summary>
        readonly string _app = TestFiles.TempDir();

        string Staging { get { return Path.Combine(_app, "update-staging"); } }
        string Pending { get { return Path.Combine(Staging, "pending.json"); } }

        public UpdateTests()
        {
            File.WriteAllText(Path.Combine(_app, "server.cjs"), Server);
            File.WriteAllText(Path.Combine(_app, "package.json"), Package);
            Directory.CreateDirectory(Staging);
        }

        // Stages a bundle with its true SHA-256 and a signature that no key of the maker made.
        void Stage(string version, string stagedPath = null)
        {
            // The hash is written as lowercase hex without dashes, matching the bundle file's real
            // contents, so only the signature can fail.
            string bundle = Path.Combine(Staging, "bundle.cjs");
            File.WriteAllText(bundle, "console.log('bundle " + version + "');\n");
            string sha;
            using (SHA256 h = SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(File.ReadAllBytes(bundle))).Replace("-", "").ToLowerInvariant();
            // The fixed seed gives the same 64 signature bytes on every run, so the result does
            // not vary from run to run.
            byte[] sig = new byte[64];
            new Random(7).NextBytes(sig);
            string sigPath = Path.Combine(Staging, "bundle.sig");
            File.WriteAllText(sigPath, Convert.ToBase64String(sig));
            // stagedPath can be overridden so a job can point at a bundle that does not exist.
            File.WriteAllText(Pending, "{\"version\":\"" + version + "\",\"sha256\":\"" + sha + "\",\"stagedPath\":\""
                + (stagedPath ?? bundle) + "\",\"sigPath\":\"" + sigPath + "\"}");
        }

        // One boundary and one start through the console path, then stop; returns that run's log.
        string RunOnce(string args = "server.cjs")
        {
            string logPath = Path.Combine(_app, "zaldebex-svc.log");
            // Deleting the previous run's log means WaitForLog matches only this run's lines;
            // File.Delete does not throw when the file is absent.
            File.Delete(logPath);
            ChildService svc = new ChildService(TestFiles.LoadConfig(_app,
                "Exe=node", "Args=" + args, "WorkingDir=" + _app, "RestartDelayMs=60000"));
            svc.StartConsole();
            try { return TestFiles.WaitForLog(logPath, "started child pid"); }
            finally { svc.StopConsole(); }
        }

        [Fact]
        public void BundleNotSignedWithTheBuiltInKeyIsRefusedAndBlocklisted()
        {
            Stage("2.0.0");
            string log = RunOnce();
            Assert.Contains("VERIFY FAILED for 2.0.0", log);
            // The refusal must be logged before the child starts, which shows verification runs
            // ahead of the start.
            Assert.True(log.IndexOf("VERIFY FAILED") < log.IndexOf("started child pid"), log);
            Assert.Contains("2.0.0", File.ReadAllLines(Path.Combine(Staging, "failed-versions")));
            Assert.False(File.Exists(Pending));
            Assert.Equal(Server, File.ReadAllText(Path.Combine(_app, "server.cjs")));
            Assert.Equal(Package, File.ReadAllText(Path.Combine(_app, "package.json")));
        }

        [Fact]
        public void BadBlocklistedOrMissingJobsAreClearedWithoutVerify()
        {
            // This job has no stagedPath or sigPath, so it is expected to be treated as a bad job.
            File.WriteAllText(Pending, "{\"version\":\"2.0.0\",\"sha256\":\"ab\"}");
            Assert.Contains("apply: bad job, clearing", RunOnce());
            Assert.False(File.Exists(Pending));

            // The version is blocklisted before the job is staged, so no VERIFY line should appear
            // at all.
            File.WriteAllText(Path.Combine(Staging, "failed-versions"), "2.0.0\n");
            Stage("2.0.0");
            string log = RunOnce();
            Assert.Contains("apply: 2.0.0 blocklisted, clearing", log);
            Assert.DoesNotContain("VERIFY", log);
            Assert.False(File.Exists(Pending));

            Stage("3.0.0", Path.Combine(Staging, "no-such-bundle.cjs"));
            Assert.Contains("apply: staged files missing, clearing", RunOnce());
            Assert.False(File.Exists(Pending));

            // With Args naming other.cjs instead of server.cjs, no apply: line is expected and
            // pending.json stays in place.
            File.WriteAllText(Path.Combine(_app, "other.cjs"), Server);
            Stage("3.0.0");
            Assert.DoesNotContain("apply:", RunOnce("other.cjs"));
            Assert.True(File.Exists(Pending));
        }
    }
}
