/*
 * Provides the borderless launcher window: it checks the update server, shows the changelog,
 * drives install, update and repair through Updater, and starts the game. Network and file work
 * runs in Task.Run, and each result is posted back to the UI thread with BeginInvoke. Only the UI
 * thread writes the shared fields status, detail, frac, statusColor, busy and mode, and OnPaint
 * reads them. The Shown event starts CheckServer, which ends in SelfUpdate or StartUpdate. After
 * that, the main button's action depends on the current mode, which OnMain reads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TrainEdgeLauncher
{
    public class LauncherForm : Form
    {
        /// <summary>
        /// Mode sets the main button's label and what OnMain does on click; Wait disables the
        /// button and Cancel aborts a running update.
        /// </summary>
        enum Mode { Wait, Install, Update, Play, Retry, Cancel }

        readonly Config cfg;
        Updater up;
        readonly Image bg;
        /// <summary>
        /// DPI scale factor, never below 1; Px multiplies layout values given in 96-DPI units by
        /// it.
        /// </summary>
        readonly float S;

        SteamButton btnPlay, btnRepair, btnLogs, btnFolder, btnServer, btnClose, btnMin;
        TextBox changelog;
        string status = "Łączenie z serwerem...";
        string detail = "";
        /// <summary>
        /// A negative fraction means progress is unknown, and OnPaint then draws a moving segment
        /// instead of a fill.
        /// </summary>
        double frac = -1;
        Color statusColor = Theme.Soft;

        Manifest remote;
        CancellationTokenSource cts;
        /// <summary>
        /// True while a server check, update or self-update runs in the background; StartUpdate
        /// returns at once while it is set, and SetMode disables Repair and Server.
        /// </summary>
        bool busy;
        Mode mode;
        Point dragFrom;
        readonly System.Windows.Forms.Timer anim;
        float animT;

        public LauncherForm(Config c, string[] args)
        {
            cfg = c;
            Theme.LoadFonts();
            // For example, 144 DPI gives S = 1.5, so the 960×600 layout becomes 1440×900 pixels.
            using (Graphics g0 = this.CreateGraphics()) { S = Math.Max(1f, g0.DpiX / 96f); }

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(Px(960), Px(600));
            Text = "Pociąg na krawędzi";
            BackColor = Theme.Back;
            DoubleBuffered = true;
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            Stream bs = Assembly.GetExecutingAssembly().GetManifestResourceStream("bg.jpg");
            // Without the embedded bg.jpg resource, bg stays null and OnPaint skips the background
            // image.
            if (bs != null) bg = Image.FromStream(bs);

            // With no system border, these two buttons replace the minimize and close buttons.
            btnMin = Btn("–", Px(880), Px(6), Px(34), Px(26), 16, false);
            btnClose = Btn("✕", Px(918), Px(6), Px(34), Px(26), 14, false);
            btnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            btnClose.Click += delegate { Close(); };

            // The secondary buttons form a column at rx, each one gap below the previous.
            int rx = Px(770), rw = Px(160), ry = Px(140), rh = Px(36), gap = Px(44);
            btnRepair = Btn("Napraw pliki", rx, ry, rw, rh, 15, false);
            btnLogs = Btn("Logi gry", rx, ry + gap, rw, rh, 15, false);
            btnFolder = Btn("Folder gry", rx, ry + gap * 2, rw, rh, 15, false);
            btnServer = Btn("Adres serwera", rx, ry + gap * 3, rw, rh, 15, false);

            btnPlay = Btn("...", Px(730), Px(505), Px(200), Px(68), 30, true);
            // The main button stays disabled until a check assigns a real mode.
            btnPlay.Enabled = false;

            // Repair runs a full check and always applies the plan it finds.
            btnRepair.Click += delegate { StartUpdate(true, true); };
            btnLogs.Click += delegate { OpenDir(Path.Combine(cfg.GameDirFull, "TrainEdge", "Saved", "Logs")); };
            btnFolder.Click += delegate { OpenDir(cfg.GameDirFull); };
            btnServer.Click += delegate { AskServer(); };
            btnPlay.Click += delegate { OnMain(); };

            changelog = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(22, 17, 13), ForeColor = Theme.Soft,
                Font = new Font("Segoe UI", 9.5f),
                Location = new Point(Px(44), Px(196)), Size = new Size(Px(420), Px(262)),
                TabStop = false, Text = "Lista zmian pojawi się po połączeniu z serwerem."
            };
            Controls.Add(changelog);
            // Every 50 ms tick advances animT by 0.05, i.e. 1.0 per second; the strip is repainted
            // only while busy or waiting, so an idle window does no extra drawing.
            anim = new System.Windows.Forms.Timer { Interval = 50 };
            anim.Tick += delegate
            {
                animT += 0.05f;
                if (busy || mode == Mode.Wait) Invalidate(new Rectangle(0, Px(490), Px(720), Px(110)));
            };
            anim.Start();

            up = new Updater(cfg.GameDirFull, cfg.ServerUrl);
            // Updater raises OnProgress on its worker thread, so the field updates are posted to
            // the UI thread.
            up.OnProgress = delegate(ProgressInfo p)
            {
                this.BeginInvoke((Action)delegate
                {
                    status = p.Text; detail = p.Detail; frac = p.Fraction; statusColor = Theme.Soft;
                    InvalidateBottom();
                });
            };

            // The check starts once the window is visible; a /repair argument makes the first
            // update after the check a repair.
            Shown += delegate { CheckServer(args.Contains("/repair")); };
        }

        /// <summary>
        /// Math.Round rounds halves to even, so with S = 1.25, Px(34) = 42.5 gives 42.
        /// </summary>
        int Px(float v) { return (int)Math.Round(v * S); }

        SteamButton Btn(string text, int x, int y, int w, int h, float px, bool big)
        {
            SteamButton b = new SteamButton();
            b.Text = text;
            b.Location = new Point(x, y); b.Size = new Size(w, h);
            b.Big = big;
            // The size is in pixels and scaled by S, so text grows with DPI like the layout does.
            b.Font = new Font(FontFamily.GenericSansSerif, px * S, GraphicsUnit.Pixel);
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Repaints the status and progress strip and the version line below the logo.
        /// </summary>
        void InvalidateBottom() { Invalidate(new Rectangle(0, Px(470), Px(720), Px(130))); Invalidate(new Rectangle(0, Px(60), Px(760), Px(80))); }

        void SetMode(Mode m)
        {
            mode = m;
            btnPlay.Enabled = m != Mode.Wait;
            btnPlay.Text = m == Mode.Cancel ? "ANULUJ" : (m == Mode.Retry ? "PONÓW" : (m == Mode.Play ? "GRAJ" : (m == Mode.Update ? "AKTUALIZUJ" : (m == Mode.Install ? "ZAINSTALUJ" : "..."))));
            // Repair requires both an idle launcher and an existing installation.
            btnRepair.Enabled = !busy && up.IsInstalled();
            btnServer.Enabled = !busy;
            InvalidateBottom();
        }

        /// <summary>
        /// Fail only changes fields; callers must follow it with SetMode or InvalidateBottom for
        /// the message to be repainted.
        /// </summary>
        void Fail(string msg)
        {
            status = msg;
            detail = "";
            frac = -1;
            statusColor = Theme.Bad;
        }

        // ===================================================================
        // Sprawdzenie serwera i lista zmian
        // ===================================================================
        void CheckServer(bool repairAfter)
        {
            busy = true;
            status = cfg.IsPlaceholderUrl ? "Ustaw adres serwera aktualizacji (przycisk „Adres serwera”)." : "Łączenie z serwerem...";
            detail = cfg.ServerUrl;
            frac = -1; SetMode(Mode.Wait);

            // While the URL is a placeholder, no request is made: the result is Play if the game
            // is installed, otherwise Retry, which lands here again until the address is changed.
            if (cfg.IsPlaceholderUrl)
            {
                busy = false; statusColor = Theme.Bad;
                SetMode(up.IsInstalled() ? Mode.Play : Mode.Retry);
                return;
            }

            Task.Run(delegate
            {
                Manifest m = null; string cl = null, err = null;
                try
                {
                    // The manifest is fetched off the UI thread; any error is kept as text and
                    // logged.
                    m = up.FetchManifest();
                    up.Log("manifest " + m.version + " z " + cfg.ServerUrl);
                }
                catch (Exception e) { err = e.Message; up.Log("BLAD manifestu " + cfg.ServerUrl + ": " + e); }
                if (m != null)
                {
                    // A missing changelog does not fail the check; fallback text is shown instead.
                    try { cl = up.GetText("changelog.txt"); }
                    catch { cl = "(brak changelog.txt na serwerze)"; }
                }
                this.BeginInvoke((Action)delegate
                {
                    busy = false;
                    remote = m;
                    // Converting CRLF to LF and then LF to CRLF makes every line ending CRLF,
                    // which the multiline TextBox needs to break lines.
                    if (cl != null) changelog.Text = cl.Replace("\r\n", "\n").Replace("\n", "\r\n");
                    if (m == null)
                    {
                        Fail("Brak połączenia z serwerem aktualizacji: " + err);
                        detail = cfg.ServerUrl;
                        // When offline with an installed game, the launcher still offers to play
                        // that version.
                        if (up.IsInstalled()) { detail = "Możesz grać w zainstalowaną wersję " + up.InstalledVersion() + "."; SetMode(Mode.Play); }
                        else SetMode(Mode.Retry);
                    }
                    else
                    {
                        // Self-update runs only when the manifest names a launcher with a
                        // non-empty sha256 and a strictly newer version; numeric comparison makes
                        // "1.0.10" newer than "1.0.9".
                        if (m.launcher != null && !string.IsNullOrEmpty(m.launcher.sha256) && Program.CompareVersions(m.launcher.version, Program.Version) > 0)
                            SelfUpdate(m.launcher);
                        else
                            StartUpdate(repairAfter, cfg.AutoUpdate || repairAfter);
                    }
                });
            });
        }

        /// <summary>
        /// With bApply false, the method only plans and reports how much would be downloaded; it
        /// installs nothing unless the installed version string differs from the manifest's.
        /// </summary>
        void StartUpdate(bool repair, bool bApply = true)
        {
            if (busy) return;
            // With no manifest yet, the server is checked first, and CheckServer calls StartUpdate
            // again once the manifest arrives.
            if (remote == null) { CheckServer(repair); return; }
            // Updating is refused while a process running from the game directory is open.
            if (IsGameRunning()) { Fail("Zamknij grę przed aktualizacją."); SetMode(Mode.Play); return; }
            busy = true;
            cts = new CancellationTokenSource();
            CancellationToken ct = cts.Token;
            // The worker keeps the manifest that was current at start, so a later change to remote
            // does not affect it.
            Manifest m = remote;
            SetMode(Mode.Cancel);

            Task.Run(delegate
            {
                string err = null;
                int need = 0;
                bool canceled = false;
                long bytes = 0;
                try
                {
                    var plan = up.Plan(m, repair, ct);
                    need = plan.Count;
                    foreach (var f in plan) bytes += f.size;
                    // Files are applied when some need downloading and applying is allowed; with
                    // an empty plan, Apply still runs whenever the installed version string
                    // differs from the manifest's.
                    if (plan.Count > 0 && bApply) up.Apply(m, plan, ct);
                    else if (plan.Count == 0 && up.InstalledVersion() != m.version) up.Apply(m, plan, ct);
                }
                catch (OperationCanceledException) { canceled = true; }
                catch (Exception e) { err = e.Message; up.Log("BLAD aktualizacji: " + e); }
                this.BeginInvoke((Action)delegate
                {
                    busy = false;
                    // After cancelling, the mode becomes Install or Update, so the next click
                    // starts the update again.
                    if (canceled) { Fail("Przerwano. Kliknij, aby dokończyć (pobieranie zostanie wznowione)."); SetMode(up.IsInstalled() ? Mode.Update : Mode.Install); }
                    else if (err != null) { Fail("Błąd: " + err); SetMode(up.IsInstalled() ? Mode.Update : Mode.Retry); }
                    else if (need > 0 && !bApply)
                    {
                        // Sizes are shown in MiB rounded to whole numbers; for example 157286400
                        // bytes shows as 150 MB.
                        status = "Dostępna wersja " + m.version + " (" + (bytes / 1048576.0).ToString("0") + " MB do pobrania).";
                        statusColor = Theme.Brass;
                        detail = ""; frac = -1;
                        SetMode(up.IsInstalled() ? Mode.Update : Mode.Install);
                    }
                    else
                    {
                        // In repair mode the message adds the number of files that were fixed, if
                        // any.
                        status = "Gotowe! Wersja " + m.version + (repair ? " - pliki sprawdzone" + (need > 0 ? ", naprawiono " + need : "") : "") + ".";
                        statusColor = Theme.Good;
                        detail = ""; frac = 1;
                        SetMode(Mode.Play);
                    }
                });
            });
        }

        void OnMain()
        {
            // In Wait mode the button is disabled, so no case is needed for it.
            switch (mode)
            {
                case Mode.Cancel:
                    // Cancel only signals the token; the worker's catch then reports the
                    // interruption and resets the mode.
                    if (cts != null) cts.Cancel();
                    status = "Przerywanie..."; InvalidateBottom();
                    break;
                case Mode.Retry: CheckServer(false); break;
                case Mode.Install: case Mode.Update: StartUpdate(false, true); break;
                case Mode.Play: Play(); break;
            }
        }

        bool IsGameRunning()
        {
            string dir = cfg.GameDirFull;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // A process counts as the game when its name starts with TrainEdge, it is not
                    // the launcher, and its main module lies under the game directory; processes
                    // whose module can't be read are skipped by the catch.
                    if (!p.ProcessName.StartsWith("TrainEdge", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.ProcessName.StartsWith("TrainEdgeLauncher", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
            }
            return false;
        }

        void Play()
        {
            string exe = up.ExePath();
            if (!File.Exists(exe)) { Fail("Nie znaleziono gry: " + exe); SetMode(Mode.Install); return; }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, cfg.GameArgs);
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                // Started directly, so exe must be a real executable path and arguments come from
                // GameArgs.
                psi.UseShellExecute = false;
                Process.Start(psi);
                status = "Uruchamianie gry...";
                statusColor = Theme.Good;
                InvalidateBottom();
                // Closing is delayed by 1.5 s so the launch message stays visible briefly.
                if (cfg.CloseOnPlay)
                {
                    System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1500 };
                    t.Tick += delegate { Close(); };
                    t.Start();
                }
            }
            catch (Exception e)
            {
                Fail("Nie udało się uruchomić gry: " + e.Message);
                InvalidateBottom();
            }
        }

        /// <summary>
        /// Downloads the new launcher next to the current exe as .new, then hands off to a
        /// temporary cmd script. The script waits, moves the new file over the old one, starts it
        /// and deletes itself. The launcher closes so its executable file is free to be replaced.
        /// </summary>
        void SelfUpdate(LauncherInfo li)
        {
            busy = true;
            status = "Aktualizacja launchera do wersji " + li.version + "...";
            SetMode(Mode.Wait);
            string exe = Assembly.GetExecutingAssembly().Location;
            string neu = exe + ".new";
            Task.Run(delegate
            {
                string err = null;
                try { up.DownloadLauncher(li, neu, CancellationToken.None); }
                catch (Exception e) { err = e.Message; }
                this.BeginInvoke((Action)delegate
                {
                    busy = false;
                    // When the download fails, the launcher falls back to the normal game update.
                    if (err != null) { Fail("Nie udało się zaktualizować launchera: " + err); StartUpdate(false, cfg.AutoUpdate); }
                    else
                    {
                        string bat = Path.Combine(Path.GetTempPath(), "trainedge_launcher_update.cmd");
                        File.WriteAllText(bat,
                            "@echo off\r\n" +
                            "ping 127.0.0.1 -n 3 >nul\r\n" +
                            "move /y \"" + neu + "\" \"" + exe + "\" >nul\r\n" +
                            "start \"\" \"" + exe + "\"\r\n" +
                            "del \"%~f0\"\r\n");
                        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"");
                        psi.WindowStyle = ProcessWindowStyle.Hidden; psi.CreateNoWindow = true; psi.UseShellExecute = false;
                        Process.Start(psi);
                        // Closing here does not trigger the download prompt, because busy is
                        // already false.
                        Close();
                    }
                });
            });
        }

        void AskServer()
        {
            using (Form f = new Form())
            {
                f.Text = "Adres serwera aktualizacji";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(Px(520), Px(130));
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.BackColor = Theme.Back; f.ForeColor = Theme.Cream;
                Label lb = new Label { Text = "Adres (URL) folderu z manifest.json, np. http://moj-serwer.example/trainedge/", Location = new Point(Px(12), Px(12)), AutoSize = true };
                TextBox tb = new TextBox { Text = cfg.ServerUrl, Location = new Point(Px(12), Px(40)), Width = Px(496), BackColor = Color.FromArgb(34, 27, 20), ForeColor = Theme.Cream };
                Button ok = new Button { Text = "Zapisz", DialogResult = DialogResult.OK, Location = new Point(Px(332), Px(84)), Size = new Size(Px(85), Px(30)), FlatStyle = FlatStyle.Flat };
                Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel, Location = new Point(Px(423), Px(84)), Size = new Size(Px(85), Px(30)), FlatStyle = FlatStyle.Flat };
                f.Controls.AddRange(new Control[] { lb, tb, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Only a confirmed, non-empty address is saved, after trimming.
                if (f.ShowDialog(this) == DialogResult.OK && tb.Text.Trim().Length > 0)
                {
                    try { cfg.SaveServerUrl(tb.Text.Trim()); }
                    catch (Exception e) { MessageBox.Show(this, "Nie udało się zapisać launcher.ini: " + e.Message); }
                    // Updater takes the server URL when it is created, so a new instance is built
                    // and its progress handler attached again.
                    up = new Updater(cfg.GameDirFull, cfg.ServerUrl);
                    up.OnProgress = delegate(ProgressInfo p)
                    {
                        this.BeginInvoke((Action)delegate { status = p.Text; detail = p.Detail; frac = p.Fraction; statusColor = Theme.Soft; InvalidateBottom(); });
                    };
                    // Clearing remote makes the next StartUpdate fetch the manifest again from the
                    // new server.
                    remote = null;
                    CheckServer(false);
                }
            }
        }

        static void OpenDir(string d)
        {
            // The directory is created first so Explorer can open it even before the game has
            // written any logs; errors are ignored.
            try { Directory.CreateDirectory(d); Process.Start("explorer.exe", "\"" + d + "\""); }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The prompt appears only while an update can still be cancelled; answering No keeps
            // the window open.
            if (busy && mode == Mode.Cancel)
            {
                if (MessageBox.Show(this, "Trwa pobieranie. Przerwać i zamknąć? (Następnym razem pobieranie zostanie wznowione.)", "Pociąg na krawędzi", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    e.Cancel = true; return;
                }
                // Cancelling lets the worker stop, and the next launch resumes the download.
                if (cts != null) cts.Cancel();
            }
            base.OnFormClosing(e);
        }

        // przeciąganie okna myszą
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) dragFrom = e.Location;
            base.OnMouseDown(e);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
                Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
            base.OnMouseMove(e);
        }

        // ===================================================================
        // Rysowanie
        // ===================================================================
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            int w = ClientSize.Width, h = ClientSize.Height;

            // Layers are drawn back to front: background, darkening gradients, border, texts,
            // changelog frame and progress bar.
            if (bg != null) g.DrawImage(bg, new Rectangle(0, 0, w, h));

            // ciemniejące panele (lewy, górny i dolny)
            using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, Px(620), h), Color.FromArgb(235, 10, 7, 5), Color.FromArgb(0, 10, 7, 5), LinearGradientMode.Horizontal))
                g.FillRectangle(lg, 0, 0, Px(620), h);
            using (SolidBrush sb = new SolidBrush(Color.FromArgb(150, 8, 6, 4))) g.FillRectangle(sb, 0, 0, w, Px(38));
            using (LinearGradientBrush vg = new LinearGradientBrush(new Rectangle(0, Px(470), w, h - Px(470)), Color.FromArgb(0, 8, 6, 4), Color.FromArgb(235, 8, 6, 4), LinearGradientMode.Vertical))
                g.FillRectangle(vg, 0, Px(470), w, h - Px(470));

            using (Pen pen = new Pen(Theme.BrassDark, 1f)) g.DrawRectangle(pen, 0, 0, w - 1, h - 1);

            // pasek tytułu
            using (Font fNav = new Font(Theme.Body, Px(13), GraphicsUnit.Pixel))
            using (SolidBrush bMuted = new SolidBrush(Theme.Muted))
                g.DrawString("Pociąg na krawędzi  ·  launcher " + Program.Version, fNav, bMuted, Px(14), Px(11));

            // logo
            using (Font fTitle = new Font(Theme.Title, Px(44), GraphicsUnit.Pixel))
            {
                using (SolidBrush bs = new SolidBrush(Color.FromArgb(180, 0, 0, 0))) g.DrawString("POCIĄG NA KRAWĘDZI", fTitle, bs, Px(42), Px(55));
                using (SolidBrush bBrass = new SolidBrush(Theme.Brass)) g.DrawString("POCIĄG NA KRAWĘDZI", fTitle, bBrass, Px(40), Px(52));
            }

            // The installed version is read again on every repaint.
            string inst = up.InstalledVersion();
            string ver = "Zainstalowana: " + (string.IsNullOrEmpty(inst) ? "brak" : inst) + "     ·     Na serwerze: " + (remote != null ? remote.version : "?");
            using (Font fVer = new Font(Theme.Body, Px(15), GraphicsUnit.Pixel))
            using (SolidBrush bSoft = new SolidBrush(Theme.Soft))
                g.DrawString(ver, fVer, bSoft, Px(43), Px(108));

            // panel lista zmian (tekst w textboxie, tu tylko ramka i nagłówek)
            using (GraphicsPath p = Theme.Round(new RectangleF(Px(32), Px(150), Px(444), Px(318)), Px(6)))
            {
                using (SolidBrush bp = new SolidBrush(Color.FromArgb(22, 17, 13))) g.FillPath(bp, p);
                using (Pen pen = new Pen(Theme.BrassDark, 1f)) g.DrawPath(pen, p);
            }
            using (Font fH2 = new Font(Theme.Title, Px(17), GraphicsUnit.Pixel))
            using (SolidBrush bBrass = new SolidBrush(Theme.Brass))
                g.DrawString("CO NOWEGO", fH2, bBrass, Px(44), Px(162));

            // status
            using (Font fStatus = new Font(Theme.Body, Px(16), GraphicsUnit.Pixel))
            using (SolidBrush bStat = new SolidBrush(statusColor))
                g.DrawString(Ellipsize(g, status, fStatus, Px(670)), fStatus, bStat, Px(32), Px(500));

            // pasek postępu
            RectangleF br = new RectangleF(Px(32), Px(530), Px(670), Px(16));
            using (GraphicsPath p = Theme.Round(br, Px(8)))
            {
                using (SolidBrush bb = new SolidBrush(Color.FromArgb(200, 26, 20, 15))) g.FillPath(bb, p);
                // Clipping to the rounded path gives the fill rounded ends.
                g.SetClip(p);
                if (frac >= 0)
                {
                    // Fill width is the bar width times frac capped at 1; for example 670 px × 0.4
                    // = 268 px at S = 1.
                    RectangleF fb = new RectangleF(br.X, br.Y, (float)(br.Width * Math.Min(1, frac)), br.Height);
                    // Widths of 1 px or less are skipped, which avoids drawing a degenerate
                    // gradient.
                    if (fb.Width > 1)
                        using (LinearGradientBrush gr = new LinearGradientBrush(br, Color.FromArgb(240, 190, 100), Color.FromArgb(150, 96, 36), LinearGradientMode.Vertical))
                            g.FillRectangle(gr, fb);
                }
                else if (busy || mode == Mode.Wait)
                {
                    float segW = br.Width * 0.22f;
                    // The segment is 22% of the bar and moves across the free width following a
                    // sine; because animT grows by 1 per second, one full sweep takes 2π/2.2 ≈
                    // 2.86 s.
                    float sx = br.X + (float)((Math.Sin(animT * 2.2) * 0.5 + 0.5) * (br.Width - segW));
                    using (SolidBrush sb2 = new SolidBrush(Color.FromArgb(200, 214, 160, 76))) g.FillRectangle(sb2, sx, br.Y, segW, br.Height);
                }
                g.ResetClip();
                using (Pen pen = new Pen(Theme.BrassDark, 1f)) g.DrawPath(pen, p);
            }
            using (Font fDetail = new Font(Theme.Body, Px(13), GraphicsUnit.Pixel))
            using (SolidBrush bMut = new SolidBrush(Theme.Muted))
                g.DrawString(Ellipsize(g, detail, fDetail, Px(670)), fDetail, bMut, Px(32), Px(554));
        }

        static string Ellipsize(Graphics g, string s, Font f, float w)
        {
            // Null becomes an empty string; text that fits is returned unchanged.
            if (string.IsNullOrEmpty(s) || g.MeasureString(s, f).Width <= w) return s ?? "";
            while (s.Length > 4 && g.MeasureString(s + "…", f).Width > w) s = s.Substring(0, s.Length - 1);
            return s + "…";
        }
    }
}
