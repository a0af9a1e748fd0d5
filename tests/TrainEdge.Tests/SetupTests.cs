using System;
using System.IO;
using Microsoft.Win32;
using TrainEdgeSetup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainEdge.Tests
{
    public class SetupTests
    {
        static string NewDir()
        {
            return Path.Combine(Path.GetTempPath(), "te_test_" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void InstallWritesLauncherIniUninstallerAndEntry()
        {
            string dir = NewDir();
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
        public void ReinstallKeepsIniAndReplacesOnlyThePlaceholderAddress()
        {
            string placeholder = NewDir(), own = NewDir();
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
    }
}
