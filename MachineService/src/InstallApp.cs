/*
 * Holds the display name, version, install date, source, uninstall command and location of one
 * installed program as strings.
 */
namespace MachineService
{
    using System.Net.NetworkInformation;

    public class InstallApp
    {
        public string displayName { get; set; }

        public string version { get; set; }

        public string installDate { get; set; }

        public string installSource { get; set; }

        public string uninstallString { get; set; }

        public string installLocation { get; set; }
    }
}
