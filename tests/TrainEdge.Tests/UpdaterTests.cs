using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TrainEdgeLauncher;
using Xunit;

namespace TrainEdge.Tests
{
    public class UpdaterTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        static void Install(Updater up)
        {
            Manifest m = up.FetchManifest();
            up.Apply(m, up.Plan(m, false, None), None);
        }

        [Fact]
        public void UpdateDownloadsOnlyTheChangedFileDeletesDroppedOnesAndKeepsSaved()
        {
            using (StubServer srv = new StubServer(Helpers.Game("TrainEdge.exe", "exe", "TrainEdge/Content/a.pak", "A1",
                       "TrainEdge/Content/old.pak", "O", "TrainEdge/Saved/profil.sav", "S"), "1.0.1"))
            {
                string dir = Helpers.NewDir();
                Updater up = new Updater(dir, srv.Url);
                Install(up);

                srv.Publish(Helpers.Game("TrainEdge.exe", "exe", "TrainEdge/Content/a.pak", "A2"), "1.0.2");
                Manifest m = up.FetchManifest();
                List<ManifestFile> plan = up.Plan(m, false, None);
                Assert.Equal(new[] { "TrainEdge/Content/a.pak" }, plan.Select(f => f.path));
                up.Apply(m, plan, None);

                Assert.Equal("A2", File.ReadAllText(Path.Combine(dir, "TrainEdge", "Content", "a.pak")));
                Assert.False(File.Exists(Path.Combine(dir, "TrainEdge", "Content", "old.pak")));
                Assert.True(File.Exists(Path.Combine(dir, "TrainEdge", "Saved", "profil.sav")));
                Assert.Equal("1.0.2", up.InstalledVersion());
            }
        }

        [Fact]
        public void OnlyRepairFindsADamagedFileOfUnchangedSizeAndTime()
        {
            using (StubServer srv = new StubServer(Helpers.Game("TrainEdge.exe", "exe", "a.pak", "dobre dane"), "1.0.1"))
            {
                string dir = Helpers.NewDir(), pak = Path.Combine(dir, "a.pak");
                Updater up = new Updater(dir, srv.Url);
                Install(up);
                Manifest m = up.FetchManifest();
                // A whole-second time survives being set again exactly; this plan records it.
                DateTime mtime = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(pak, mtime);
                Assert.Empty(up.Plan(m, false, None));
                File.WriteAllText(pak, "złe dane!");
                File.SetLastWriteTimeUtc(pak, mtime);

                Assert.Empty(up.Plan(m, false, None));
                List<ManifestFile> plan = up.Plan(m, true, None);
                Assert.Equal(new[] { "a.pak" }, plan.Select(f => f.path));
                up.Apply(m, plan, None);
                Assert.Equal("dobre dane", File.ReadAllText(pak));
            }
        }

        [Fact]
        public void APartFileIsResumedWithARangeRequest()
        {
            string data = new string('x', 50000) + new string('y', 50000);
            using (StubServer srv = new StubServer(Helpers.Game("TrainEdge.exe", data), "1.0.1"))
            {
                string dir = Helpers.NewDir();
                Updater up = new Updater(dir, srv.Url);
                Manifest m = up.FetchManifest();
                string sha = m.files[0].sha256;
                Directory.CreateDirectory(Path.Combine(dir, ".launcher", "dl"));
                File.WriteAllText(Path.Combine(dir, ".launcher", "dl", sha + ".part"), data.Substring(0, 50000));

                up.Apply(m, up.Plan(m, false, None), None);
                Assert.Equal(data, File.ReadAllText(Path.Combine(dir, "TrainEdge.exe")));
                Assert.True(srv.Logged(sha, "\" 206 "));
            }
        }

        [Fact]
        public void ADownloadWithAWrongHashIsRetried()
        {
            using (StubServer srv = new StubServer(Helpers.Game("TrainEdge.exe", "prawdziwa gra"), "1.0.1"))
            {
                string dir = Helpers.NewDir();
                Updater up = new Updater(dir, srv.Url);
                Manifest m = up.FetchManifest();
                string obj = srv.ObjectPath(m.files[0].sha256);
                File.WriteAllText(obj, "zepsuta gra!!");
                bool retried = false;
                // The server answers right from the first retry on.
                up.OnProgress = p =>
                {
                    if (p.Text.StartsWith("Błąd sieci")) { retried = true; File.WriteAllText(obj, "prawdziwa gra"); }
                };

                up.Apply(m, up.Plan(m, false, None), None);
                Assert.True(retried);
                Assert.Equal("prawdziwa gra", File.ReadAllText(Path.Combine(dir, "TrainEdge.exe")));
            }
        }

        [Fact]
        public void DownloadLauncherKeepsOnlyAFileWithTheRightHash()
        {
            string exe = Path.Combine(Helpers.Game("TrainEdgeLauncher.exe", "nowy launcher"), "TrainEdgeLauncher.exe");
            using (StubServer srv = new StubServer(Helpers.Game("TrainEdge.exe", "exe"), "1.0.1",
                       "--launcher \"" + exe + "\" --launcher-version 9.0.0"))
            {
                string dir = Directory.CreateDirectory(Helpers.NewDir()).FullName;
                Updater up = new Updater(Path.Combine(dir, "Game"), srv.Url);
                LauncherInfo li = up.FetchManifest().launcher;
                string target = Path.Combine(dir, "TrainEdgeLauncher.exe.new");
                up.DownloadLauncher(li, target, None);
                Assert.Equal("nowy launcher", File.ReadAllText(target));

                File.WriteAllText(srv.ObjectPath(li.sha256), "obcy launcher");
                Exception e = Assert.Throws<Exception>(() => up.DownloadLauncher(li, target, None));
                Assert.Equal("Zły skrót nowego launchera.", e.Message);
                Assert.False(File.Exists(target));
            }
        }

        const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

        static Manifest Fetch(string json)
        {
            using (StubServer srv = new StubServer(Helpers.Game(), "1.0.1"))
            {
                File.WriteAllText(Path.Combine(srv.Out, "manifest.json"), json);
                return new Updater(Helpers.NewDir(), srv.Url).FetchManifest();
            }
        }

        static string OneFile(string path, string sha)
        {
            return "{\"version\":\"1.0.1\",\"files\":[{\"path\":\"" + path + "\",\"size\":1,\"sha256\":\"" + sha + "\"}]}";
        }

        [Theory]
        [InlineData("a/../b.pak")]
        [InlineData("a/./b.pak")]
        [InlineData("C:/b.pak")]
        [InlineData("a//b.pak")]
        public void FetchManifestRejectsUnsafePaths(string path)
        {
            Exception e = Assert.Throws<Exception>(() => Fetch(OneFile(path, Sha)));
            Assert.StartsWith("Niedozwolona ścieżka", e.Message);
        }

        [Fact]
        public void FetchManifestRejectsAShortOrNonHexHashAndNormalisesTheRest()
        {
            Exception e = Assert.Throws<Exception>(() => Fetch(OneFile("a.pak", Sha.Substring(1))));
            Assert.StartsWith("Zły skrót", e.Message);
            e = Assert.Throws<Exception>(() => Fetch(OneFile("a.pak", Sha.Substring(1) + "g")));
            Assert.StartsWith("Zły skrót", e.Message);

            Manifest m = Fetch(OneFile("TrainEdge\\\\Content\\\\a.pak", Sha.ToUpperInvariant()));
            Assert.Equal("TrainEdge.exe", m.exe);
            Assert.Equal("TrainEdge/Content/a.pak", m.files[0].path);
            Assert.Equal(Sha, m.files[0].sha256);
        }
    }
}
