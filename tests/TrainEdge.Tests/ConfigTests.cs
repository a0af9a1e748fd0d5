using System;
using System.IO;
using TrainEdgeLauncher;
using Xunit;

namespace TrainEdge.Tests
{
    /// <summary>Config reads and writes launcher.ini beside the launcher, here the test's build folder.</summary>
    public class ConfigTests : IDisposable
    {
        readonly byte[] original = File.Exists(Config.PathIni) ? File.ReadAllBytes(Config.PathIni) : null;

        public void Dispose()
        {
            if (original != null) File.WriteAllBytes(Config.PathIni, original);
            else File.Delete(Config.PathIni);
        }

        [Fact]
        public void LoadReadsKeysInAnyCaseFalseBooleansAndAddsTheSlash()
        {
            File.WriteAllText(Config.PathIni, "[Launcher]\n; komentarz\nserverurl=http://host/te\nGAMEDIR=Gra\nGameArgs=-log\nAutoUpdate=0\nCloseOnPlay=False\n");
            Config c = Config.Load();
            Assert.Equal("http://host/te/", c.ServerUrl);
            Assert.Equal("Gra", c.GameDir);
            Assert.Equal("-log", c.GameArgs);
            Assert.False(c.AutoUpdate);
            Assert.False(c.CloseOnPlay);
            Assert.False(c.IsPlaceholderUrl);
        }

        [Fact]
        public void WithoutAFileTheDefaultsHoldThePlaceholder()
        {
            File.Delete(Config.PathIni);
            Config c = Config.Load();
            Assert.True(c.IsPlaceholderUrl);
            Assert.Equal("Game", c.GameDir);
            Assert.True(c.AutoUpdate);
        }

        [Fact]
        public void SaveServerUrlReplacesAddsOrCreatesTheLine()
        {
            File.WriteAllText(Config.PathIni, "[Launcher]\nServerUrl=http://stary/\nGameDir=Game\n");
            new Config().SaveServerUrl("http://nowy/te");
            Assert.Equal(new[] { "[Launcher]", "ServerUrl=http://nowy/te/", "GameDir=Game" }, File.ReadAllLines(Config.PathIni));

            File.WriteAllText(Config.PathIni, "[Launcher]\nGameDir=Game\n");
            new Config().SaveServerUrl("http://nowy/te/");
            Assert.Equal(new[] { "[Launcher]", "GameDir=Game", "ServerUrl=http://nowy/te/" }, File.ReadAllLines(Config.PathIni));

            File.Delete(Config.PathIni);
            new Config().SaveServerUrl("http://nowy/te/");
            Assert.Equal(new[] { "[Launcher]", "ServerUrl=http://nowy/te/" }, File.ReadAllLines(Config.PathIni));
        }

        [Fact]
        public void CompareVersionsComparesNumbersPartByPart()
        {
            Assert.True(Program.CompareVersions("1.10", "1.9") > 0);
            Assert.Equal(0, Program.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(0, Program.CompareVersions(null, "0"));
            Assert.True(Program.CompareVersions("0.1", null) > 0);
        }
    }
}
