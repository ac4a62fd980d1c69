/*
 * Scan output: gateway MACs, all accepted MACs and adapter details; null after a failed scan.
 */
namespace MachineService
{
    using System.Collections.Generic;

    public class MacAddressInfoResults
    {
        public List<string> macAddress { get; set; }

        public List<string> secMacAddress { get; set; }

        public List<MacAddInfo> macAddressTypeInfo { get; set; }
    }
}
