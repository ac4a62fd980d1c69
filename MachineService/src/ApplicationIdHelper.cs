/*
 * Keeps the agent's application id in the registry under HKLM\SOFTWARE\BrimetecAgent and reports
 * the machine's status to the asset-management host. PostStatus gathers identity values from
 * AuthCode and HelperManager: machine name, MAC list, IP, BIOS serial, manufacturer, stored id,
 * assembly version and whether the process is interactive. It posts them as a multipart form to
 * create_agent_location. On a success status it passes the JSON reply to ExtractApplicationId and
 * writes the returned id back with SetApplicationIdRegistry. Other failures go to
 * HelperManager.add_logs.
 */
namespace MachineService
{
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Reflection;
    using System.Web.Script.Serialization;

    public static class ApplicationIdHelper
    {
        public static string Version = Assembly.GetEntryAssembly().GetName().Version.ToString();

        public static string GetApplicationId()
        {
            // Reads through the 32-bit registry view. OpenSubKey returns null when the key is
            // absent, and the method then returns an empty string.
            RegistryKey agentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\BrimetecAgent");
            var result = String.Empty;
            if (agentKey != null)
            {
                result = agentKey.GetValue("AppId").ToString();
                agentKey.Close();
            }
            return result;
        }

        public static void SetApplicationIdRegistry(string Id)
        {
            // CreateSubKey opens the key if it exists or creates it. Writing under HKLM needs
            // administrative rights, otherwise this throws.
            var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\BrimetecAgent");
            key.SetValue("AppId", Id);
            key.Close();
        }

        public static void PostStatus()
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    var uploaderUserCompanyToken = AuthCode.CompanyGuid;
                    var uploaderUserToken = AuthCode.CompanyUserGuid;
                    var machineName = HelperManager.GetMachineName();
                    var macAddressResult = HelperManager.GetMacAddress();
                    var macList = macAddressResult.macAddress;
                    // ServicePointManager settings are process-wide, so the TLS versions must be
                    // set before PostAsync opens the connection.
                    HelperManager.SetSecurityProtocols();
                    StringContent companyGuid = SimpleStringValue(uploaderUserCompanyToken);
                    StringContent source = SimpleStringValue("agent");
                    StringContent computerName = SimpleStringValue(machineName);
                    // The MAC list is sent as a JSON document rather than as a plain value, unlike
                    // the other fields.
                    StringContent macAddress = SerializedStringValue(macList);
                    StringContent appVersion = SimpleStringValue(Version);
                    StringContent IpAddress = SimpleStringValue(HelperManager.getIpAddress());
                    StringContent pcSerialNo = SimpleStringValue(HelperManager.GetPcSerialNo());
                    StringContent appId = SimpleStringValue(GetApplicationId());
                    StringContent manufacturer = SimpleStringValue(HelperManager.systemManufacturer);
                    // Boolean ToString gives "True" or "False". "True" means
                    // Environment.UserInteractive is false, as when running as a Windows service.
                    StringContent isRunningAsService = SimpleStringValue((!Environment.UserInteractive).ToString());
                    var formContent = new MultipartFormDataContent();
                    formContent.Add(companyGuid, "company_guid");
                    formContent.Add(source, "source");
                    formContent.Add(macAddress, "mac_addresses");
                    formContent.Add(computerName, "computer_name");
                    formContent.Add(IpAddress, "ip_address");
                    formContent.Add(appId, "app_id");
                    formContent.Add(appVersion, "app_version");
                    formContent.Add(pcSerialNo, "pc_serial_no");
                    formContent.Add(manufacturer, "manufacturer");
                    formContent.Add(isRunningAsService, "bg_mode");
                    // Result blocks the calling thread until the request finishes. Network
                    // failures therefore surface as an AggregateException, which the catch below
                    // logs by its outer message.
                    var response = httpClient.PostAsync(HelperManager.AssetManagementHostAddress + "/api/v1/create_agent_location", formContent).Result;
                    var JsonResponse = response.Content.ReadAsStringAsync().Result;
                    // Only a success status replaces the stored id. For any other status only the
                    // reason phrase is logged, for example "Bad Request".
                    if (response.IsSuccessStatusCode)
                        SetApplicationIdRegistry(ExtractApplicationId(JsonResponse));
                    else
                        HelperManager.add_logs(response.ReasonPhrase);
                }
            }
            catch (System.Exception ex)
            {
               // Exceptions are logged and swallowed, so callers get no signal that the status
               // post failed.
               HelperManager.add_logs(ex.Message);
            }
        }
        /// <summary>
        /// Deserializes the reply as a flat string-to-string map. A reply such as
        /// {"applicationId":"abc"} yields "abc". A JSON null yields "". A reply without the
        /// applicationId key throws KeyNotFoundException, and non-string values make
        /// deserialization throw.
        /// </summary>
        public static string ExtractApplicationId(string JsonResponse)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var JsonResult = serializer.Deserialize<Dictionary<string, string>>(JsonResponse);
            if (JsonResult == null)
                return "";

            return JsonResult["applicationId"].ToString();
        }
        /// <summary>
        /// Wraps a single value as a UTF-8 part with an application/json content type.
        /// </summary>
        public static StringContent SimpleStringValue(string content)
        {
            return HelperManager.SetStringRequestContent(content);
        }
        /// <summary>
        /// Delegates to HelperManager, which wraps the list in a MacAddress object before
        /// serializing it.
        /// </summary>
        public static StringContent SerializedStringValue(List<string> macList)
        {
            return HelperManager.SetSerializedStringRequestContent(macList);
        }

    }
}
