/*
 * Shows a fixed-size setup dialog: a banner painted in OnPaint, an install folder box, three
 * option checkboxes, a progress bar, a status label and the install and cancel buttons. Pressing
 * install calls DoInstall, which locks every input and runs the work on a background task. That
 * task reports progress through BeginInvoke, asks the firewall question through a blocking Invoke,
 * and ends with one UI-thread block that either restores the inputs for a retry or switches the
 * form to its finished state. The done flag and the enabled state of the cancel button are the
 * shared state that OnFormClosing and the install button's click handler read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TrainEdgeSetup
{
    class SetupForm : Form
    {
        /// <summary>
        /// May be null; OnPaint then skips the image and draws only the gradient, texts and line.
        /// </summary>
        readonly Image banner;
        readonly TextBox dirBox;
        readonly CheckBox cbDesk, cbStart, cbRun;
        readonly Button btnInstall, btnBrowse, btnCancel;
        readonly Label status;
        readonly ProgressBar bar;
        /// <summary>
        /// Set only after a successful install; from then on the install button closes the form
        /// instead of installing again.
        /// </summary>
        bool done;

        public SetupForm()
        {
            Text = "Instalator - Pociąg na krawędzi";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            // Layout coordinates below are written for 96 DPI and scaled by the framework; OnPaint
            // scales its own drawing with the DPI of its Graphics.
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(640, 470);
            BackColor = Setup.Back; ForeColor = Setup.Cream;
            Font = new Font("Segoe UI", 9.5f);
            // If the icon can't be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            banner = Setup.ResImage("banner.jpg");

            Label info = new Label { Text = "Instalator launchera. Launcher pobierze grę (ok. 2 GB) z serwera aktualizacji\ni będzie automatycznie pobierał nowe wersje.",
                Location = new Point(24, 226), AutoSize = true, ForeColor = Color.FromArgb(200, 188, 164) };
            Label pl = new Label { Text = "Folder instalacji:", Location = new Point(24, 276), AutoSize = true };
            dirBox = new TextBox { Text = Setup.DefaultDir, Location = new Point(24, 298), Width = 486,
                                   BackColor = Color.FromArgb(34, 27, 20), ForeColor = Setup.Cream, BorderStyle = BorderStyle.FixedSingle };
            btnBrowse = Flat("Zmień...", new Point(518, 296), new Size(98, 28));
            btnBrowse.Click += (s, e) => {
                using (var dlg = new FolderBrowserDialog { Description = "Wybierz folder (musisz mieć w nim prawo zapisu)", SelectedPath = dirBox.Text }) {
                    // The fixed subfolder is appended to the chosen path, so picking D:\Games
                    // fills in D:\Games\PociagNaKrawedzi.
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        dirBox.Text = Path.Combine(dlg.SelectedPath, "PociagNaKrawedzi");
                }
            };
            cbDesk = new CheckBox { Text = "Skrót na pulpicie", Checked = true, Location = new Point(24, 336), AutoSize = true };
            cbStart = new CheckBox { Text = "Skrót w menu Start", Checked = true, Location = new Point(200, 336), AutoSize = true };
            // Setup.IsFull also decides which executable DoInstall starts, so this label matches
            // what is launched.
            cbRun = new CheckBox { Text = Setup.IsFull ? "Uruchom grę po instalacji" : "Uruchom launcher po instalacji", Checked = true, Location = new Point(380, 336), AutoSize = true };

            bar = new ProgressBar { Location = new Point(24, 372), Size = new Size(592, 10), Style = ProgressBarStyle.Continuous, Visible = false };
            status = new Label { Text = "", Location = new Point(24, 388), Size = new Size(592, 22), ForeColor = Color.FromArgb(200, 188, 164) };

            btnInstall = Flat("ZAINSTALUJ", new Point(396, 420), new Size(130, 34));
            btnInstall.BackColor = Color.FromArgb(150, 100, 40);
            btnInstall.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            btnCancel = Flat("Anuluj", new Point(532, 420), new Size(84, 34));
            btnCancel.Click += (s, e) => Close();
            // The same button starts the install or, once done is true, acts as the finish button.
            btnInstall.Click += (s, e) => { if (done) Close(); else DoInstall(); };

            Controls.AddRange(new Control[] { info, pl, dirBox, btnBrowse, cbDesk, cbStart, cbRun, bar, status, btnInstall, btnCancel });
            AcceptButton = btnInstall;
        }

        /// <summary>
        /// Builds a button in the dark flat style; callers attach their own click handlers.
        /// </summary>
        Button Flat(string t, Point p, Size s)
        {
            return new Button { Text = t, Location = p, Size = s, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 34, 24), ForeColor = Setup.Cream, Cursor = Cursors.Hand, FlatAppearance = { BorderColor = Color.FromArgb(150, 104, 46) } };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // Scale factor for drawing coordinates: at 144 DPI it is 1.5, so the banner band is
            // 315 pixels tall.
            float dpi = g.DpiX / 96f;
            Rectangle top = new Rectangle(0, 0, ClientSize.Width, (int)(210 * dpi));
            if (banner != null) {
                // Cover-style fit: the larger ratio makes the image fill the band and the excess
                // is cropped. For a 1920x1080 image in a 640x210 band, scale = max(0.333, 0.194) =
                // 0.333, the source area is 1920x630, and its top is (1080-630)*0.5 = 225.
                float scale = Math.Max((float)top.Width / banner.Width, (float)top.Height / banner.Height);
                float sw = top.Width / scale, sh = top.Height / scale;
                // Horizontal crop keeps 35% of the excess on the left, vertical crop is centred.
                g.DrawImage(banner, top, new RectangleF((banner.Width - sw) * 0.35f, (banner.Height - sh) * 0.5f, sw, sh), GraphicsUnit.Pixel);
            }
            // Dark on the left fading to transparent on the right, so the title stays readable
            // over the image.
            using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(top,
                    Color.FromArgb(220, 10, 7, 5), Color.FromArgb(0, 10, 7, 5), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                g.FillRectangle(lb, top);
            using (var f = new Font("Segoe UI", 24f, FontStyle.Bold)) {
                // Shadow pass drawn 2 units lower and to the right, under the brass text drawn
                // next.
                using (var sh = new SolidBrush(Color.FromArgb(180, 0, 0, 0))) g.DrawString("POCIĄG NA KRAWĘDZI", f, sh, 26 * dpi, 70 * dpi);
                using (var b = new SolidBrush(Setup.Brass)) g.DrawString("POCIĄG NA KRAWĘDZI", f, b, 24 * dpi, 68 * dpi);
            }
            using (var f = new Font("Segoe UI", 11f))
            using (var b = new SolidBrush(Setup.Cream))
                g.DrawString("Steampunkowa ucieczka przed Pożeraczem - co-op do 4 graczy", f, b, 27 * dpi, 116 * dpi);
            using (var pen = new Pen(Color.FromArgb(150, 104, 46), 1))
                g.DrawLine(pen, 0, top.Bottom, top.Width, top.Bottom);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancel is disabled only while the install runs; the title-bar close is refused then
            // too, so the form is not disposed under the background task.
            if (!btnCancel.Enabled && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            base.OnFormClosing(e);
        }

        void DoInstall()
        {
            string dir = dirBox.Text.Trim();
            // An empty folder does nothing and leaves every control enabled.
            if (dir.Length == 0) return;
            btnInstall.Enabled = btnBrowse.Enabled = dirBox.Enabled = false;
            // Disabling cancel is also what makes OnFormClosing refuse a user close while the task
            // runs.
            btnCancel.Enabled = cbDesk.Enabled = cbStart.Enabled = cbRun.Enabled = false;
            bar.Visible = true; bar.Style = ProgressBarStyle.Marquee;
            // Checkbox values are read here on the UI thread, before the background task starts.
            bool desk = cbDesk.Checked, start = cbStart.Checked;
            Task.Run(() => {
                string err = null, warn = null;
                try {
                    // BeginInvoke posts status updates without waiting for the UI thread.
                    Setup.Install(dir, desk, start, s => BeginInvoke((Action)(() => status.Text = s)));
                    // Invoke blocks this background thread until the user answers, so the next
                    // steps wait for the answer.
                    if ((DialogResult)Invoke((Func<DialogResult>)(() => MessageBox.Show("Dodać regułę Zapory Windows dla gry?\n\nDzięki temu znajomi z tej samej sieci (ten sam router / Wi-Fi) połączą się z Twoją grą bez żadnych ustawień i okienek. Wymaga potwierdzenia administratora.",
                        "Pociąg na krawędzi", MessageBoxButtons.YesNo, MessageBoxIcon.Question))) == DialogResult.Yes) {
                        BeginInvoke((Action)(() => status.Text = "Dodawanie reguły zapory (potwierdź okno Windows)..."));
                        // A failed rule only records a warning; the install still counts as
                        // successful.
                        if (!Setup.AddFirewallRule(dir))
                            warn = "Nie dodano reguły zapory. W grze użyj przycisku \"Napraw połączenie (zapora)\" w menu \"Załóż grę\".";
                    }
                    if (!Setup.VcRedistInstalled()) {
                        BeginInvoke((Action)(() => status.Text = "Instalowanie Microsoft Visual C++ Redistributable (potwierdź okno Windows)..."));
                        int vr = Setup.InstallVcRedist();
                        // Exit codes other than 0, 1638 and 3010 give a warning; it overwrites any
                        // firewall warning, so only the last one is shown.
                        if (vr != 0 && vr != 1638 && vr != 3010)
                            warn = "Nie zainstalowano Visual C++ Redistributable (kod " + vr + "). Gra zaproponuje to przy pierwszym uruchomieniu.";
                    }
                } catch (Exception ex) { err = ex.Message; }
                BeginInvoke((Action)(() => {
                    bar.Style = ProgressBarStyle.Continuous; bar.Value = err == null ? 100 : 0;
                    // Re-enabled in both outcomes so the window can be closed again.
                    btnCancel.Enabled = true;
                    if (err != null) {
                        status.ForeColor = Color.FromArgb(235, 105, 80);
                        status.Text = "Błąd: " + err;
                        // On error every input is unlocked for a retry, and done stays false.
                        btnInstall.Enabled = btnBrowse.Enabled = dirBox.Enabled = true;
                        cbDesk.Enabled = cbStart.Enabled = cbRun.Enabled = true;
                        return;
                    }
                    done = true;
                    // Brass colour for a warning, green for a clean success.
                    status.ForeColor = warn != null ? Setup.Brass : Color.FromArgb(150, 210, 120);
                    status.Text = warn ?? (Setup.IsFull ? "Zainstalowano. Miłej gry!" : "Zainstalowano. Launcher pobierze teraz grę.");
                    btnInstall.Text = "ZAKOŃCZ"; btnInstall.Enabled = true; btnCancel.Visible = false;
                    // cbRun was disabled during the install, so its value is still the one from
                    // when install was pressed.
                    if (cbRun.Checked) {
                        try {
                            string target = Setup.IsFull ? Setup.GameExe(dir) : Path.Combine(Path.GetFullPath(dir), Setup.LauncherExe);
                            // Working directory is the target executable's own folder.
                            Process.Start(new System.Diagnostics.ProcessStartInfo(target) { WorkingDirectory = Path.GetDirectoryName(target) });
                        } catch { }
                        // Without the run option the form stays open until the user presses the
                        // finish button.
                        Close();
                    }
                }));
            });
        }
    }
}
