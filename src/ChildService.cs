/*
 * Runs as a Windows service, or in console mode, that keeps one configured child process alive. A
 * background monitor thread starts the child with its output appended to the log, waits for it to
 * exit, sleeps the restart delay and starts it again, until a stop or shutdown sets _stopping.
 * When the child's arguments name server.cjs, each gap between runs is also an update boundary.
 * There, a bundle described by update-staging/pending.json is checked by a node script against the
 * embedded public key, swapped in with .prev backups, and health-checked after the next start. A
 * failed health check blocklists the version and kills the child, so the following boundary
 * restores the backups.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace ZaldeBex
{
    /// <summary>
    /// State is shared across threads: the monitor thread spawns children and does the boundary
    /// work, while stop requests and output callbacks arrive on other threads. The volatile flags
    /// carry decisions from the health gate to the next boundary.
    /// </summary>
    public class ChildService : ServiceBase
    {
        // --- self-update trust anchor ---
        // Ed25519 public key (raw 32 bytes, base64) used to verify staged update bundles.
        private const string UV_UPDATE_PUBKEY_B64 = "MpzBBHyed4vhZU+tdVkBb8loN5of02/cKQbDN763GDY=";
        // Verify a staged bundle with node: SHA-256 must match and the Ed25519 signature must be valid.
        // Bundle path, signature path and expected sha are passed as argv.
        private const string UV_VERIFY_SCRIPT =
          "const c=require('crypto'),f=require('fs');" +
          "const b=f.readFileSync(process.argv[1]);const sig=f.readFileSync(process.argv[2],'utf8').trim();const sha=process.argv[3];" +
          "const PK='" + UV_UPDATE_PUBKEY_B64 + "';" +
          "if(c.createHash('sha256').update(b).digest('hex')!==sha)process.exit(1);" +
          "const raw=Buffer.from(PK,'base64');const der=Buffer.concat([Buffer.from('302a300506032b6570032100','hex'),raw]);" +
          "const key=c.createPublicKey({key:der,format:'der',type:'spki'});" +
          "process.exit(c.verify(null,b,key,Buffer.from(sig,'base64'))?0:1);";


        private readonly Config _cfg;
        /// <summary>
        /// Replaced on each loop pass and read by KillChild from the stop thread, so it may be a
        /// previous, already exited process; the HasExited check covers that.
        /// </summary>
        private Process _child;
        private Thread _monitor;
        /// <summary>
        /// Set by Shutdown and polled by the monitor loop, the restart delay and the health gate.
        /// It is volatile so the monitor sees it without a lock.
        /// </summary>
        private volatile bool _stopping;
        private volatile string _pendingApplyVersion;  // version awaiting health-gate after apply
        private volatile bool _rollbackPending;        // health-gate failed -> do rollback before next start
        /// <summary>
        /// Serializes Log and AppendRaw, because the stdout and stderr callbacks and the monitor
        /// thread write the same file at once.
        /// </summary>
        private readonly object _logLock = new object();

        public ChildService(Config cfg)
        {
            _cfg = cfg;
            ServiceName = cfg.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        // Run as a real console app for testing: same supervision, Ctrl+C stops the child.
        public void StartConsole() { OnStart(null); }
        public void StopConsole() { OnStop(); }

        /// <summary>
        /// Returns at once by moving all supervision onto a background thread. The args are
        /// ignored, and console mode passes null.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _stopping = false;
            Log("service starting");
            _monitor = new Thread(MonitorLoop);
            // Background, so a blocked child wait or boundary step cannot keep the process alive
            // once Main returns.
            _monitor.IsBackground = true;
            _monitor.Start();
        }

        protected override void OnStop() { Shutdown("stop"); }
        protected override void OnShutdown() { Shutdown("shutdown"); }

        /// <summary>
        /// Order matters: _stopping is set before the kill so that when WaitForExit returns, the
        /// loop breaks instead of respawning. The join waits at most 8 s, then returns anyway.
        /// </summary>
        private void Shutdown(string why)
        {
            _stopping = true;
            Log("service " + why + " - terminating child");
            KillChild();
            try { if (_monitor != null) _monitor.Join(8000); } catch { }
        }

        /// <summary>
        /// Any I/O failure, such as a missing log directory, is swallowed so logging cannot stop
        /// supervision. Each line gets a local timestamp and a tag.
        /// </summary>
        private void Log(string msg)
        {
            try
            {
                lock (_logLock)
                {
                    File.AppendAllText(_cfg.LogFile,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [zaldebex-svc] " + msg + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Child output lines are written verbatim, without a timestamp, under the same lock as
        /// Log.
        /// </summary>
        private void AppendRaw(string line)
        {
            try
            {
                lock (_logLock)
                {
                    File.AppendAllText(_cfg.LogFile, line + Environment.NewLine);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each pass does the boundary work (server hosts only), spawns the child, optionally
        /// health-gates it, blocks until exit, then waits the restart delay. _stopping is rechecked
        /// after every blocking step.
        /// </summary>
        private void MonitorLoop()
        {
            while (!_stopping)
            {
                // Boundary: only when no child is running (pre-start), never applies mid-run.
                if (IsServerHost())
                {
                    try
                    {
                        // Cleared before the call: a rollback that finds the target locked sets
                        // _rollbackPending again itself, so the retry is not lost.
                        if (_rollbackPending) { _rollbackPending = false; RestoreRollback(); }
                        else TryApplyPending();
                    }
                    catch (Exception ue) { Log("apply boundary error: " + ue.Message); }
                }
                // A stop during the boundary (verify, locked-file wait) must not start a new child.
                if (_stopping) break;

                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = _cfg.Exe;
                    psi.Arguments = _cfg.Args;       // must already be CreateProcess-quoted
                    psi.WorkingDirectory = _cfg.WorkingDir;
                    // UseShellExecute must be false for output redirection and custom environment
                    // variables to work.
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    psi.CreateNoWindow = true;
                    // Env entries from the config are layered onto the inherited environment and
                    // override variables of the same name.
                    foreach (KeyValuePair<string, string> kv in _cfg.Env)
                        psi.EnvironmentVariables[kv.Key] = kv.Value;

                    // Releases the handle of the previous child, which has already exited, before
                    // replacing it.
                    if (_child != null) _child.Dispose();   // the previous, exited child
                    _child = new Process();
                    _child.StartInfo = psi;
                    _child.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) AppendRaw(e.Data); };
                    _child.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) AppendRaw(e.Data); };
                    _child.Start();
                    // Asynchronous line reading starts right after Start so the child's output
                    // pipes are drained while it runs.
                    _child.BeginOutputReadLine();
                    _child.BeginErrorReadLine();
                    Log("started child pid " + _child.Id + ": " + _cfg.Exe + " " + _cfg.Args);

                    // Post-apply health-gate: server is the newly applied version.
                    string expect = _pendingApplyVersion;
                    // Read and cleared once, so only the first start after a swap is gated. The
                    // gate blocks this thread for up to 90 s while the child runs, before
                    // WaitForExit.
                    if (expect != null)
                    {
                        _pendingApplyVersion = null;
                        HealthGateAfterApply(expect);
                    }

                    // Returns when the child exits on its own or when KillChild ends it.
                    _child.WaitForExit();
                    int code = -1;
                    try { code = _child.ExitCode; } catch { }
                    Log("child exited (code " + code + ")");
                }
                catch (Exception ex)
                {
                    Log("spawn error: " + ex.Message);
                }

                // A stop that ended the child leaves the loop here, before any delay. The delay
                // sleeps in 200 ms slices so a stop ends it quickly: RestartDelayMs 3000 gives 15
                // slices, and 0 or a negative value skips it.
                if (_stopping) break;

                // restart delay
                for (int waited = 0; !_stopping && waited < _cfg.RestartDelayMs; waited += 200)
                    Thread.Sleep(200);
                if (!_stopping) Log("restarting child after " + _cfg.RestartDelayMs + "ms");
            }
            Log("monitor loop exited");
        }

        /// <summary>
        /// Update handling is enabled only when Args contains server.cjs, in any letter case. Any
        /// other child is only supervised.
        /// </summary>
        private bool IsServerHost()
        {
            return _cfg.Args != null && _cfg.Args.IndexOf("server.cjs", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private string AppDir()
        {
            return string.IsNullOrEmpty(_cfg.WorkingDir) ? "." : _cfg.WorkingDir;
        }
        /// <summary>
        /// Treats the whole trimmed Args as a path under AppDir. For example, WorkingDir D:\app and
        /// Args server.cjs give D:\app\server.cjs, with its backup at D:\app\server.cjs.prev. An
        /// absolute Args replaces AppDir.
        /// </summary>
        private string ServerCjs()
        {
            string a = _cfg.Args == null ? "" : _cfg.Args.Trim();
            return Path.Combine(AppDir(), a);
        }
        private string PrevPath() { return ServerCjs() + ".prev"; }
        /// <summary>
        /// package.json is taken from the server script's own directory, which need not be AppDir.
        /// </summary>
        private string PkgJson() { return Path.Combine(Path.GetDirectoryName(ServerCjs()), "package.json"); }
        private string StageDir() { return Path.Combine(AppDir(), "update-staging"); }
        private string PendingPath() { return Path.Combine(StageDir(), "pending.json"); }
        /// <summary>
        /// failed-versions holds one blocklisted version per line.
        /// </summary>
        private string BlocklistPath() { return Path.Combine(StageDir(), "failed-versions"); }

        /// <summary>
        /// Port for the local health check. PORT wins over SERVER_PORT, and a missing, non-numeric
        /// or non-positive value falls back to 5173. For example, PORT=abc with SERVER_PORT=8080
        /// gives 5173, because SERVER_PORT is consulted only when PORT is absent.
        /// </summary>
        private int Port()
        {
            string p = null;
            if (_cfg.Env.ContainsKey("PORT")) p = _cfg.Env["PORT"];
            else if (_cfg.Env.ContainsKey("SERVER_PORT")) p = _cfg.Env["SERVER_PORT"];
            int v;
            if (p != null && int.TryParse(p, out v) && v > 0) return v;
            return 5173;
        }

        /// <summary>
        /// Returns the text of the first "key":"value" pair anywhere in the input, up to the next
        /// double quote, without unescaping. No match or a non-string value gives null.
        /// </summary>
        private static string JsonStr(string json, string key)
        {
            try
            {
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares each trimmed line exactly with the version. An unreadable file counts as not
        /// blocklisted.
        /// </summary>
        private bool IsBlocklisted(string ver)
        {
            try
            {
                if (File.Exists(BlocklistPath()))
                    foreach (string l in File.ReadAllLines(BlocklistPath()))
                        if (l.Trim() == ver) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Appends without checking for duplicates. A failed write is ignored, so the version is
        /// not recorded.
        /// </summary>
        private void Blocklist(string ver)
        {
            try { File.AppendAllText(BlocklistPath(), ver + Environment.NewLine); } catch { }
        }
        private void ClearPending()
        {
            try { if (File.Exists(PendingPath())) File.Delete(PendingPath()); } catch { }
        }

        // Quotes one value as a single CreateProcess argument.
        private static string QuoteArg(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            // Backslashes are counted rather than written until the next character decides how
            // they appear: doubled plus one before a quote, as-is before other characters, and
            // doubled before the closing quote. For example, C:\dir\ becomes "C:\dir\\", a"b
            // becomes "a\"b", and null becomes "".
            int slashes = 0;
            foreach (char ch in s ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', slashes); sb.Append(ch); }
                slashes = 0;
            }
            sb.Append('\\', slashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        // Independent pre-apply signature/SHA verify against the built-in trust anchor.
        private bool VerifyStaged(string bundlePath, string sigPath, string sha)
        {
            // Runs the configured child executable as the node interpreter. Exit code 0 means both
            // the hash and the signature passed; a failed start, a timeout or an exception returns
            // false.
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = _cfg.Exe;  // node.exe
                // The script uses only single quotes, so wrapping it in double quotes keeps it as
                // one -e argument. The three quoted values arrive as process.argv[1] to [3].
                psi.Arguments = "-e \"" + UV_VERIFY_SCRIPT + "\" " + QuoteArg(bundlePath) + " " + QuoteArg(sigPath) + " " + QuoteArg(sha);
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = AppDir();
                using (Process p = Process.Start(psi))
                {
                    // Node gets 30 s; a hung verifier is killed and counted as a failure.
                    if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return false; }
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex) { Log("verify error: " + ex.Message); return false; }
        }

        // Brief retry while another process lets go of the handle (bounded ~10s).
        private bool WaitUnlocked(string file, int tries)
        {
            // Probes by opening the file with FileShare.None, which fails while any other handle
            // is open. 20 tries at 500 ms give about 10 s, and a missing file fails every try.
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    return true;
                }
                catch { Thread.Sleep(500); }
            }
            return false;
        }

        /// <summary>
        /// Rewrites every "version":"..." string pair in package.json to the new version. A missing
        /// file is skipped, and errors are logged without undoing the swap.
        /// </summary>
        private void StampVersion(string pkgPath, string ver)
        {
            try
            {
                if (!File.Exists(pkgPath)) return;
                string txt = File.ReadAllText(pkgPath);
                string upd = System.Text.RegularExpressions.Regex.Replace(
                    txt, "\"version\"\\s*:\\s*\"[^\"]*\"", "\"version\":\"" + ver + "\"");
                File.WriteAllText(pkgPath, upd);
            }
            catch (Exception ex) { Log("stamp version error: " + ex.Message); }
        }

        // Called at Boundary (no child running). Verify + swap, never during a run.
        private void TryApplyPending()
        {
            string p = PendingPath();
            if (!File.Exists(p)) return;
            string json;
            try { json = File.ReadAllText(p); }
            catch { return; }
            string ver = JsonStr(json, "version");
            string sha = JsonStr(json, "sha256");
            string staged = JsonStr(json, "stagedPath");
            string sig = JsonStr(json, "sigPath");
            // All four fields are required. Malformed, blocklisted or incomplete jobs are deleted
            // so they are not retried at every boundary.
            if (ver == null || sha == null || staged == null || sig == null)
            {
                Log("apply: bad job, clearing"); ClearPending(); return;
            }
            if (IsBlocklisted(ver)) { Log("apply: " + ver + " blocklisted, clearing"); ClearPending(); return; }
            if (!File.Exists(staged) || !File.Exists(sig)) { Log("apply: staged files missing, clearing"); ClearPending(); return; }
            // Verification failure blocklists the version, so any later job with the same version
            // is refused before verification.
            if (!VerifyStaged(staged, sig, sha))
            {
                Log("apply: VERIFY FAILED for " + ver + " — refusing + blocklisting");
                Blocklist(ver); ClearPending(); return;
            }
            string serverCjs = ServerCjs();
            string prev = PrevPath();
            string pkg = PkgJson();
            try
            {
                // Returning without ClearPending keeps the job for the next boundary, after the
                // next child run ends.
                if (!WaitUnlocked(serverCjs, 20))
                {
                    Log("apply: " + serverCjs + " still locked, aborting this cycle"); return;
                }
                // Order: back up the script and package.json, overwrite the script, stamp the
                // version, then clear the job. An exception partway jumps to the restore below.
                if (File.Exists(prev)) File.Delete(prev);
                File.Copy(serverCjs, prev, true);
                if (File.Exists(pkg)) File.Copy(pkg, pkg + ".prev", true);
                File.Copy(staged, serverCjs, true);
                StampVersion(pkg, ver);
                ClearPending();
                try { File.Delete(staged); } catch { }
                try { File.Delete(sig); } catch { }
                // The monitor picks this up right after the next spawn and runs the health gate.
                _pendingApplyVersion = ver;
                Log("apply: swapped server.cjs -> " + ver + " (backup .prev); health-gating after restart");
            }
            catch (Exception ex)
            {
                Log("apply: swap error: " + ex.Message + " — restoring");
                try
                {
                    // Restores from whatever backups exist. The job is cleared even if the restore
                    // fails, so the same bundle is not retried every cycle.
                    if (File.Exists(prev)) File.Copy(prev, serverCjs, true);
                    if (File.Exists(pkg + ".prev")) File.Copy(pkg + ".prev", pkg, true);
                }
                catch { }
                ClearPending();
            }
        }

        /// <summary>
        /// Copies server.cjs.prev and package.json.prev back over the live files, then deletes the
        /// backups, so a repeated rollback finds nothing to restore. With no .prev it only logs.
        /// </summary>
        private void RestoreRollback()
        {
            try
            {
                string serverCjs = ServerCjs();
                string prev = PrevPath();
                string pkg = PkgJson();
                if (!File.Exists(prev)) { Log("rollback: no .prev to restore"); return; }
                if (!WaitUnlocked(serverCjs, 20)) { Log("rollback: target locked, retry next cycle"); _rollbackPending = true; return; }
                File.Copy(prev, serverCjs, true);
                if (File.Exists(pkg + ".prev")) File.Copy(pkg + ".prev", pkg, true);
                File.Delete(prev);
                try { if (File.Exists(pkg + ".prev")) File.Delete(pkg + ".prev"); } catch { }
                Log("rollback: restored previous server.cjs + version");
            }
            catch (Exception ex) { Log("rollback error: " + ex.Message); }
        }

        /// <summary>
        /// Polls the child's local /api/health every 3 s for up to 90 s until its JSON reports the
        /// expected version; request and parse errors count as not yet healthy. On timeout the
        /// version is blocklisted and the child is killed.
        /// </summary>
        private void HealthGateAfterApply(string expectedVer)
        {
            Log("health-gate: waiting up to 90s for /api/health version == " + expectedVer);
            string url = "http://127.0.0.1:" + Port() + "/api/health";
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            while (!_stopping && DateTime.UtcNow < deadline)
            {
                try
                {
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                    {
                        wc.Headers[System.Net.HttpRequestHeader.Accept] = "application/json";
                        string body = wc.DownloadString(url);
                        string v = JsonStr(body, "version");
                        if (v == expectedVer) { Log("health-gate: OK, running " + v); return; }
                    }
                }
                catch { }
                Thread.Sleep(3000);
            }
            // A stop during the gate skips blocklisting and rollback, so the swapped version stays
            // in place ungated.
            if (_stopping) return;
            Log("health-gate: FAILED for " + expectedVer + " — rolling back + blocklisting");
            Blocklist(expectedVer);
            _rollbackPending = true;
            KillChild();   // monitor loop restarts -> Boundary sees _rollbackPending -> RestoreRollback
        }

        /// <summary>
        /// Uses taskkill /F /T so processes started by the child are ended along with it, and waits
        /// at most 5 s for taskkill. Errors, such as the child exiting between the HasExited check
        /// and reading Id, are logged.
        /// </summary>
        private void KillChild()
        {
            try
            {
                Process p = _child;
                if (p != null && !p.HasExited)
                {
                    Process t = new Process();
                    t.StartInfo.FileName = "taskkill.exe";
                    t.StartInfo.Arguments = "/F /T /PID " + p.Id;   // whole tree
                    t.StartInfo.UseShellExecute = false;
                    t.StartInfo.CreateNoWindow = true;
                    t.Start();
                    t.WaitForExit(5000);
                }
            }
            catch (Exception ex) { Log("kill error: " + ex.Message); }
        }

        /// <summary>
        /// Exit codes are 2 for no config path, 3 for a config load failure and 0 otherwise. The
        /// first non-flag argument is the config path and later ones are ignored; --console may
        /// appear anywhere.
        /// </summary>
        public static int Main(string[] argv)
        {
            bool console = false;
            string cfgPath = null;
            foreach (string a in argv)
            {
                if (string.Equals(a, "--console", StringComparison.OrdinalIgnoreCase)) console = true;
                else if (cfgPath == null) cfgPath = a;
            }
            if (cfgPath == null)
            {
                System.Console.Error.WriteLine("usage: zaldebex-svc <config> [--console]");
                return 2;
            }
            Config cfg;
            try { cfg = Config.Load(cfgPath); }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine("config error: " + ex.Message);
                return 3;
            }
            ChildService svc = new ChildService(cfg);
            if (console)
            {
                System.Console.WriteLine("[console] hosting " + cfg.ServiceName + " -> " + cfg.Exe + " " + cfg.Args + "  (Ctrl+C to stop)");
                svc.StartConsole();
                ManualResetEvent done = new ManualResetEvent(false);
                // Setting Cancel keeps Ctrl+C from ending the process, so StopConsole can kill the
                // child tree and join the monitor first.
                System.Console.CancelKeyPress += delegate(object s, ConsoleCancelEventArgs e) {
                    e.Cancel = true;
                    done.Set();
                };
                done.WaitOne();
                svc.StopConsole();
                return 0;
            }
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(svc);
            return 0;
        }
    }
}
