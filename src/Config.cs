/*
 * Reads the supervisor's settings from a key=value text file. Blank lines and # comments are
 * skipped, Env.-prefixed keys fill the child's environment, and unknown keys are ignored. Exe is
 * mandatory, and a missing LogFile defaults to zaldebex-svc.log in the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZaldeBex
{
    public class Config
    {
        public string ServiceName = "zaldebex-svc";
        public string Exe = "";
        public string Args = "";
        public string WorkingDir = "";
        public string LogFile = "";
        public int RestartDelayMs = 3000;
        public Dictionary<string, string> Env = new Dictionary<string, string>();

        public static Config Load(string path)
        {
            Config c = new Config();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // Splits at the first =, so values may contain = themselves. For example,
                // Env.OPTS=a=b stores OPTS as a=b.
                int i = line.IndexOf('=');
                if (i < 0) continue;
                string key = line.Substring(0, i).Trim();
                string val = line.Substring(i + 1).Trim();
                // Keys match case-sensitively, and a later duplicate overwrites an earlier one.
                if (key.StartsWith("Env."))
                {
                    c.Env[key.Substring(4)] = val;
                    continue;
                }
                switch (key)
                {
                    case "ServiceName": c.ServiceName = val; break;
                    case "Exe": c.Exe = val; break;
                    case "Args": c.Args = val; break;
                    case "WorkingDir": c.WorkingDir = val; break;
                    case "LogFile": c.LogFile = val; break;
                    // A value that does not parse keeps the 3000 default.
                    case "RestartDelayMs": int d; if (int.TryParse(val, out d)) c.RestartDelayMs = d; break;
                }
            }
            if (c.Exe == "") throw new Exception("Exe is required");
            if (c.LogFile == "")
                c.LogFile = Path.Combine(c.WorkingDir == "" ? "." : c.WorkingDir, "zaldebex-svc.log");
            return c;
        }
    }
}
