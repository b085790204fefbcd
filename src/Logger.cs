/*
 * Writes the application's system log through NLog, prefixing each entry with the machine name and
 * a caller-supplied component. When the configuration enables it, warnings, errors and exceptions
 * are also copied into the Windows Application event log. Every public method first calls
 * ConfigureLog. On its first successful run, ConfigureLog reads the level and format from Config,
 * disables NLog levels below the threshold on every loaded rule, points the SystemLog file target
 * at the configured folder and obtains the shared logger. Config.Init must therefore have run
 * before the first log call.
 */
using NLog;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;

namespace VersionCompliance
{
    internal static class Logger
    {
        /// <summary>
        /// Shared NLog logger named System. It stays null until ConfigureLog has completed, which
        /// is why every writer calls ConfigureLog before using it.
        /// </summary>
        private static NLog.Logger _systemLogger;
        /// <summary>
        /// Set only after all configuration steps succeed. If reading Config throws, the flag stays
        /// false and the next log call tries the whole setup again.
        /// </summary>
        private static bool _configured = false;
        /// <summary>
        /// Holds -1 until configured, then the configured level, which is compared against the
        /// integer values of EfrLogLevel.
        /// </summary>
        private static int _logThreshold = -1;
        private static NLog.Config.LoggingConfiguration _config;

        public static void Trace(string component = "", string message = "")
        {
            ConfigureLog();
            // The named template holes server, component and message are captured by NLog as event
            // properties, which the JSON layout writes out through IncludeAllProperties.
            _systemLogger.Trace("Server:{server} Component:{component} Message:{message}", Environment.MachineName, component, message);
        }

        public static void Debug(string component = "", string message = "")
        {
            ConfigureLog();
            _systemLogger.Debug("Server:{server} Component:{component} Message:{message}", Environment.MachineName, component, message);
        }

        public static void Info(string component = "", string message = "")
        {
            ConfigureLog();
            _systemLogger.Info("Server:{server} Component:{component} Message:{message}", Environment.MachineName, component, message);
        }

        public static void Warn(string component = "", string message = "")
        {
            ConfigureLog();
            _systemLogger.Warn("Server:{server} Component:{component} Message:{message}", Environment.MachineName, component, message);
            // The event log copy contains only the message, not the component or server, and is
            // written under a fixed source name in the Application log.
            if (Config.EnableEventLog)
            {
                try
                {
                    using (EventLog eventLog = new EventLog("Application", Environment.MachineName, "zenbeRex Router"))
                    {
                        // A null message is written as an empty string.
                        eventLog.WriteEntry(message ?? "", EventLogEntryType.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure to write the event is recorded in the file log at Error level
                    // instead of propagating to the caller.
                    _systemLogger.Error("Failed to write entry to the Windows Event Log.  " + ex.Message);
                }
            }
        }

        public static void Error(string component = "", string message = "")
        {
            ConfigureLog();
            _systemLogger.Error("Server:{server} Component:{component} Message:{message}", Environment.MachineName, component, message);
            if (Config.EnableEventLog)
            {
                try
                {
                    using (EventLog eventLog = new EventLog("Application", Environment.MachineName, "zenbeRex Router"))
                    {
                        eventLog.WriteEntry(message ?? "", EventLogEntryType.Error);
                    }
                }
                catch (Exception ex)
                {
                    _systemLogger.Error("Failed to write entry to the Windows Event Log.  " + ex.Message);
                }
            }
        }

        public static void Exception(string component = "", string message = "")
        {
            ConfigureLog();
            // Exception maps to NLog's Fatal level, while its event log copy uses the Error entry
            // type because the event log has no fatal type.
            _systemLogger.Fatal("Server:{server} Component:{component} Message:{message}", Environment.MachineName, component, message);
            if (Config.EnableEventLog)
            {
                try
                {
                    using (EventLog eventLog = new EventLog("Application", Environment.MachineName, "zenbeRex Router"))
                    {
                        eventLog.WriteEntry(message ?? "", EventLogEntryType.Error);
                    }
                }
                catch (Exception ex)
                {
                    _systemLogger.Error("Failed to write entry to the Windows Event Log.  " + ex.Message);
                }
            }
        }

        private static void ConfigureLog()
        {
            if (!_configured)
            {
                // Read only once, because this block never runs again after _configured is set;
                // later changes to the setting are not picked up.
                _logThreshold = Config.LogLevel;

                // Levels are disabled on every rule in the loaded NLog configuration, not only the
                // rule feeding SystemLog, and nothing here re-enables them. A threshold outside 0
                // to 6 matches no case, leaving all rules unchanged.
                foreach (var rule in NLog.LogManager.Configuration.LoggingRules)
                {
                    switch (_logThreshold)
                    {
                        // Trace (1) is the lowest level, so every NLog level stays enabled.
                        case (int)EfrLogLevel.Trace:
                            //set no filters, log everything.
                            break;
                        case (int)EfrLogLevel.Debug:
                            //Disable Trace
                            rule.DisableLoggingForLevel(LogLevel.Trace);
                            //Log Debug
                            //Log Info
                            //Log Warn
                            //Log Error
                            //Log Fatal
                            break;
                        case (int)EfrLogLevel.Info:
                            //Disable Trace
                            rule.DisableLoggingForLevel(LogLevel.Trace);
                            //Disable Debug
                            rule.DisableLoggingForLevel(LogLevel.Debug);
                            //Log Info
                            //Log Warn
                            //Log Error
                            //Log Fatal
                            break;
                        // For example, threshold 4 (Warn) disables Trace, Debug and Info and keeps
                        // Warn, Error and Fatal.
                        case (int)EfrLogLevel.Warn:
                            //Disable Trace
                            rule.DisableLoggingForLevel(LogLevel.Trace);
                            //Disable Debug
                            rule.DisableLoggingForLevel(LogLevel.Debug);
                            //Disable Info
                            rule.DisableLoggingForLevel(LogLevel.Info);
                            //Log Warn
                            //Log Error
                            //Log Fatal
                            break;
                        case (int)EfrLogLevel.Error:
                            //DisableTrace
                            rule.DisableLoggingForLevel(LogLevel.Trace);
                            //Disable Debug
                            rule.DisableLoggingForLevel(LogLevel.Debug);
                            //Disable Info
                            rule.DisableLoggingForLevel(LogLevel.Info);
                            //Disable Warn
                            rule.DisableLoggingForLevel(LogLevel.Warn);
                            //Log Error
                            //Log Fatal
                            break;
                        case (int)EfrLogLevel.Exception:
                            //Disable Trace
                            rule.DisableLoggingForLevel(LogLevel.Trace);
                            //Disable Debug
                            rule.DisableLoggingForLevel(LogLevel.Debug);
                            //Disable Info
                            rule.DisableLoggingForLevel(LogLevel.Info);
                            //Disable Warn
                            rule.DisableLoggingForLevel(LogLevel.Warn);
                            //Disable Error
                            rule.DisableLoggingForLevel(LogLevel.Error);
                            //Log Fatal
                            break;
                        // None (0) disables all six NLog levels including Fatal, so even Exception
                        // calls produce no file entry. Event log copies still depend only on the
                        // EnableEventLog setting.
                        case (int)EfrLogLevel.None:
                            //Disable Trace
                            rule.DisableLoggingForLevel(LogLevel.Trace);
                            //Disable Debug
                            rule.DisableLoggingForLevel(LogLevel.Debug);
                            //Disable Info
                            rule.DisableLoggingForLevel(LogLevel.Info);
                            //Disable Warn
                            rule.DisableLoggingForLevel(LogLevel.Warn);
                            //Disable Error
                            rule.DisableLoggingForLevel(LogLevel.Error);
                            //Disable Fatal
                            rule.DisableLoggingForLevel(LogLevel.Fatal);
                            break;
                    }
                }

                // LogFormat is matched ignoring case; any value other than JSON writes TEXT, so the
                // logger is always assigned.
                if (Config.LogFormat.ToUpperInvariant() != "JSON")
                {
                    //configurar el sistema de logs
                    var target = (FileTarget)NLog.LogManager.Configuration.FindTargetByName("SystemLog");
                    // The loaded configuration must contain a FileTarget named SystemLog,
                    // otherwise the cast or this assignment throws. The text branch keeps the
                    // layout from the NLog config file and only moves the files into
                    // SystemLogFolder. NLog replaces {#} in the archive name with the archive
                    // number.
                    target.FileName = Path.Combine(Config.SystemLogFolder, "SystemLog.txt");
                    target.ArchiveFileName = Path.Combine(Config.SystemLogFolder, "SystemLog.{#}.txt");
                    // Applies the changed target settings to loggers that already exist, before
                    // the System logger is fetched.
                    NLog.LogManager.ReconfigExistingLoggers();
                    _systemLogger = NLog.LogManager.GetLogger("System");
                }
                if(Config.LogFormat.ToUpperInvariant() == "JSON")
                {
                    var target = (FileTarget)NLog.LogManager.Configuration.FindTargetByName("SystemLog");
                    target.FileName = Path.Combine(Config.SystemLogFolder, "SystemLog.json");
                    target.ArchiveFileName = Path.Combine(Config.SystemLogFolder, "SystemLog.{#}.json");
                    // JSON output replaces the configured layout. Each line gets time and
                    // upper-case level attributes plus all event properties, which include server,
                    // component and message from the template.
                    target.Layout = new NLog.Layouts.JsonLayout()
                    {
                        IncludeAllProperties = true,
                        Attributes =
                    {
                        new NLog.Layouts.JsonAttribute("time", "${longdate}"),
                        new NLog.Layouts.JsonAttribute("level", "${level:upperCase=true}")
                    }
                    };
                    NLog.LogManager.ReconfigExistingLoggers();
                    _systemLogger = NLog.LogManager.GetLogger("System");
                }
                _configured = true;

            }
        }


        /// <summary>
        /// The numeric values match the LogLevel setting described in Config. ConfigureLog compares
        /// the integer setting against these values cast to int.
        /// </summary>
        public enum EfrLogLevel
        {
            None = 0,
            Trace = 1,
            Debug = 2,
            Info = 3,
            Warn = 4,
            Error = 5,
            Exception = 6
        };
    }
}
