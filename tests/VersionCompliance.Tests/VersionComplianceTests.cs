using System;
using System.IO;
using System.Reflection;
using Xunit;

// The tests share the working folder (updater.ini, the settings file) and the static Config and Logger.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VersionCompliance.Tests
{
    /// <summary>
    /// Tests of the library's jobs, run in the test output folder as the working folder.
    /// </summary>
    public class VersionComplianceTests
    {
        static VersionComplianceTests()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        [Fact]
        public void GetAppVersion_ReadsApplicationVersionFromUpdaterIni()
        {
            WriteUpdaterIni("http://127.0.0.1:1/version.ini", "", "5.1.2");

            Assert.Equal("5.1.2", new VersionCompliance().GetAppVersion());
        }

        [Fact]
        public void GetServiceVersion_ReadsAssemblyVersionOfExecutableInAppDir()
        {
            var appDir = NewTempFolder();
            var source = typeof(Assert).Assembly.Location;
            File.Copy(source, Path.Combine(appDir, "zenberex-router.exe"));
            WriteUpdaterIni("http://127.0.0.1:1/version.ini", appDir, "5.1");

            Assert.Equal(AssemblyName.GetAssemblyName(source).Version.ToString(), new VersionCompliance().GetServiceVersion());
        }

        [Fact]
        public void GetServiceVersion_ReturnsNotFound_WhenNoExecutable()
        {
            WriteUpdaterIni("http://127.0.0.1:1/version.ini", Directory.CreateDirectory(Path.Combine(NewTempFolder(), "app")).FullName, "5.1");

            Assert.Equal("not found", new VersionCompliance().GetServiceVersion());
        }

        private static void WriteUpdaterIni(string url, string appDir, string appVersion)
        {
            File.WriteAllText("updater.ini", "[Updater]\r\nURL=" + url + "\r\nAppDir=" + appDir + "\r\nApplicationVersion=" + appVersion + "\r\n");
        }

        private static string NewTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vc-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
