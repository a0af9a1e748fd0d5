/*
 * Keeps a local game folder in line with a server manifest of hash-addressed files. FetchManifest
 * downloads and validates the manifest; Plan compares it with the disk, using a cached
 * size/mtime/hash record in .launcher/state.json; Apply downloads what Plan returned, verifies
 * each object, moves it into place, deletes files the new manifest dropped and records the
 * version. Callers run Plan before Apply and pass its list. Progress goes out through OnProgress,
 * cancellation is checked per file and per buffer, and transient file locks are retried with short
 * sleeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TrainEdgeLauncher {
    /// <summary>
    /// Mtime holds LastWriteTimeUtc ticks; when Size and Mtime match the file on disk, Plan reuses
    /// Sha256 without rereading the file.
    /// </summary>
    public class LocalEntry { public long Size { get; set; } public long Mtime { get; set; } public string Sha256 { get; set; } }
    /// <summary>
    /// Files is keyed by the normalized forward-slash path from the manifest; Version and Exe are
    /// set only at the end of a completed Apply.
    /// </summary>
    public class LocalState {
        public string Version { get; set; }
        public string Exe { get; set; }
        public Dictionary<string, LocalEntry> Files { get; set; }
    }

    /// <summary>
    /// Report builds a new instance for every call, so a receiver can keep one without it changing
    /// later.
    /// </summary>
    public class ProgressInfo {
        public Phase Phase = Phase.Idle;
        public string Text = "";
        public string Detail = "";
        public double Fraction = -1; // -1 = brak paska
    }

    public class Updater {
        public readonly string GameDir;        // katalog gry (Game)
        public readonly string BaseUrl;        // np. http://host/trainedge/
        /// <summary>
        /// Called synchronously on whatever thread runs Plan or Apply; may be null.
        /// </summary>
        public Action<ProgressInfo> OnProgress;

        public const string UserAgent = "TrainEdgeLauncher/1.0.0";

        public Updater(string gameDir, string baseUrl) {
            GameDir = gameDir;
            // Same trailing-slash rule as Config.Load, so relative paths can be concatenated
            // directly.
            BaseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        // ---------------- sieć ----------------
        private static JavaScriptSerializer Json() {
            // Lifts the default length limit so a manifest with many files still deserializes.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        private HttpWebRequest Req(string url) {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = UserAgent;
            // 20 s to get a response and 60 s per read or write; the cache policy bypasses the
            // local cache for every request.
            r.Timeout = 20000;
            r.ReadWriteTimeout = 60000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        public string GetText(string relUrl) {
            // The tick value makes each URL unique, so caches between client and server see a new
            // address on each call.
            HttpWebRequest r = Req(BaseUrl + relUrl + "?t=" + DateTime.UtcNow.Ticks);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (StreamReader rd = new StreamReader(s, Encoding.UTF8))
                return rd.ReadToEnd();
        }

        public Manifest FetchManifest() {
            string txt = GetText("manifest.json");
            Manifest m = Json().Deserialize<Manifest>(txt);
            // A null result, a missing file list or an empty version rejects the manifest before
            // any path is used.
            if (m == null || m.files == null || string.IsNullOrEmpty(m.version))
                throw new Exception("Nieprawidłowy manifest.json na serwerze.");
            foreach (ManifestFile f in m.files) {
                // Paths and hashes are normalized in place, so Plan and Apply compare and look up
                // one form; one bad entry aborts the whole manifest.
                f.path = NormalizeRel(f.path);
                f.sha256 = (f.sha256 ?? "").ToLowerInvariant();
                // Exactly 64 lowercase hex characters; ObjectUrl and the .part names are built
                // from this string.
                if (f.sha256.Length != 64 || !f.sha256.All(Uri.IsHexDigit)) throw new Exception("Zły skrót w manifeście: " + f.path);
            }
            if (string.IsNullOrEmpty(m.exe)) m.exe = "TrainEdge.exe";
            return m;
        }

        public static string ObjectUrl(string sha) {
            // Objects are sharded by their first two hex characters, e.g. hash "ab12..." maps to
            // objects/ab/ab12....
            return "objects/" + sha.Substring(0, 2) + "/" + sha;
        }

        // ---------------- pliki ----------------
        private static string NormalizeRel(string p) {
            if (string.IsNullOrEmpty(p)) throw new Exception("Pusta ścieżka w manifeście.");
            // Backslashes become slashes and leading slashes are dropped, so "\Data\a.pak" becomes
            // "Data/a.pak".
            p = p.Replace('\\', '/').TrimStart('/');
            // Rejects anything that could leave GameDir or name no file: any colon, "." or ".."
            // segments, and empty segments from doubled or trailing slashes.
            if (p.Contains(":") || p.Split('/').Any(s => s == ".." || s == "." || s.Length == 0))
                throw new Exception("Niedozwolona ścieżka w manifeście: " + p);
            return p;
        }

        private string Full(string rel) {
            // Turns the forward slashes back into the platform separator under GameDir.
            return Path.Combine(GameDir, rel.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// State, log and partial downloads all live in .launcher inside the game directory.
        /// </summary>
        private string StateDir { get { return Path.Combine(GameDir, ".launcher"); } }
        private string StatePath { get { return Path.Combine(StateDir, "state.json"); } }
        private string DlDir { get { return Path.Combine(StateDir, "dl"); } }

        public LocalState LoadState() {
            try {
                if (File.Exists(StatePath)) {
                    LocalState st = Json().Deserialize<LocalState>(File.ReadAllText(StatePath, Encoding.UTF8));
                    if (st != null) {
                        if (st.Files == null) st.Files = new Dictionary<string, LocalEntry>();
                        return st;
                    }
                }
            } catch { /* uszkodzony stan -> zaczynamy od zera */ }
            // A missing, empty or unparsable state yields an empty record, which makes Plan hash
            // every present file again.
            return new LocalState { Files = new Dictionary<string, LocalEntry>() };
        }

        // Zapis zabezpieczony: dysk/antywirus chwilowo blokuje plik — ponawiamy,
        // zamiast gubić postęp całej sesji.
        private void SaveState(LocalState s) {
            Directory.CreateDirectory(StateDir);
            string json = Json().Serialize(s);
            // Writing to a .tmp sibling and then swapping it in keeps the previous state.json
            // intact if the write fails midway.
            string tmp = StatePath + ".tmp";
            for (int attempt = 0; ; attempt++) {
                try {
                    File.WriteAllText(tmp, json, new UTF8Encoding(false));
                    // File.Replace needs an existing target, hence Move for the first save; the
                    // null argument skips a backup copy.
                    if (File.Exists(StatePath)) File.Replace(tmp, StatePath, null, true);
                    else File.Move(tmp, StatePath);
                    return;
                } catch (IOException) {
                    // Up to 41 tries 150 ms apart, about 6 s, before the exception escapes.
                    if (attempt >= 40) throw;
                    Thread.Sleep(150);
                } catch (UnauthorizedAccessException) {
                    if (attempt >= 40) throw;
                    Thread.Sleep(150);
                }
            }
        }

        // Diagnostyka: gdzie launcher zapisuje logi — pomocne przy supportcie.
        public void Log(string msg) {
            try {
                Directory.CreateDirectory(StateDir);
                string p = Path.Combine(StateDir, "launcher.log");
                // Past about 2 MB the log is deleted rather than rotated, so history restarts
                // empty.
                if (File.Exists(p) && new FileInfo(p).Length > 2000000) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n",
                    new UTF8Encoding(false));
            } catch { /* logowanie nie może zepsuć aktualizacji */ }
        }

        // Zainstalowane, gdy stan zna wersję, a exe istnieje na dysku.
        public bool IsInstalled() {
            LocalState st = LoadState();
            // Uses the default exe name when state has no Exe recorded.
            return !string.IsNullOrEmpty(st.Version) && File.Exists(Full(st.Exe ?? "TrainEdge.exe"));
        }

        public string InstalledVersion() {
            return LoadState().Version;
        }

        public string ExePath() {
            LocalState st = LoadState();
            return Full(st.Exe ?? "TrainEdge.exe");
        }

        /// <summary>
        /// Streams the file through SHA-256 in 1 MiB blocks and returns lowercase hex without
        /// dashes, the same form FetchManifest produces, so results compare with != directly.
        /// onBytes receives each block length; cancellation is checked per block.
        /// </summary>
        public static string HashFile(string path, CancellationToken ct, Action<long> onBytes) {
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider()) {
                using (FileStream fs = OpenRead(path)) {
                    byte[] buf = new byte[1 << 20];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0) {
                        ct.ThrowIfCancellationRequested();
                        sha.TransformBlock(buf, 0, n, null, 0);
                        if (onBytes != null) onBytes(n);
                    }
                    // The empty final block completes the hash; sha.Hash is only readable after
                    // it.
                    sha.TransformFinalBlock(buf, 0, 0);
                    return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        // Pliki gry bywają chwilowo zablokowane przez antywirus/indeksator
        // — ponawiamy zamiast przerywać aktualizację.
        private static FileStream OpenRead(string path) {
            for (int attempt = 0; ; attempt++) {
                try {
                    return new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete, 1 << 20);
                } catch (IOException) {
                    // A file that has vanished rethrows at once; otherwise up to 41 tries 250 ms
                    // apart.
                    if (attempt >= 40 || !File.Exists(path)) throw;
                    Thread.Sleep(250);
                }
            }
        }

        private void Report(Phase ph, string text, string detail, double frac) {
            // Copying the delegate first means the null check and the call see the same value even
            // if another thread clears OnProgress.
            Action<ProgressInfo> cb = OnProgress;
            if (cb != null) cb(new ProgressInfo { Phase = ph, Text = text, Detail = detail, Fraction = frac });
        }

        /// <summary>
        /// Binary megabytes with one decimal, e.g. 1572864 bytes gives "1.5 MB"; the decimal mark
        /// follows the current culture.
        /// </summary>
        private static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }

        // ---------------- weryfikacja ----------------
        public List<ManifestFile> Plan(Manifest m, bool bRepair, CancellationToken ct) {
            LocalState st = LoadState();
            List<ManifestFile> need = new List<ManifestFile>();
            // The denominator counts every manifest byte, and skipped files add their whole size
            // to done, so the bar still reaches 1.
            long totalCheck = m.files.Sum(f => f.size);
            long done = 0;
            int i = 0;
            bool dirty = false;
            foreach (ManifestFile f in m.files) {
                ct.ThrowIfCancellationRequested();
                i++;
                string full = Full(f.path);
                FileInfo fi = new FileInfo(full);
                // A missing file or size mismatch is decided without hashing and leaves its cache
                // entry for Apply to replace.
                if (!fi.Exists || fi.Length != f.size) {
                    need.Add(f);
                    done += f.size;
                    continue;
                }
                LocalEntry le;
                string have;
                // Any mismatch, such as an mtime changed by an in-place edit, sends the file
                // through a full hash.
                if (st.Files.TryGetValue(f.path, out le)
                    && le.Size == fi.Length && le.Mtime == fi.LastWriteTimeUtc.Ticks
                    && !string.IsNullOrEmpty(le.Sha256) && !bRepair) {
                    have = le.Sha256;   // rozmiar+mtime znane -> nie czytamy całości
                    done += f.size;
                } else {
                    string fname = Path.GetFileName(f.path);
                    have = HashFile(full, ct, n => {
                        done += n;
                        Report(Phase.Checking, "Sprawdzanie plików (" + i + "/" + m.files.Count + ")",
                            fname, totalCheck > 0 ? (double)done / totalCheck : -1);
                    });
                    // Stores the hash of what is on disk even when it differs from the manifest,
                    // so the next run can skip rereading an unchanged file and still flag it.
                    st.Files[f.path] = new LocalEntry { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Sha256 = have };
                    dirty = true;
                }
                if (have != f.sha256) need.Add(f);
                // Throttled report on every 16th file (i = 16, 32, ...); per-block reports come
                // only from files being hashed.
                if ((i & 15) == 0)
                    Report(Phase.Checking, "Sprawdzanie plików (" + i + "/" + m.files.Count + ")", "",
                        totalCheck > 0 ? (double)done / totalCheck : -1);
            }
            // Saving only after a hash was computed avoids rewriting state when every file came
            // from the cache.
            if (dirty) SaveState(st);
            return need;
        }

        /// <summary>
        /// Downloads each entry of need to .launcher/dl/&lt;hash&gt;.part, verifies it and moves it
        /// to its path; an entry whose hash was already placed in this call is copied from that
        /// file instead. State is saved after every file, so an interrupted run keeps finished
        /// files and Plan can skip them.
        /// </summary>
        public void Apply(Manifest m, List<ManifestFile> need, CancellationToken ct) {
            Directory.CreateDirectory(DlDir);
            LocalState st = LoadState();
            // Total bytes of need, including entries later satisfied by a copy.
            long total = need.Sum(f => f.size);
            long got = 0;
            Dictionary<string, string> placed = new Dictionary<string, string>(); // sha -> ścieżka kopii
            Stopwatch speedT = Stopwatch.StartNew();
            long speedBytes = 0;
            double speed = 0;
            int idx = 0;
            foreach (ManifestFile f in need) {
                idx++;
                ct.ThrowIfCancellationRequested();
                string dest = Full(f.path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest));

                string cached;
                // Reuses a copy placed earlier in this call only while it still exists; otherwise
                // the object is downloaded.
                if (placed.TryGetValue(f.sha256, out cached) && File.Exists(cached)) {
                    ReplaceFile(cached, dest, true);
                } else {
                    string part = Path.Combine(DlDir, f.sha256 + ".part");
                    int attempts = 0;
                    // rewind is the counter before this file; each failed attempt resets got to
                    // it, taking back the partial progress it reported.
                    long rewind = got;
                    for (;;) {
                        attempts++;
                        try {
                            got = rewind;
                            Download(f, part, ct, n => {
                                got += n;
                                speedBytes += n;
                                double sec = speedT.Elapsed.TotalSeconds;
                                // Speed is refreshed at most every 0.5 s as 0.7 old + 0.3 new: old
                                // 10 MB/s and 6 MB in 0.5 s (12 MB/s) give 10.6 MB/s.
                                if (sec >= 0.5) {
                                    double inst = speedBytes / sec;
                                    speed = speed <= 0 ? inst : speed * 0.7 + inst * 0.3;
                                    speedBytes = 0; speedT.Restart();
                                }
                                // Remaining bytes over smoothed speed; shown only once speed
                                // exceeds 1 byte/s.
                                string etaTxt = speed > 1 ? Eta((total - got) / speed) : "";
                                Report(Phase.Downloading, "Pobieranie " + m.version + " (" + idx + "/" + need.Count + "): " + Path.GetFileName(f.path),
                                    Mb(got) + " / " + Mb(total) + (speed > 1 ? "   ·   " + Mb((long)speed) + "/s   ·   " + etaTxt : ""),
                                    total > 0 ? (double)got / total : -1);
                            }, () => got = rewind);
                            Report(Phase.Downloading, "Weryfikacja: " + Path.GetFileName(f.path), "",
                                total > 0 ? (double)got / total : -1);
                            // Hashes the whole part, including bytes resumed from an earlier
                            // attempt or session.
                            string h = HashFile(part, ct, null);
                            if (h != f.sha256) {
                                // A corrupt part is deleted so the next attempt starts from zero
                                // instead of resuming bad bytes.
                                File.Delete(part);
                                got = rewind;
                                throw new IOException("Uszkodzony plik po pobraniu (zły skrót): " + f.path);
                            }
                            break;
                        } catch (OperationCanceledException) {
                            // Cancellation is rethrown without retry, leaving the part file for a
                            // later resume.
                            throw;
                        } catch (Exception ex) {
                            got = rewind;
                            // At most six attempts; the last error is kept as the inner exception.
                            if (attempts >= 6) throw new Exception("Nie udało się pobrać " + f.path + ": " + ex.Message, ex);
                            Report(Phase.Downloading, "Błąd sieci, ponawiam (" + attempts + "/5)...", ex.Message, -1);
                            // Waits 2 s times the attempt number (2, 4, 6, 8, 10 s) in 100 ms
                            // steps, so cancellation still interrupts the wait.
                            for (int w = 0; w < attempts * 2 * 10; w++) { ct.ThrowIfCancellationRequested(); Thread.Sleep(100); }
                        }
                    }
                    // Moving consumes the part; placed then points at the destination for later
                    // entries with the same hash.
                    ReplaceFile(part, dest, false);
                    placed[f.sha256] = dest;
                }
                FileInfo fi = new FileInfo(dest);
                // Records the size and mtime after the move, so Plan's fast path matches on the
                // next run.
                st.Files[f.path] = new LocalEntry { Size = fi.Length, Mtime = fi.LastWriteTimeUtc.Ticks, Sha256 = f.sha256 };
                SaveState(st);
            }

            // porządki: pliki usunięte z nowego manifestu
            Report(Phase.Finishing, "Porządkowanie plików...", "", 1);
            // Paths are matched case-insensitively; only files recorded in state are ever deleted
            // here, never unrecorded files in the folder.
            HashSet<string> keep = new HashSet<string>(m.files.Select(f => f.path), StringComparer.OrdinalIgnoreCase);
            // ToList snapshots the keys because the loop removes entries from the dictionary.
            foreach (string p in st.Files.Keys.ToList()) {
                if (keep.Contains(p)) continue;
                st.Files.Remove(p);
                // Such paths drop out of state but their files stay on disk.
                if (p.IndexOf("/Saved/", StringComparison.OrdinalIgnoreCase) >= 0) continue; // ustawienia gracza
                try { string full = Full(p); if (File.Exists(full)) File.Delete(full); } catch { }
            }
            // Set only after every file is placed, so an interrupted first install leaves Version
            // empty and IsInstalled false.
            st.Version = m.version;
            st.Exe = m.exe;
            SaveState(st);
            try {
                // Clears leftover parts, e.g. one whose hash was never placed; failures are
                // ignored.
                foreach (string f in Directory.GetFiles(DlDir, "*.part")) File.Delete(f);
            } catch { }
        }

        private static string Eta(double sec) {
            if (sec > 356400) return ""; // >99h - nie pokazujemy absurdu
            TimeSpan t = TimeSpan.FromSeconds(sec);
            // 3725 s gives "1:02:05" and 125 s gives "2:05", each after the same leading word.
            if (t.TotalHours >= 1) return "zostało " + (int)t.TotalHours + ":" + t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
            return "zostało " + t.Minutes + ":" + t.Seconds.ToString("00");
        }

        private static void ReplaceFile(string src, string dest, bool copy) {
            for (int attempt = 0; ; attempt++) {
                try {
                    if (File.Exists(dest)) {
                        // Clears read-only and similar attributes so Delete can succeed.
                        File.SetAttributes(dest, FileAttributes.Normal);
                        File.Delete(dest);
                    }
                    if (copy) File.Copy(src, dest);
                    else File.Move(src, dest);
                    return;
                } catch (IOException) {
                    // Up to 21 tries 500 ms apart, about 10 s, then an error naming the locked
                    // destination.
                    if (attempt >= 20) throw new IOException("Plik jest używany (czy gra jest uruchomiona?): " + dest);
                    Thread.Sleep(500);
                } catch (UnauthorizedAccessException) {
                    if (attempt >= 20) throw new IOException("Plik jest używany (czy gra jest uruchomiona?): " + dest);
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Fills part to f.size bytes from the object store, resuming with an HTTP Range request
        /// when a shorter part exists. onBytes first receives the bytes already present, then each
        /// chunk; a final size other than f.size calls onRestart and throws, leaving the part for
        /// the next attempt.
        /// </summary>
        private void Download(ManifestFile f, string part, CancellationToken ct, Action<long> onBytes, Action onRestart) {
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part longer than the object cannot be a prefix of it, so it is discarded.
            if (have > f.size) { File.Delete(part); have = 0; }
            // An empty object needs no request.
            if (f.size == 0) { File.WriteAllBytes(part, new byte[0]); return; }
            // An already complete part is reported and returned; the caller's hash check decides
            // if it is good.
            if (have == f.size) { onBytes(have); return; }

            HttpWebRequest r = Req(BaseUrl + ObjectUrl(f.sha256));
            r.AutomaticDecompression = DecompressionMethods.None; // bloby i tak prawie nie kompresują
            if (have > 0) r.AddRange(have);
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) {
                bool ranged = resp.StatusCode == HttpStatusCode.PartialContent;
                // A 200 instead of 206 carries the whole object, so writing restarts from an empty
                // file.
                if (have > 0 && !ranged) have = 0; // serwer zignorował Range -> od zera
                onBytes(have);
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 1 << 20)) {
                    byte[] buf = new byte[1 << 18];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                        // Flushes before throwing so bytes already received stay in the part for
                        // resuming.
                        if (ct.IsCancellationRequested) { fs.Flush(); ct.ThrowIfCancellationRequested(); }
                        fs.Write(buf, 0, n);
                        onBytes(n);
                    }
                }
            }
            long sz = new FileInfo(part).Length;
            if (sz != f.size) {
                onRestart();
                throw new IOException("Przerwane pobieranie (" + sz + "/" + f.size + " B)");
            }
        }

        // Kopia do aktualizacji samego launchera — pobieramy do pliku tymczasowego.
        public string DownloadLauncher(LauncherInfo li, string target, CancellationToken ct) {
            // The launcher binary is fetched by hash from the same object store through Download;
            // deleting target first means a stale file is never resumed.
            ManifestFile f = new ManifestFile { path = "launcher", size = li.size, sha256 = li.sha256.ToLowerInvariant() };
            if (File.Exists(target)) File.Delete(target);
            Download(f, target, ct, n => { }, () => { });
            string h = HashFile(target, ct, null);
            // A mismatched binary is removed, so the path is returned only after its hash matches.
            if (h != f.sha256) { File.Delete(target); throw new Exception("Zły skrót nowego launchera."); }
            return target;
        }
    }
}
