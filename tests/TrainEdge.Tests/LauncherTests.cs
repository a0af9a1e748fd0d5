using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TrainEdgeLauncher;
using Xunit;

namespace TrainEdge.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LauncherChecksTheServerAndInstallsTheGame()
        {
            string game = Helpers.Game("TrainEdge.exe", "exe", "TrainEdge/Content/a.pak", "dane");
            using (StubServer srv = new StubServer(game, "1.0.1"))
            {
                string dir = Helpers.NewDir();
                Config cfg = new Config { ServerUrl = srv.Url, GameDir = dir };
                using (LauncherForm form = new LauncherForm(cfg, new string[0]))
                {
                    // Closes the window once the main button offers GRAJ, as after a finished install.
                    Timer timer = new Timer { Interval = 200 };
                    Stopwatch sw = Stopwatch.StartNew();
                    timer.Tick += delegate
                    {
                        if (form.Controls.OfType<SteamButton>().Any(b => b.Text == "GRAJ") || sw.Elapsed.TotalSeconds > 60)
                        {
                            timer.Stop();
                            form.Close();
                        }
                    };
                    timer.Start();
                    Application.Run(form);
                }
                Assert.Equal("dane", File.ReadAllText(Path.Combine(dir, "TrainEdge", "Content", "a.pak")));
                Assert.Equal("exe", File.ReadAllText(Path.Combine(dir, "TrainEdge.exe")));
                Assert.Equal("1.0.1", new Updater(dir, srv.Url).InstalledVersion());
            }
        }
    }
}
