using RestSharp;
using System.Collections.Generic;
using System.IO;

namespace VersionCompliance
{
    /// <summary>
    /// Class used to receive config settings from the user configuration file
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Stays null until Init runs, so any property read before Init throws
        /// NullReferenceException.
        /// </summary>
        private static Dictionary<string, object> _settings;

        /// <summary>
        /// Boolean indicating whether to generate audit log entries
        /// </summary>
        public static bool EnableAuditLog { get { return bool.Parse(_settings["enableAuditLog"].ToString()); } }

        /// <summary>
        /// Boolean indicating whether to generate entries in the Windows Event Log
        /// </summary>
        public static bool EnableEventLog { get { return bool.Parse(_settings["enableWindowsLog"].ToString()); } }

        /// <summary>
        /// Filepath used to store audit log files.
        /// </summary>
        public static string AuditLogFolder { get { return _settings["auditLogLocation"].ToString(); } }

        /// <summary>
        /// Filepath used to store system log files.
        /// </summary>
        public static string SystemLogFolder { get { return _settings["systemLogLocation"].ToString(); } }

        /// <summary>
        /// URL to the zenbeRex API gateway
        /// </summary>
        public static string ZenberexApiUrl { get { return _settings["zenberexApiUrl"].ToString(); } }

        /// <summary>
        /// zenbeRex API application ID
        /// </summary>
        public static string ZenberexApiAppId { get { return _settings["applicationId"].ToString(); } }

        /// <summary>
        /// zenbeRex API application key
        /// </summary>
        public static string ZenberexApiSecret { get { return _settings["apiKey"].ToString(); } }

        /// <summary>
        /// Directory used to store temporary working files.
        /// </summary>
        public static string WorkingFilesFolder { get { return _settings["workingFilesLocation"].ToString(); } }

        /// <summary>
        /// Boolean indicating whether to enable the system logs.
        /// </summary>
        public static bool EnableSystemLog { get { return bool.Parse(_settings["enableSystemLog"].ToString()); } }

        /// <summary>
        /// Directory used to store information about the users.
        /// </summary>
        public static string UsersFolder { get { return _settings["userConfigsLocation"].ToString(); } }

        /// <summary>
        /// Event logging level.   0 - None, 1 - Trace, 2 - Debug, 3 - Info, 4 - Warn, 5 - Error, 6 - Exception
        /// </summary>
        public static int LogLevel { get { return int.Parse(_settings["logLevel"].ToString()); } }

        /// <summary>
        /// Logging format.   TEXT or JSON.   (for use with Splunk or other sysadmin tools).
        /// </summary>
        public static string LogFormat { get { return _settings["logFileFormat"].ToString(); } }

        /// <summary>
        /// Load the configuration file (zenberex_router_config.json)
        /// </summary>
        public static void Init()
        {
            // Each call re-reads the file and replaces the whole dictionary. A missing file or
            // malformed JSON throws out of Init.
            var file = File.ReadAllText(@"c:\ProgramData\zenbeRex Router\zenberex_router_config.json");
            _settings = SimpleJson.DeserializeObject<Dictionary<string, object>>(file);
        }
    }
}
