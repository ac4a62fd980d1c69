/*
 * Holds four public string fields describing an application version and its installer.
 */
using System.Runtime.CompilerServices;

namespace MachineService
{
    public class AppVersion
    {
        public string name;

        public string version;

        public string description;

        public string installer_link;
    }
}
