/*
 * Tests the VersionCompliance library end to end. Before each check a test rewrites updater.ini in
 * the working folder and serves the remote version text once from an HttpListener on a free
 * loopback port. It then asserts on the returned result, SystemLog.txt and the Application event
 * log. The static constructor prepares the shared working folder, settings file and event log
 * folder once. The log-level theory runs the library in a separate application domain with an
 * edited settings file and copies the original back afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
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
        /// <summary>
        /// The event log check compares the entry message for exact equality, so this text must
        /// match the library's wording character for character.
        /// </summary>
        private const string WarnMessage = "Your version of zenbeRex Router is 1 major revision out of date.  Please update to the latest version.";

        private const string FailMessage = "*** Your version of zenbeRex Router is more than 1 major revision out of date and is being disabled. Please update to the latest version. ***";

        /// <summary>
        /// Runs once, before any test in this class, so every test after it sees the same prepared
        /// folder and settings.
        /// </summary>
        static VersionComplianceTests()
        {
            // The relative paths used below (updater.ini, the settings file, logs) all resolve
            // against the test output folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            // Under Mono the settings file's Windows path is a file of that whole name in the working folder.
            File.Copy("zenberex_router_config.json", @"c:\ProgramData\zenbeRex Router\zenberex_router_config.json", true);
            // Mono writes event log entries as files in this folder; Windows ignores the variable.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + NewTempFolder());
            // Clearing old logs means the SystemLog.txt assertions can only match lines written
            // during this run.
            if (Directory.Exists("logs"))
            {
                Directory.Delete("logs", true);
            }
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
            // The xUnit assembly is copied in under the executable's name, so the expected version
            // is whatever that assembly carries, read the same way.
            var appDir = NewTempFolder();
            var source = typeof(Assert).Assembly.Location;
            File.Copy(source, Path.Combine(appDir, "zenberex-router.exe"));
            WriteUpdaterIni("http://127.0.0.1:1/version.ini", appDir, "5.1");

            Assert.Equal(AssemblyName.GetAssemblyName(source).Version.ToString(), new VersionCompliance().GetServiceVersion());
        }

        [Fact]
        public void GetServiceVersion_ReturnsNotFound_WhenNoExecutable()
        {
            // The app folder exists but is empty, so no executable is found.
            WriteUpdaterIni("http://127.0.0.1:1/version.ini", Directory.CreateDirectory(Path.Combine(NewTempFolder(), "app")).FullName, "5.1");

            Assert.Equal("not found", new VersionCompliance().GetServiceVersion());
        }

        [Fact]
        public void ConfigInit_ParsesSettingsFile()
        {
            // Reads the copy made by the static constructor, so these values are those of the
            // test's JSON file.
            Config.Init();

            Assert.True(Config.EnableEventLog);
            Assert.Equal(3, Config.LogLevel);
            Assert.Equal("logs", Config.SystemLogFolder);
        }

        /// <summary>
        /// With 5.1 installed, 5.9.1 has the same major and 4.0 is older, so both give OK; text
        /// with no version line gives null.
        /// </summary>
        [Theory]
        [InlineData("Name=router\r\nVersion=5.9.1\r\n", "OK")]
        [InlineData("ProductVersion=4.0\n", "OK")]
        [InlineData("Name=router\n", null)]
        public void CheckVersionCompliance_ReturnsOkOrNull(string remoteText, string expected)
        {
            Assert.Equal(expected, CheckAgainst(remoteText));
        }

        [Fact]
        public void CheckVersionCompliance_WarnsOneMajorAhead_InSystemLogAndEventLog()
        {
            // 6.0.0 against 5.1 is one major ahead, which the test expects to give WARN.
            Assert.Equal("WARN", CheckAgainst("Version=6.0.0"));

            Assert.Contains("WARN|System|", ReadSystemLog());
            Assert.Contains(WarnMessage, ReadSystemLog());
            var entries = new EventLog("Application", Environment.MachineName).Entries.Cast<EventLogEntry>();
            Assert.Contains(entries, e => e.Source == "zenbeRex Router" && e.EntryType == EventLogEntryType.Warning && e.Message == WarnMessage);
        }

        /// <summary>
        /// Logger configures NLog once a process, so each settings file is tried in a new application domain.
        /// </summary>
        [Theory]
        [InlineData(2, "TEXT", "Debug")]
        [InlineData(3, "TEXT", "Info")]
        [InlineData(4, "text", "Warn")]
        [InlineData(6, "json", "Fatal")]
        public void CheckVersionCompliance_LogsFromTheConfiguredLevel(int logLevel, string logFormat, string lowestLevel)
        {
            // Reusing the current setup information gives the new domain the same base folder, so
            // it can load the library and NLog.
            var domain = AppDomain.CreateDomain("LogLevel" + logLevel, null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Plain text replacement: if the file lacks the exact text "logLevel": 3 or
                // "TEXT", the settings pass through unchanged.
                domain.SetData("settings", File.ReadAllText("zenberex_router_config.json").Replace("\"logLevel\": 3", "\"logLevel\": " + logLevel).Replace("\"TEXT\"", "\"" + logFormat + "\""));
                domain.DoCallBack(CheckOneMajorAheadAndReadLevels);

                Assert.Equal("WARN", domain.GetData("result"));
                var lowest = NLog.LogLevel.FromString(lowestLevel);
                // For example, lowestLevel Warn expects Warn, Error and Fatal enabled and every
                // lower level disabled; level 4 maps to Warn, 6 to Fatal.
                Assert.Equal(NLog.LogLevel.AllLoggingLevels.Select(level => level >= lowest), (bool[])domain.GetData("enabled"));
            }
            finally
            {
                // The callback overwrote the shared settings file, so the original is restored for
                // the tests that follow.
                AppDomain.Unload(domain);
                File.Copy("zenberex_router_config.json", @"c:\ProgramData\zenbeRex Router\zenberex_router_config.json", true);
            }
        }

        private static void CheckOneMajorAheadAndReadLevels()
        {
            // Written before CheckAgainst, so this domain's first load of Config and Logger reads
            // the edited settings.
            File.WriteAllText(@"c:\ProgramData\zenbeRex Router\zenberex_router_config.json", (string)AppDomain.CurrentDomain.GetData("settings"));
            AppDomain.CurrentDomain.SetData("result", CheckAgainst("Version=6.0.0"));
            // Reads only the first logging rule, so the level it reports is that rule's.
            var rule = NLog.LogManager.Configuration.LoggingRules[0];
            AppDomain.CurrentDomain.SetData("enabled", NLog.LogLevel.AllLoggingLevels.Select(rule.IsLoggingEnabledForLevel).ToArray());
        }

        [Fact]
        public void CheckVersionCompliance_FailsTwoMajorsAhead_WithErrorLogged()
        {
            // 7.2.0 is two majors ahead of 5.1, taking the path that tries to stop the service.
            var result = CheckAgainst("Version=7.2.0");

            // Mono's ServiceController.Stop throws NotImplementedException, so there FAIL comes back as ERROR.
            Assert.Equal(Type.GetType("Mono.Runtime") != null ? "ERROR" : "FAIL", result);
            // An ERROR line is expected in the log whether the result is FAIL or ERROR.
            Assert.Contains("ERROR|System|", ReadSystemLog());
            Assert.Contains(FailMessage, ReadSystemLog());
        }

        [Fact]
        public void CheckVersionCompliance_ReturnsError_WhenServerUnreachable()
        {
            // Nothing listens on this port, so the request cannot connect.
            WriteUpdaterIni("http://127.0.0.1:" + FreePort() + "/version.ini", "", "5.1");

            Assert.Equal("ERROR", new VersionCompliance().CheckVersionCompliance());
        }

        /// <summary>
        /// Serves the update server's version text once on 127.0.0.1 and checks an installed version 5.1 against it.
        /// </summary>
        private static string CheckAgainst(string remoteText)
        {
            // FreePort releases the port before the listener binds it.
            var prefix = "http://127.0.0.1:" + FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Answers a single request on a background task, then closes the response.
                var serve = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var body = Encoding.UTF8.GetBytes(remoteText);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                WriteUpdaterIni(prefix + "version.ini", "", "5.1");

                var result = new VersionCompliance().CheckVersionCompliance();
                // Bounded wait, so a check that never sends a request still ends the test; the
                // result is returned either way.
                serve.Wait(TimeSpan.FromSeconds(10));
                return result;
            }
        }

        private static string ReadSystemLog()
        {
            // The folder comes from Config, which must already have been loaded by an earlier
            // library call.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Config.SystemLogFolder, "SystemLog.txt"));
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; stopping the probe frees it for the
            // caller.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void WriteUpdaterIni(string url, string appDir, string appVersion)
        {
            // An empty appDir writes a bare "AppDir=" line.
            File.WriteAllText("updater.ini", "[Updater]\r\nURL=" + url + "\r\nAppDir=" + appDir + "\r\nApplicationVersion=" + appVersion + "\r\n");
        }

        private static string NewTempFolder()
        {
            // A GUID makes each folder unique; the folders are not deleted afterwards.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vc-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
