using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using TrainEdgeSetup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainEdge.Tests
{
    public class SetupTests
    {
        [Fact]
        public void InstallWritesLauncherIniUninstallerAndEntry()
        {
            string dir = Helpers.NewDir();
            Setup.Install(dir, false, false, s => { });

            Assert.Equal(File.ReadAllBytes(typeof(TrainEdgeLauncher.Program).Assembly.Location),
                         File.ReadAllBytes(Path.Combine(dir, "TrainEdgeLauncher.exe")));
            Assert.Contains("ServerUrl=http://127.0.0.1:8787/trainedge/", File.ReadAllText(Path.Combine(dir, "launcher.ini")));
            Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Setup.RegKey))
            {
                Assert.Equal(dir, key.GetValue("InstallLocation"));
                Assert.Equal("\"" + Path.Combine(dir, "uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
            }
        }

        [Fact]
        public void TheSetupWindowStaysOpenUntilItsInstallEnds()
        {
            string dir = Helpers.NewDir();
            bool closedBeforeTheEnd = false;
            using (SetupForm form = new SetupForm())
            {
                form.Controls.OfType<TextBox>().Single().Text = dir;
                foreach (CheckBox box in form.Controls.OfType<CheckBox>()) box.Checked = false;
                Button install = form.Controls.OfType<Button>().Single(b => b.Text == "ZAINSTALUJ");
                form.FormClosed += delegate { closedBeforeTheEnd = install.Text != "ZAKOŃCZ"; };
                // Answers No to the firewall question and closes the window once ZAKOŃCZ is offered.
                Timer timer = new Timer { Interval = 200 };
                Stopwatch sw = Stopwatch.StartNew();
                timer.Tick += delegate
                {
                    foreach (Form question in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                        question.Controls.OfType<Button>().Single(b => b.Text.Contains("No")).PerformClick();
                    if (install.Text == "ZAKOŃCZ") form.Close();
                    if (sw.Elapsed.TotalSeconds > 60) Application.Exit();
                };
                form.Shown += delegate { install.PerformClick(); form.Close(); timer.Start(); };
                Application.Run(form);
                timer.Stop();
            }
            Assert.False(closedBeforeTheEnd);
            Assert.True(File.Exists(Path.Combine(dir, "uninstall.exe")));
        }

        [Fact]
        public void ReinstallKeepsIniAndReplacesOnlyThePlaceholderAddress()
        {
            string placeholder = Helpers.NewDir(), own = Helpers.NewDir();
            Directory.CreateDirectory(placeholder);
            Directory.CreateDirectory(own);
            File.WriteAllText(Path.Combine(placeholder, "launcher.ini"), "[Launcher]\r\nServerUrl=http://SERWER/trainedge/\r\nGameArgs=-log\r\n");
            File.WriteAllText(Path.Combine(own, "launcher.ini"), "[Launcher]\r\nServerUrl=http://my.host/te/\r\n");

            Setup.Install(placeholder, false, false, s => { });
            Setup.Install(own, false, false, s => { });

            string upgraded = File.ReadAllText(Path.Combine(placeholder, "launcher.ini"));
            Assert.Contains("ServerUrl=http://127.0.0.1:8787/trainedge/", upgraded);
            Assert.DoesNotContain("SERWER", upgraded);
            Assert.Contains("GameArgs=-log", upgraded);
            Assert.Equal("[Launcher]\r\nServerUrl=http://my.host/te/\r\n", File.ReadAllText(Path.Combine(own, "launcher.ini")));
        }

        [Fact]
        public void SilentUninstallRemovesLauncherAndEntryKeepsGameAndRemovesOnlyAnEmptyFolder()
        {
            string withGame = Helpers.NewDir(), bare = Helpers.NewDir();
            Setup.Install(withGame, false, false, s => { });
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(withGame, "Game")).FullName, "a.pak"), "x");
            Uninstall(withGame);

            foreach (string f in new[] { "TrainEdgeLauncher.exe", "launcher.ini", "uninstall.exe" })
                Assert.False(File.Exists(Path.Combine(withGame, f)), f);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Setup.RegKey));
            Assert.True(File.Exists(Path.Combine(withGame, "Game", "a.pak")));

            Setup.Install(bare, false, false, s => { });
            Uninstall(bare);
            Assert.False(Directory.Exists(bare));
        }

        /// <summary>
        /// Runs the installed uninstall.exe as the uninstall entry does and waits for the second
        /// phase, whose last step hands the deletion of its temp copy to cmd.exe.
        /// </summary>
        static void Uninstall(string dir)
        {
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(dir, "uninstall.exe"), "/uninstall /S") { UseShellExecute = false };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Helpers.Root, "stubs") + Path.PathSeparator + psi.EnvironmentVariables["PATH"];
            psi.EnvironmentVariables["TRAINEDGE_STUB_LOG"] = log;
            Process.Start(psi).WaitForExit();
            Helpers.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("trainedge_uninstall.exe"));
        }
    }
}
