/*
 * Holds the launcher settings, starting from built-in defaults that `key = value` lines in
 * launcher.ini in the launcher's directory can override. Load builds a fresh instance from the
 * file. SaveServerUrl rewrites only the server_url entries and then updates the in-memory value.
 * Both methods swallow every exception, so a missing or unreadable file leaves the defaults or the
 * current values in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TrainEdgeLauncher
{
    /// <summary>Ustawienia launchera - własny plik launcher.ini obok TrainEdgeLauncher.exe.</summary>
    public class Config
    {
        public string ServerUrl = "https://example.invalid/trainedge";
        public string GameDirName = "TrainEdge";
        public string GameExe = "TrainEdge-Win64-Shipping.exe";
        public string GameArgs = "-windowed";
        public bool AutoUpdate = true;
        public bool CloseOnPlay = true;

        public string GameDirFull
        {
            get
            {
                // A rooted game_dir is only normalised, while a relative one is resolved against
                // the launcher's directory; for example "TrainEdge" becomes ExeDir\TrainEdge.
                return Path.IsPathRooted(GameDirName) ? Path.GetFullPath(GameDirName) : Path.GetFullPath(Path.Combine(Program.ExeDir, GameDirName));
            }
        }
        public bool IsPlaceholderUrl
        {
            // String.Contains here is an ordinal, case-sensitive substring test on the whole URL.
            get { return ServerUrl.Contains("example.invalid"); }
        }

        public static Config Load()
        {
            Config c = new Config();
            try
            {
                string ini = Path.Combine(Program.ExeDir, "launcher.ini");
                // Without the file every field keeps its default value.
                if (!File.Exists(ini)) return c;
                foreach (string raw in File.ReadAllLines(ini))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Lines without '=' (including blank ones) and lines starting with ';' are
                    // skipped, so a commented-out key containing '=' is still ignored.
                    if (eq < 0 || line.StartsWith(";")) continue;
                    // Splitting at the first '=' keeps later '=' characters in the value, such as
                    // a query string in a URL.
                    string k = line.Substring(0, eq).Trim();
                    string v = line.Substring(eq + 1).Trim();
                    bool b;
                    // Keys match exactly and case-sensitively, unknown keys are ignored, and a
                    // repeated key overwrites the earlier value.
                    if (k == "server_url") c.ServerUrl = v;
                    else if (k == "game_dir") c.GameDirName = v;
                    else if (k == "game_exe") c.GameExe = v;
                    else if (k == "game_args") c.GameArgs = v;
                    else if (k == "auto_update") { if (bool.TryParse(v, out b)) c.AutoUpdate = b; }
                    else if (k == "close_on_play") { if (bool.TryParse(v, out b)) c.CloseOnPlay = b; }
                }
            }
            catch { }
            return c;
        }

        public void SaveServerUrl(string url)
        {
            try
            {
                string ini = Path.Combine(Program.ExeDir, "launcher.ini");
                List<string> lines = new List<string>();
                if (File.Exists(ini)) lines.AddRange(File.ReadAllLines(ini));
                bool written = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Every line whose text begins with server_url is replaced, so duplicate
                    // entries all receive the new URL.
                    if (lines[i].TrimStart().StartsWith("server_url"))
                    {
                        lines[i] = "server_url = " + url;
                        written = true;
                    }
                }
                // When the key is absent it is added as the first line of the file.
                if (!written) lines.Insert(0, "server_url = " + url);
                // The file is written as UTF-8 without a byte-order mark.
                File.WriteAllLines(ini, lines.ToArray(), new UTF8Encoding(false));
                // The in-memory URL changes only after the write succeeds, so a failed save leaves
                // ServerUrl unchanged.
                ServerUrl = url;
            }
            catch { }
        }
    }
}
