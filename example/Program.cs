using System;

namespace Example
{
    /// <summary>
    /// Example caller of the VersionCompliance library: run it in a folder that holds updater.ini and the settings file.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Loads the settings and prints the installed version, the service's version and the compliance result.
        /// </summary>
        public static void Main()
        {
            VersionCompliance.Config.Init();
            var compliance = new VersionCompliance.VersionCompliance();
            Console.WriteLine("Installed version: " + compliance.GetAppVersion());
            Console.WriteLine("Service version: " + compliance.GetServiceVersion());
            Console.WriteLine("Compliance: " + (compliance.CheckVersionCompliance() ?? "(no version line)"));
        }
    }
}
