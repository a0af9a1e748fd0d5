using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TrainEdge.Tests
{
    static class Helpers
    {
        public static string NewDir()
        {
            return Path.Combine(Path.GetTempPath(), "te_test_" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>The checkout's root, found from the test's build folder.</summary>
        public static string Root
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
                return d;
            }
        }

        /// <summary>A folder of game files: pairs of relative path and text content.</summary>
        public static string Game(params string[] pathsAndTexts)
        {
            string dir = NewDir();
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string p = Path.Combine(dir, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllText(p, pathsAndTexts[i + 1]);
            }
            return dir;
        }

        /// <summary>Polls until done or the time is up; returns whether it got done.</summary>
        public static bool WaitUntil(Func<bool> done, int seconds = 30)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < seconds)
            {
                if (done()) return true;
                Thread.Sleep(100);
            }
            return done();
        }
    }

    /// <summary>stubs/update-server.py on a free loopback port, serving a published folder.</summary>
    sealed class StubServer : IDisposable
    {
        public readonly string Url, Out = Helpers.NewDir();
        readonly List<string> log = new List<string>();
        readonly Process proc;

        public StubServer(string game, string version, string extra = "")
        {
            proc = Process.Start(Python(game, version, "--port 0 " + extra));
            proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            proc.BeginErrorReadLine();
            string line;
            while ((line = proc.StandardOutput.ReadLine()) != null && !line.StartsWith("serving ")) { }
            Url = line.Substring("serving ".Length);
        }

        public void Publish(string game, string version, string extra = "")
        {
            Process.Start(Python(game, version, "--publish-only " + extra)).WaitForExit();
        }

        public string ObjectPath(string sha)
        {
            return Path.Combine(Out, "objects", sha.Substring(0, 2), sha);
        }

        /// <summary>Waits for a request log line that holds all the given parts.</summary>
        public bool Logged(params string[] parts)
        {
            return Helpers.WaitUntil(() => { lock (log) return log.Any(l => parts.All(l.Contains)); }, 5);
        }

        ProcessStartInfo Python(string game, string version, string extra)
        {
            return new ProcessStartInfo("python3", "\"" + Path.Combine(Helpers.Root, "stubs", "update-server.py") + "\" --game \"" + game
                                        + "\" --version " + version + " --out \"" + Out + "\" " + extra)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        }

        public void Dispose()
        {
            try { proc.Kill(); } catch { }
        }
    }
}
