/*
 * Reports the installed version and enforces a major-version policy for the router's Windows
 * service. LoadLocalAppInfo locates updater.ini and fills AppDir, AppVer and UpdateURL; each
 * public method calls it first, so those fields are refreshed on every call.
 * CheckVersionCompliance downloads a remote ini from UpdateURL and compares its major version with
 * the local one. It logs through Logger and stops the service when the local copy is more than one
 * major version behind. GetServiceVersion instead reads the assembly version of the installed
 * executable.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Reflection;

namespace VersionCompliance
{
    public class VersionCompliance
    {
        /// <summary>
        /// Controls the router's Windows service by its service name; it is used only to stop the
        /// service on a FAIL result.
        /// </summary>
        private readonly ServiceController Service = new ServiceController("zenbeRex Router");
        private string AppDir;
        private string AppVer;
        private string UpdateURL;


        public string GetAppVersion()
        {
            // Throws if updater.ini cannot be found, and returns null when the file has no
            // ApplicationVersion line.
            LoadLocalAppInfo();
            return AppVer;
        }

        public string GetServiceVersion()
        {
            try
            {
                LoadLocalAppInfo();
                // Search order is AppDir from updater.ini, then its parent directory, then a fixed
                // install path. The text not found is returned only if all three miss.
                string fileName = Path.Combine(AppDir, "zenberex-router.exe");
                if(!File.Exists(fileName))
                {
                    var parentDir = Directory.GetParent(AppDir);
                    fileName = Path.Combine(parentDir.FullName, "zenberex-router.exe");
                    if (!File.Exists(fileName))
                    {
                        fileName = @"c:\Program Files\Northwind Systems\zenbeRex Router\zenberex-router.exe";
                    }
                    if (!File.Exists(fileName))
                        return "not found";
                }

                // The executable is loaded as an assembly only to read its four-part version, e.g.
                // 3.2.0.0.
                var assembly = Assembly.LoadFile(fileName);
                return assembly.GetName().Version.ToString();

            }
            catch (Exception ex)
            {
                // Errors, including a missing updater.ini, come back as the exception text, so
                // callers cannot tell a version from a failure by the return type.
                return ex.Message;
            }
        }

        public string CheckVersionCompliance()
        {
            try
            {
                // Must run before LoadLocalAppInfo and any Logger call, because Logger reads the
                // level, format and event log settings from Config.
                Config.Init();
                LoadLocalAppInfo();

                var ini = Get(UpdateURL);
                var lines = ini.Split('\n');
                foreach(var line in lines)
                {
                    // The first line starting with Version or ProductVersion decides the result.
                    // If no such line exists, the loop ends and null is returned.
                    if(line.StartsWith("Version") || line.StartsWith("ProductVersion") )
                    {
                        // Takes the text between the first and second '=' and trims it, which also
                        // removes the '\r' left by splitting on '\n'. Only the major parts are
                        // compared. Example: local 3.4.1 and remote Version=5.0 give diff 2, so
                        // the service is stopped and FAIL returned; diff 1 gives WARN; 0 or
                        // negative gives OK.
                        var remoteVer = line.Split('=')[1].Trim().Split('.');
                        var currentVer = AppVer.Split('.');
                        var intCurrentVer = int.Parse(currentVer[0]);
                        var intRemoteVer = int.Parse(remoteVer[0]);
                        var diff = intRemoteVer - intCurrentVer;

                        if(diff == 1)
                        {
                            Logger.Warn("SystemController.CheckVersionCompliance", "Your version of zenbeRex Router is 1 major revision out of date.  Please update to the latest version.");
                            return "WARN";
                        }
                        if(diff > 1)
                        {
                            Logger.Error("SystemController.CheckVersionCompliance", "*** Your version of zenbeRex Router is more than 1 major revision out of date and is being disabled. Please update to the latest version. ***");
                            // If Stop throws, the catch below turns the result into ERROR even
                            // though the error has already been logged.
                            Service.Stop();
                            return "FAIL";
                        }
                        return "OK";
                    }
                }
                
            }
            catch(Exception)
            {
                // Any failure, such as an unreadable ini, a network error or a non-numeric
                // version, yields ERROR.
                return "ERROR";
            }
            
            return null;
        }


        private void LoadLocalAppInfo()
        {
            // A relative name resolves against the current directory first. The search then tries
            // its parent, two fixed install paths, the current directory again explicitly and
            // finally the application base directory, logging and throwing if all of them miss.
            string iniFile = "updater.ini";
            if (!File.Exists(iniFile))
            {
                string curDir = Directory.GetCurrentDirectory();

                var parentDir = Directory.GetParent(curDir);

                iniFile = Path.Combine(parentDir.FullName, "updater.ini");
                if (!File.Exists(iniFile))
                {
                    iniFile = @"c:\Program Files\Northwind Systems\zenbeRex Router\updater.ini";
                    if (!File.Exists(iniFile))
                    {
                        iniFile = @"C:\Program Files\Fabrikam Hosting\zenbeRex Router\updater.ini";
                        if (!File.Exists(iniFile))
                        {
                            iniFile = Path.Combine(Directory.GetCurrentDirectory(), "updater.ini");
                            if (!File.Exists(iniFile))
                            {
                                iniFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.ini");
                                if (!File.Exists(iniFile))
                                {
                                    Logger.Error("SystemController.CheckVersionCompliance", "Could not find file " + iniFile);
                                    throw new Exception("Unable to find updater.ini.");
                                }
                            }
                        }
                    }
                }
            }

            var sr = new StreamReader(iniFile);
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith("URL="))
                {
                    // Splitting into at most two parts keeps any further '=' in the value, as in
                    // URLs with query strings. A key that appears twice keeps its last value, and
                    // a missing key leaves the field as set by any earlier call.
                    UpdateURL = line.Split(new[] { '=' }, 2)[1];
                }
                if (line.StartsWith("AppDir="))
                {
                    AppDir = line.Split(new[] { '=' }, 2)[1];
                }
                if (line.StartsWith("ApplicationVersion="))
                {
                    AppVer = line.Split(new[] { '=' }, 2)[1];
                }
            }
            sr.Close();
        }


        private string Get(string uri)
        {
            // Sends a plain GET with gzip and deflate decoding. GetResponse throws on a
            // non-success status, which CheckVersionCompliance turns into ERROR.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }



}
