/*
 * Shared static helpers for host addresses, machine identity, logging and request content.
 * Identity comes from several sources: MAC addresses from NetworkInterface and WMI, the outbound
 * IPv4 address from a UDP socket, the BIOS serial, and the manufacturer. MAC and IP results are
 * cached in static fields after the first call, so later calls reuse them. The manufacturer is
 * queried from WMI during type initialization, so a failure there surfaces as
 * TypeInitializationException on first use of HelperManager. LogService, in the same file, zips or
 * deletes the files in the log directory.
 */
namespace MachineService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;
    using System.Web.Script.Serialization;
    using static System.IO.Path;
    using System.IO;
    using System.IO.Compression;
    using System.Text.RegularExpressions;

    public static class HelperManager
    {
        /// <summary>
        /// Read on every access. The default is used only when the environment variable is not set.
        /// </summary>
        public static string HostAddress => Environment.GetEnvironmentVariable("AGENT_HOST_ADDRESS") ?? "https://secure.assettracker.example";
        public static string AssetManagementHostAddress => Environment.GetEnvironmentVariable("AGENT_ASSET_MANAGEMENT_HOST_ADDRESS") ?? "https://assets-api.assettracker.example";
        /// <summary>
        /// Full path of the shared append-only log file. Its folder must exist before any writer
        /// opens it; see find_or_create_log_dir.
        /// </summary>
        public static string logFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt");

        /// <summary>
        /// Null until the first GetMacAddress call; after a scan that completes, the same object is
        /// returned, even if the adapters change. A failed scan is run again on the next call.
        /// </summary>
        public static MacAddressInfoResults macAddressResult = null;
        /// <summary>
        /// Cache for getIpAddress. A failed lookup stores "" rather than null, so it is not
        /// retried.
        /// </summary>
        public static string ipAddress = null;
        public static string ProgramFilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        public static string systemManufacturer = GetSystemManufacturer();

        /// <summary>
        /// A 15-character Environment.MachineName may be a NetBIOS name cut to its 15-character
        /// limit, for example "ACCOUNTING-LAPT". In that case the DNS host name, which is not
        /// truncated, is returned instead.
        /// </summary>
        public static string GetMachineName()
        {
            if (Environment.MachineName.Length == 15)
                return Dns.GetHostName();

            else
                return Environment.MachineName;
        }

        /// <summary>
        /// The first call scans. A result whose macAddress is null came from a failed scan and
        /// triggers a new one.
        /// </summary>
        public static MacAddressInfoResults GetMacAddress()
        {
            if (macAddressResult == null || macAddressResult.macAddress == null)
            {
                macAddressResult = ScanMacAddresses();
            }
            return macAddressResult;
        }

        /// <summary>
        /// Builds two lists. lstMac holds addresses of adapters with a gateway, and lstSecondaryMac
        /// holds every accepted address, gateway or not. Each newly accepted address also gets a
        /// MacAddInfo. NetworkInterface is scanned first and then WMI. Both produce colon-separated
        /// addresses, so an adapter seen by both is counted once. If no gateway address is found,
        /// the first adapter named like "Wi-Fi" is used, otherwise the first Ethernet adapter. Any
        /// exception leaves all three result lists null.
        /// </summary>
        private static MacAddressInfoResults ScanMacAddresses()
        {
            using (var writer = new StreamWriter(logFilePath, true))
            {
                writer.WriteLine("Checking GetMacAddress:" + DateTime.Now);
            }

            List<string> lstMac = new List<string>();
            List<string> lstSecondaryMac = new List<string>();
            List<MacAddInfo> lstMacAddTypeInfo = new List<MacAddInfo>();
            MacAddressInfoResults result = new MacAddressInfoResults();
            try
            {
                // Get runs the WMI query; the results are enumerated in the second pass below.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * FROM Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection managementObjects = searcher.Get();

                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces().ToArray();
                string tempMAC;
                string machineDescription;
                bool hasGateway;
                foreach (var networkInterface in networkInterfaces)
                {
                    // PhysicalAddress.ToString gives 12 hex digits without separators, for example
                    // "001A2B3C4D5E", which parseMacAdd turns into "00:1A:2B:3C:4D:5E".
                    tempMAC = networkInterface.GetPhysicalAddress().ToString();
                    machineDescription = networkInterface.Description.ToString();
                    hasGateway = (networkInterface.GetIPProperties().GatewayAddresses.Count > 0);
                    string tempMacAddr = parseMacAdd(tempMAC);
                    // Interfaces with no hardware address, such as loopback, and adapters whose
                    // description contains "Bluetooth" (case-sensitive) are skipped.
                    if (string.IsNullOrEmpty(tempMAC) == false && machineDescription.Contains("Bluetooth") == false)
                    {
                        // A gateway address goes into both lists, which keeps the secondary list a
                        // superset of the primary one.
                        if (hasGateway == true && !lstMac.Exists(i => i == tempMacAddr))
                        {
                            lstMac.Add(tempMacAddr);
                            lstSecondaryMac.Add(tempMacAddr);
                        }
                        else if (hasGateway == false && !lstSecondaryMac.Exists(i => i == tempMacAddr))
                        {
                            lstSecondaryMac.Add(tempMacAddr);
                        } else {
                            // Already-recorded addresses skip creating a second MacAddInfo.
                            continue;
                        }

                        MacAddInfo macAddInfo = new MacAddInfo();
                        macAddInfo.macAddress = tempMacAddr;
                        macAddInfo.machType = machineDescription;
                        macAddInfo.networkName = networkInterface.Name;
                        // Only this pass sets networkType; entries from the WMI pass leave it
                        // null.
                        macAddInfo.networkType = networkInterface.NetworkInterfaceType.ToString();
                        macAddInfo.hasGateway = hasGateway;
                        lstMacAddTypeInfo.Add(macAddInfo);
                    }
                }
                foreach (ManagementObject wmi in managementObjects)
                {
                    // WMI MacAddress is already in colon form and is null for adapters without
                    // one.
                    var tempMacAddrObj = wmi["MacAddress"];
                    var tempDescriptionObj = wmi["Description"].ToString();
                    var tempCaptionObj = wmi["Caption"].ToString();
                    // DefaultIPGateway is null when the configuration has no default gateway.
                    bool hasDefaultGateway = wmi["DefaultIPGateway"] != null;
                    if (tempMacAddrObj != null && tempDescriptionObj.Contains("Bluetooth") == false)
                    {
                        if (hasDefaultGateway == true && !lstMac.Exists(i => i == (string)tempMacAddrObj))
                        {
                            lstMac.Add((string)tempMacAddrObj);
                            lstSecondaryMac.Add((string)tempMacAddrObj);
                        }
                        else if (hasDefaultGateway == false && !lstSecondaryMac.Exists(i => i == (string)tempMacAddrObj))
                        {
                            lstSecondaryMac.Add((string)tempMacAddrObj);
                        }
                        else
                        {
                            continue;
                        }

                        MacAddInfo macAddInfo = new MacAddInfo();
                        macAddInfo.macAddress = (string)tempMacAddrObj;
                        macAddInfo.machType = tempDescriptionObj;
                        macAddInfo.networkName = tempCaptionObj;
                        macAddInfo.hasGateway = hasDefaultGateway;
                        lstMacAddTypeInfo.Add(macAddInfo);
                        wmi.Dispose();
                    }
                }
                // Fallback when no adapter has a gateway. The Wi-Fi address goes only into the
                // primary list, with no MacAddInfo entry.
                if (lstMac.Count == 0)
                {
                    foreach (var networkInterface in networkInterfaces)
                    {
                        string tempMAC2 = networkInterface.GetPhysicalAddress().ToString();
                        string tempMacAddr = parseMacAdd(tempMAC2);

                        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && is_wifi(networkInterface.Name))
                        {
                            lstMac.Add(tempMacAddr);
                            break;
                        }
                    }
                }

                // Second fallback: the first Ethernet-type interface in enumeration order, whether
                // or not it is up.
                if (lstMac.Count == 0)
                {
                    foreach (var networkInterface in networkInterfaces)
                    {
                        string tempMAC2 = networkInterface.GetPhysicalAddress().ToString();
                        string tempMacAddr = parseMacAdd(tempMAC2);

                        if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            lstMac.Add(tempMacAddr);
                            break;
                        }
                    }
                }

                // Assigned only after both passes finish, so a failed scan leaves these lists null
                // and GetMacAddress retries.
                result.macAddress = lstMac;
                result.secMacAddress = lstSecondaryMac;
                result.macAddressTypeInfo = lstMacAddTypeInfo;
            }
            catch (Exception ex)
            {
                using (StreamWriter writer = new StreamWriter(logFilePath, true))
                {
                    writer.WriteLine("Exception occured in GetMacAddress: " + ex.Message + " at: " + DateTime.Now);
                }
            }

            return result;
        }
        /// <summary>
        /// Inserts colons after every pair of characters in each 12-character run. "001A2B3C4D5E"
        /// becomes "00:1A:2B:3C:4D:5E". An empty or shorter string is returned unchanged.
        /// </summary>
        private static string parseMacAdd(string value)
        {
            string pattern = "(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})";
            string replacement = "$1:$2:$3:$4:$5:$6";
            return System.Text.RegularExpressions.Regex.Replace(value, pattern, replacement);
        }




        /// <summary>
        /// Cached after the first call, whether the lookup succeeded or returned "".
        /// </summary>
        public static string getIpAddress()
        {
            if (ipAddress == null)
            {
                ipAddress = FetchIpAddress();
            }
            return ipAddress;
        }

        /// <summary>
        /// Connect on a UDP socket sends no packets. It only makes the OS choose a route, so
        /// LocalEndPoint reveals the local IPv4 address of the interface that reaches the probe
        /// address. Returns "" and logs on failure.
        /// </summary>
        private static string FetchIpAddress()
        {
            var ip = "";
            string host = System.Net.Dns.GetHostName();

            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
                {
                    // AGENT_ROUTE_PROBE_ADDRESS overrides the probe host; the port only completes
                    // the endpoint.
                    socket.Connect(Environment.GetEnvironmentVariable("AGENT_ROUTE_PROBE_ADDRESS") ?? "10.0.1.20", 1337);
                    IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                    ip = endPoint.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                using (StreamWriter writer = new StreamWriter(logFilePath, true))
                {
                    writer.WriteLine("Exception occured in getting ip address: " + ex.Message + " at: " + DateTime.Now);
                }
            }
            return ip;
        }

        /// <summary>
        /// Takes the first non-null BIOS serial, logs it and filters it. If the filter yields "",
        /// for example for "To Be Filled By O.E.M.", the next BIOS object is still considered.
        /// Returns "" when none qualifies.
        /// </summary>
        public static string GetPcSerialNo()
        {
            ManagementObjectSearcher search = new ManagementObjectSearcher("Select * from Win32_BIOS");
            ManagementObjectCollection managementObjects = search.Get();
            var pc_serial_number = string.Empty;

            foreach (ManagementObject wmi in managementObjects)
            {
                var BIOSserialNuber = wmi["SerialNumber"];
                if (BIOSserialNuber != null)
                {
                    if (pc_serial_number == string.Empty)
                    {
                        using (StreamWriter writer = new StreamWriter(logFilePath, true))
                        {
                            writer.WriteLine("Machine Serial Number of asset is: " + BIOSserialNuber.ToString() + " at: " + DateTime.Now);
                        }
                        pc_serial_number = remove_useless_serial(BIOSserialNuber.ToString());
                    }
                    wmi.Dispose();
                }
            }

            return pc_serial_number;
        }

        /// <summary>
        /// Case-insensitive prefix match against common firmware default strings. "System Serial
        /// Number" or "Not Applicable" become "", and a real serial is returned unchanged.
        /// </summary>
        private static string remove_useless_serial(string serial_no)
        {
            string[] serials = new string[] { "to be filled", "system serial", "$(default", "not ap" };
            if (Array.Exists(serials, element => serial_no.ToLower().StartsWith(element)))
                return "";
            else
                return serial_no;
        }

        /// <summary>
        /// Strips everything except letters, underscores and dots before comparing. "Wi-Fi" and
        /// "Wi-Fi 2" both become "WiFi", which matches "wifi".
        /// </summary>
        private static bool is_wifi(string name)
        {
            name = Regex.Replace(name, @"[^a-zA-Z_.]+", "", RegexOptions.Compiled);
            return name.ToLower() == "wifi";
        }

        /// <summary>
        /// Process-wide TLS setting; it must run before requests are sent.
        /// </summary>
        public static void SetSecurityProtocols()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Every form field is labelled application/json even for plain values such as "agent".
        /// </summary>
        public static StringContent SetStringRequestContent(string content)
        {
            return new StringContent(content, Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Wraps the list in MacAddress&lt;List&lt;string&gt;&gt; so the server receives a JSON
        /// object rather than a bare array.
        /// </summary>
        public static StringContent SetSerializedStringRequestContent(List<string> macList)
        {
            return new StringContent(new JavaScriptSerializer().Serialize(new MacAddress<List<string>>(macList)), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Every StreamWriter on logFilePath fails while this folder is missing, so this must run
        /// before logging starts.
        /// </summary>
        public static void find_or_create_log_dir()
        {
            string log_dir = Path.Combine(ProgramFilePath, @"Brimetec\Windows Agent Discovery\Log");
            if(!Directory.Exists(log_dir)) {
                Directory.CreateDirectory(log_dir);
            }

        }

        /// <summary>
        /// Writes a four-line framed block. The header line is fixed, whatever the caller.
        /// </summary>
        public static void add_logs(string reason)
        {
            using (StreamWriter writer = new StreamWriter(logFilePath, true))
            {
                writer.WriteLine(@"=====================================================");
                writer.WriteLine("Error in Active Status Service");
                writer.WriteLine("Request Response. " + reason + " at: " + DateTime.Now);
                writer.WriteLine(@"=====================================================");
            }
        }

        /// <summary>
        /// Uses the Manufacturer of the first Win32_ComputerSystem instance, trimmed. This runs
        /// during type initialization, so First on an empty result or a null value throws at that
        /// point.
        /// </summary>
        private static string GetSystemManufacturer()
        {
            var searcher = new ManagementObjectSearcher("select * from WIN32_ComputerSystem");
            var manufacturer = (string)searcher.Get().Cast<ManagementObject>().First()["Manufacturer"];
            return manufacturer.Trim();
        }
}

    /// <summary>
    /// Works on the files directly inside the Log folder; subfolders are not included.
    /// </summary>
    class LogService
    {
        string programFilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        /// <summary>
        /// Returns the path of LastLogs.zip, or null after logging any exception, for example when
        /// a log file is locked.
        /// </summary>
        public string makeLogFile()
        {
            try
            {
                string zipPath = System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\LastLogs.zip");
                // ZipArchiveMode.Create throws IOException if the file already exists, so the
                // previous archive is deleted first.
                removeFileIfExist(zipPath);

                // Listed after the old zip is removed and before the new one exists, so the
                // archive never includes itself.
                string[] filenames = Directory.GetFiles(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log"));
                using (var ur = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var eachFile in filenames)
                    {
                        ur.CreateEntryFromFile(eachFile, System.IO.Path.GetFileName(eachFile));
                    }
                }
                return System.IO.File.Exists(zipPath) ? zipPath : null;
            }
            catch (Exception ex)
            {
                using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                {
                    writer.WriteLine("Exception occured in make log zip file: " + ex.Message + " at: " + DateTime.Now);
                }
                return null;
            }
        }
        /// <summary>
        /// Throws DirectoryNotFoundException if the Log folder is missing; nothing here catches it.
        /// </summary>
        public void removeAllLogFiles()
        {
            string[] logFiles = Directory.GetFiles(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log"));
            foreach (var eachFile in logFiles)
            {
                removeFileIfExist(eachFile);
            }
        }
        private void removeFileIfExist(string filePath)
        {
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
    }
}
