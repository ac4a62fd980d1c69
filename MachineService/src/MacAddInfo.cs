/*
 * One adapter accepted by HelperManager's MAC scan; networkType stays null for entries from the
 * WMI pass.
 */
namespace MachineService
{
    using System.Net.NetworkInformation;

    public class MacAddInfo
    {
        public string macAddress { get; set; }

        public string machType { get; set; }

        public string networkName { get; set; }

        public string networkType { get; set; }

        public bool hasGateway { get; set; }
    }
}
