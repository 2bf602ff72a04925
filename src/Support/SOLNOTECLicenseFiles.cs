/*
 * Where the drivers' flag files live and what the shared one is called, and a driver's version
 * as text. On this machine the folder is SOLNOTEC under the system's temporary folder (for
 * example /tmp/SOLNOTEC/).
 */
using System.IO;
using System.Reflection;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECLicenseFiles
    {
        public static string driverLicenseRoot { get { return Path.Combine(Path.GetTempPath(), "SOLNOTEC"); } }

        public const string licenseFileName = "SOLNOTEC.Drivers";  //the flag shared by every driver

        //-----------------------------------------------------------------------
        // the assembly's version, or "" when it has none
        //-----------------------------------------------------------------------
        public static string driverVersion(Assembly assembly)
        {
            return assembly?.GetName().Version?.ToString() ?? string.Empty;
        }
    }
}
