/*
 * Starts the launcher as a single instance: it sets DPI awareness and HTTPS defaults, then runs
 * LauncherForm with settings from Config.Load. ExeDir tells Config where to find launcher.ini, and
 * CompareVersions decides whether the manifest offers a newer launcher.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace TrainEdgeLauncher
{
    public static class Program
    {
        /// <summary>
        /// The launcher's own version, compared with the manifest's launcher version and shown in
        /// the title bar.
        /// </summary>
        public const string Version = "1.0.0";

        /// <summary>Katalog w którym stoi launcher - tam jest launcher.ini i domyślnie folder Game.</summary>
        public static string ExeDir
        {
            get
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main(string[] args)
        {
            bool created;
            // The mutex is requested already owned; created is false when another instance holds
            // the name, and this instance keeps it until Application.Run returns.
            using (Mutex mtx = new Mutex(true, "TrainEdgeLauncher_SingleInstance", out created))
            {
                if (!created)
                {
                    MessageBox.Show("Launcher jest już uruchomiony.", "Pociąg na krawędzi", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // DPI awareness is set before any window exists, and failure to set it is ignored.
                try { SetProcessDPIAware(); } catch { }
                // TLS 1.2 i 1.3 dla .NET 4.x.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                // Allows up to eight simultaneous HTTP connections per host.
                ServicePointManager.DefaultConnectionLimit = 8;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new LauncherForm(Config.Load(), args));
            }
        }

        /// <summary>Porównuje wersje typu 1.0.3, 1.2.0 - wynik &gt;0 gdy a jest nowsza.</summary>
        public static int CompareVersions(string a, string b)
        {
            // Null counts as "0", and missing or non-numeric parts count as 0, so "1.2" equals
            // "1.2.0" and "1.10" is newer than "1.9".
            string[] pa = (a ?? "0").Split('.'), pb = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
