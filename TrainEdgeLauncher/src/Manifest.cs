/*
 * Reads launcher settings from a key=value ini beside the executable and defines the shapes of the
 * JSON manifest the update server publishes. Config.Load starts from the field defaults, overrides
 * them with parsed keys, and leaves ServerUrl ending in a slash. SaveServerUrl rewrites only the
 * ServerUrl lines and keeps every other line of the file. The property names of Manifest,
 * ManifestFile and LauncherInfo mirror the manifest's JSON keys.
 */
using System.Collections.Generic;

namespace TrainEdgeLauncher {
    public class Config {
        public string ServerUrl = "http://SERWER/trainedge/";
        public string GameDir = "Game";
        public string GameArgs = "";
        public bool CloseOnPlay = true;
        public bool AutoUpdate = true;

        /// <summary>
        /// Holds every parsed key, matched case-insensitively; when a key repeats, the later line
        /// overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, string> raw = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public static string PathIni { get { return System.IO.Path.Combine(Program.ExeDir, "launcher.ini"); } }

        public static Config Load() {
            Config c = new Config();
            try {
                if (System.IO.File.Exists(PathIni)) {
                    foreach (string ln in System.IO.File.ReadAllLines(PathIni, System.Text.Encoding.UTF8)) {
                        string s = ln.Trim();
                        // Blank lines, lines starting with ';' or '#', and section headers are
                        // skipped, so keys from all sections share one namespace.
                        if (s.Length == 0 || s[0] == ';' || s[0] == '#' || s[0] == '[') continue;
                        int eq = s.IndexOf('=');
                        // eq > 0 drops lines with no '=' or with an empty key; only the first '='
                        // splits, so "GameArgs=-a=1" yields "-a=1".
                        if (eq > 0) c.raw[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
                    }
                }
            } catch { }
            // If the file cannot be read, the swallowed exception leaves raw empty and every
            // default stands.
            string v;
            // An empty ServerUrl or GameDir keeps the default, but an empty GameArgs is taken as
            // given.
            if (c.raw.TryGetValue("ServerUrl", out v) && v.Length > 0) c.ServerUrl = v;
            if (c.raw.TryGetValue("GameDir", out v) && v.Length > 0) c.GameDir = v;
            if (c.raw.TryGetValue("GameArgs", out v)) c.GameArgs = v;
            // Anything except "0" or "false" (any case) counts as true, so "no" gives true.
            if (c.raw.TryGetValue("CloseOnPlay", out v)) c.CloseOnPlay = (v != "0" && !v.Equals("false", System.StringComparison.OrdinalIgnoreCase));
            if (c.raw.TryGetValue("AutoUpdate", out v)) c.AutoUpdate = (v != "0" && !v.Equals("false", System.StringComparison.OrdinalIgnoreCase));
            // Guarantees a trailing slash so relative names such as "manifest.json" can be
            // appended directly.
            if (!c.ServerUrl.EndsWith("/")) c.ServerUrl += "/";
            return c;
        }

        public string GameDirFull {
            get {
                // A relative GameDir resolves against the executable's folder, not the working
                // directory; GetFullPath also collapses ".." segments.
                return System.IO.Path.GetFullPath(System.IO.Path.IsPathRooted(GameDir)
                    ? GameDir : System.IO.Path.Combine(Program.ExeDir, GameDir));
            }
        }

        public bool IsPlaceholderUrl {
            // True while the built-in default URL is still in use, since that default contains
            // this token.
            get { return ServerUrl.IndexOf("SERWER", System.StringComparison.Ordinal) >= 0; }
        }

        /// <summary>
        /// Stores the URL with a trailing slash in memory and in the ini. Every line whose trimmed
        /// text starts with ServerUrl and contains '=' is overwritten, so duplicates all get the
        /// new value; a missing file is created with a [Launcher] header. Written as UTF-8 without
        /// a byte order mark.
        /// </summary>
        public void SaveServerUrl(string url) {
            if (!url.EndsWith("/")) url += "/";
            ServerUrl = url;
            List<string> lines;
            if (System.IO.File.Exists(PathIni))
                lines = new List<string>(System.IO.File.ReadAllLines(PathIni, System.Text.Encoding.UTF8));
            else { lines = new List<string>(); lines.Add("[Launcher]"); }
            bool done = false;
            for (int i = 0; i < lines.Count; i++) {
                string t = lines[i].TrimStart();
                if (t.StartsWith("ServerUrl", System.StringComparison.OrdinalIgnoreCase) && t.Contains("=")) {
                    lines[i] = "ServerUrl=" + url;
                    done = true;
                }
            }
            if (!done) lines.Add("ServerUrl=" + url);
            System.IO.File.WriteAllLines(PathIni, lines.ToArray(), new System.Text.UTF8Encoding(false));
        }
    }

    public class ManifestFile {
        public string path { get; set; }
        public long size { get; set; }
        public string sha256 { get; set; }
    }

    public class LauncherInfo {
        public string version { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    public class Manifest {
        public int format { get; set; }
        public string game { get; set; }
        public string version { get; set; }
        public string published { get; set; }
        public string exe { get; set; }
        public long totalSize { get; set; }
        public List<ManifestFile> files { get; set; }
        public LauncherInfo launcher { get; set; }
    }
}
