/*
 * Sends the agent's data to the two remote hosts and records each step in BrimetecAgentLogs.txt
 * under Program Files (x86). PostAssetData posts a caller-built JSON body to HostAddress and
 * returns the HTTP status code as an int, using 500 for any exception. On success it stores the
 * application id from the reply. UploadLogFile has LogService zip the log directory, then posts
 * the archive plus machine identity fields to the asset-management host and reports success as a
 * bool. removeLogFiles deletes every file in that directory.
 */
namespace MachineService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;
    using Microsoft.Win32;

    public class AssetHandler
    {
        /// <summary>
        /// Host addresses are read from HelperManager, which checks environment variables, once per
        /// AssetHandler instance at construction. Later changes to the variables do not reach an
        /// existing instance.
        /// </summary>
        string serverAddress = HelperManager.HostAddress;
        string assetManagementHostAddress = HelperManager.AssetManagementHostAddress;
        string programFilePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        /// <summary>
        /// Returns the raw status code, for example 201 or 422, or 500 when any exception is
        /// caught.
        /// </summary>
        public int PostAssetData(string postBody)
        {
            try
            {
                // The append-mode StreamWriter creates the log file if needed but throws
                // DirectoryNotFoundException when the Log folder is missing. The general catch
                // then turns that into a 500 before any request is sent.
                using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                {
                    writer.WriteLine("In Asset Handler");
                }

                using (HttpClient httpClient = new HttpClient())
                {
                    // Process-wide TLS setting, applied before the request is issued.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            
                    var content = new StringContent(postBody, Encoding.UTF8, "application/json");

                    using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                    {
                        writer.WriteLine("Request Headers Set.");
                    }

                    // Result wraps transport failures in AggregateException. These reach the
                    // general catch, where LogDetailException logs each inner exception, rather
                    // than the HttpRequestException catch.
                    var response = httpClient.PostAsync(serverAddress + "/api/v3/managed_assets.json", content).Result;
                    using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                    {
                        writer.WriteLine("Request Response. " + response.ReasonPhrase + " at: " + DateTime.Now);
                    }

                    // The body is read for every status but used only on success.
                    var JsonResponse = response.Content.ReadAsStringAsync().Result;

                    // Every successful post overwrites the stored application id with the one in
                    // the response.
                    if (response.IsSuccessStatusCode)
                    {
                        // A reply lacking applicationId throws here and the method returns 500,
                        // even though the server accepted the post.
                        ApplicationIdHelper.SetApplicationIdRegistry(ApplicationIdHelper.ExtractApplicationId(JsonResponse));
                        using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                        {
                            writer.WriteLine("Added applicationID in registry at: " + DateTime.Now);
                        }
                    }

                    // Non-success codes are returned as they are, without extra logging beyond the
                    // reason phrase written above.
                    return (int) response.StatusCode;
                }

            }
            catch (HttpRequestException ex)
            {
                LogDetailException(ex, "during post asset data in http request asset service during upload assets");
                return (int)HttpStatusCode.InternalServerError;
            }
            catch (Exception ex)
            {
                LogDetailException(ex, "during post asset data");
                return (int)HttpStatusCode.InternalServerError;
            }
            
        }
        /// <summary>
        /// Returns true only when the upload gets a 2xx reply. It returns false when no archive
        /// could be built or when any exception occurs, and the exception is logged.
        /// </summary>
        public bool UploadLogFile()
        {
            try
            {
                var resultMacAddress = HelperManager.GetMacAddress();
                var macList = resultMacAddress.macAddress;
                // makeLogFile returns the zip path, or null when zipping failed.
                var logFilePath = new LogService().makeLogFile();
                if(!string.IsNullOrEmpty(logFilePath)){
                    using (var httpClient = new HttpClient())
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        // Allows five minutes because the request carries a whole archive of log
                        // files.
                        httpClient.Timeout = TimeSpan.FromMinutes(5);
                        httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                        var form = new MultipartFormDataContent();

                        // Opens LastLogs.zip for reading, so the archive cannot be deleted or
                        // rebuilt while this stream is open.
                        var fileContent = new StreamContent(new FileInfo(logFilePath).Open(FileMode.Open));

                        StringContent companyGuid = new StringContent(AuthCode.CompanyGuid, Encoding.UTF8, "application/json");
                        StringContent source = new StringContent("agent", Encoding.UTF8, "application/json");
                        // Uses Environment.MachineName directly, unlike PostStatus, which goes
                        // through HelperManager.GetMachineName and may send the DNS host name
                        // instead.
                        StringContent computerName = new StringContent(Environment.MachineName, Encoding.UTF8, "application/json");
                        StringContent pcSerialNo = new StringContent(HelperManager.GetPcSerialNo(), Encoding.UTF8, "application/json");
                        // Same MAC JSON shape as HelperManager.SetSerializedStringRequestContent.
                        StringContent macAddress = new StringContent(new JavaScriptSerializer().Serialize(new MacAddress<List<string>>(macList)), Encoding.UTF8, "application/json");
                        StringContent appId = new StringContent(ApplicationIdHelper.GetApplicationId(), Encoding.UTF8, "application/json");
                        StringContent manufacturer = new StringContent(HelperManager.systemManufacturer, Encoding.UTF8, "application/json");
                        StringContent isRunningAsService = new StringContent((!Environment.UserInteractive).ToString(), Encoding.UTF8, "application/json");

                        // The current tick count makes each uploaded file name differ, for example
                        // LatestLog_ followed by an 18-digit number and .zip.
                        String FileName = "LatestLog_" + DateTime.Now.Ticks + ".zip";
                        form.Add(fileContent, "file", FileName);
                        form.Add(companyGuid, "company_guid");
                        form.Add(source, "source");
                        form.Add(computerName, "computer_name");
                        form.Add(macAddress, "mac_addresses");
                        form.Add(pcSerialNo, "pc_serial_no");
                        form.Add(appId, "app_id");
                        form.Add(manufacturer, "manufacturer");
                        form.Add(isRunningAsService, "bg_mode");

                        var url = assetManagementHostAddress + "/api/v1/asset_discovery_logs.json";
                        // uploadlog file goes here
                        var response = httpClient.PostAsync(url, form).Result;

                        return response.IsSuccessStatusCode;
                    }
                }else{
                    return false;
                }
            }
            catch(Exception ex){
                using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                {
                    writer.WriteLine("Exception occured during upload logs: " + ex.Message + " at: " + DateTime.Now);
                }
                return false;
            }
        }
        /// <summary>
        /// Deletes every file in the log folder, including the zip and BrimetecAgentLogs.txt
        /// itself.
        /// </summary>
        public void removeLogFiles()
        {
            new LogService().removeAllLogFiles();
        }
        /// <summary>
        /// An AggregateException produces one log line per direct inner exception. Nested
        /// aggregates are not flattened. Any other exception produces a single line. ex_message
        /// names the stage where the failure occurred.
        /// </summary>
        private void LogDetailException(Exception ex, string ex_message)
        {
            if (ex is AggregateException)
            {
                AggregateException aggregateException = ex as AggregateException;
                if (aggregateException != null)
                {
                    foreach (Exception ex2 in aggregateException.InnerExceptions)
                    {
                        using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                        {
                            writer.WriteLine("Exception occurred in " + ex_message + ": " + ex2.Message + " at: " + DateTime.Now);
                        }
                    }
                }
            }
            else
            {
                using (StreamWriter writer = new StreamWriter(System.IO.Path.Combine(programFilePath, @"Brimetec\Windows Agent Discovery\Log\BrimetecAgentLogs.txt"), true))
                {
                    writer.WriteLine("Exception occurred in " + ex_message + ": " + ex.Message + " at: " + DateTime.Now);
                }
            }
        }
        
    }
}
