/*
 * Builds this machine's asset record as one JSON string. GetJsonData collects identifiers from
 * HelperManager, AuthCode and ApplicationIdHelper, adds a background-mode flag and the
 * installed-application list from GetInstalledApps, and serializes the result with
 * JavaScriptSerializer. GetInstalledApps reads the HKLM Uninstall key under the 32-bit registry
 * view and then the 64-bit view. It keys entries by subkey name, so an entry found under both
 * views is kept once, from the 32-bit view.
 */
namespace MachineService
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Gathers this machine's asset record for the managed assets post.
    /// </summary>
    public class MachineBuilder
    {
        /// <summary>
        /// Path relative to HKEY_LOCAL_MACHINE; GetInstalledApps opens it once under each registry
        /// view.
        /// </summary>
        private const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>
        /// Serializes the record with the same snake_case names as the status form fields.
        /// </summary>
        public string GetJsonData()
        {
            // One call feeds all three MAC fields, so mac_addresses, sec_mac_addresses and
            // mac_address_type_info describe the same snapshot of adapters.
            var macAddressResult = HelperManager.GetMacAddress();
            // bg_mode is sent as the string "True" or "False", not as a JSON boolean; it is "True"
            // when the process is not user-interactive, as when it runs as a service.
            var record = new Dictionary<string, object>
            {
                { "company_guid", AuthCode.CompanyGuid },
                { "source", "agent" },
                { "computer_name", HelperManager.GetMachineName() },
                { "ip_address", HelperManager.getIpAddress() },
                { "mac_addresses", macAddressResult.macAddress },
                { "sec_mac_addresses", macAddressResult.secMacAddress },
                { "mac_address_type_info", macAddressResult.macAddressTypeInfo },
                { "pc_serial_no", HelperManager.GetPcSerialNo() },
                { "manufacturer", HelperManager.systemManufacturer },
                { "app_id", ApplicationIdHelper.GetApplicationId() },
                { "app_version", ApplicationIdHelper.Version },
                { "bg_mode", (!Environment.UserInteractive).ToString() },
                { "installed_apps", GetInstalledApps() },
            };
            // The dictionary keys become the JSON property names; nested values such as the
            // InstallApp list are serialized from their public members.
            return new JavaScriptSerializer().Serialize(record);
        }

        /// <summary>
        /// Reads the Uninstall entries of both registry views; an entry without a DisplayName is
        /// skipped, and an entry seen in both views is listed once.
        /// </summary>
        private static List<InstallApp> GetInstalledApps()
        {
            var apps = new Dictionary<string, InstallApp>();
            // Registry32 is read first, so when a subkey name exists in both views, the 32-bit
            // entry is the one that is kept.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using (var uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(UninstallKey))
                {
                    // A view without the Uninstall key is skipped rather than failing the whole
                    // record.
                    if (uninstall == null)
                        continue;

                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        // OpenSubKey can give null, for example when a subkey is removed between
                        // listing and opening; the null-conditional on the next line then leaves
                        // displayName null, and the entry is skipped.
                        using (var entry = uninstall.OpenSubKey(name))
                        {
                            var displayName = entry?.GetValue("DisplayName")?.ToString();
                            // Duplicates are detected by subkey name, not by display name, so two
                            // differently named subkeys showing the same DisplayName are both
                            // listed.
                            if (string.IsNullOrEmpty(displayName) || apps.ContainsKey(name))
                                continue;

                            apps.Add(name, new InstallApp
                            {
                                displayName = displayName,
                                version = entry.GetValue("DisplayVersion")?.ToString(),
                                installDate = entry.GetValue("InstallDate")?.ToString(),
                                installSource = entry.GetValue("InstallSource")?.ToString(),
                                uninstallString = entry.GetValue("UninstallString")?.ToString(),
                                installLocation = entry.GetValue("InstallLocation")?.ToString(),
                            });
                        }
                    }
                }
            }
            // Only the values are sent; the subkey names served only to remove duplicates.
            return new List<InstallApp>(apps.Values);
        }
    }
}
