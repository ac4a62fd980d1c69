using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace MachineService {
    public class VersionHandler {

        ReaderWriterLock locker = new ReaderWriterLock();
        private string programFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        //this method call to server for check update is available or not
        public Dictionary<string, object> is_update_available () {

            Dictionary<string, dynamic> result = new Dictionary<string, dynamic>();
            //set while flag as true
            bool status = true;
            //run loop up to 20 times, until we get a usable response from the server
            for(int i = 0; status && i != 20; i++) {
                result = update_available_req();
                if (!result["result"] || 
                    (result["result"] && !String.IsNullOrEmpty(result["app_url"]))) {
                    status = false;
                }
                else {
                    Thread.Sleep(30000);
                }
            }
            return result;
        }

        //this handle to get response from server for app update available
        private Dictionary<string, object> update_available_req() {

            Dictionary<string, object> result = new Dictionary<string, object>();
            //get constant varible
            var company_guid = AuthCode.CompanyGuid;
            var company_user_guid = AuthCode.CompanyUserGuid;
            var version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            string app_download_url = "";
            string update_msg = "";
            bool app_update_status;
            try {
                //run using to free resource
                using (HttpClient httpClient = new HttpClient()) {

                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                    httpClient.Timeout = TimeSpan.FromMinutes(2);
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    //app url api
                    var app_url = $"{HelperManager.AssetManagementHostAddress}/api/v1/app_versions.json?" +
                        $"company_guid={company_guid}&" +
                        $"company_user_guid={company_user_guid}&" +
                        $"app_version={version}&" +
                        $"bg_mode={!Environment.UserInteractive}&" +
                        $"source=agent";

                    //set response on variable use as http client res we get
                    var response = httpClient.GetAsync(app_url).Result;
                    //condition to check response gettin successful or not
                    if (response.IsSuccessStatusCode) {
                        //receive response in Parse
                        var response_result = JObject.Parse(response.Content.ReadAsStringAsync().Result);

                        update_msg = response_result.GetValue("message").ToString();

                        add_log(update_msg);

                        if((response_result.GetValue("needUpdate").ToString() == "True")) {

                            //reset the app donload url
                            app_download_url = response_result.GetValue("appUrl").ToString();
                            //reset the app update status flag true
                            app_update_status = true;
                        }
                        else {
                            //set the app app update flag false
                            app_update_status = false;
                        }

                    }
                    else {
                        app_update_status = true;
                    }
                }
            }
            catch (Exception e) {
                add_log($"Exception occured in update_available: {e.Message} at: {DateTime.Now}");

                app_update_status = true;
            }

            //add result into dictonary collection
            result.Add(key: "result", value: app_update_status);
            result.Add(key: "app_url", value: app_download_url);
            result.Add(key: "message", value: update_msg);
            
            return result;
        }

        //this will download and save the update file
        public async void download_updates(string app_url, bool from_bg) {

            try {

                //download app file at destinated file
                using (HttpClient client = new HttpClient()) {
                    client.Timeout = TimeSpan.FromMinutes(2);

                    using (var request = new HttpRequestMessage(HttpMethod.Get, app_url))
                    using (Stream contentStream = await (await client.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStreamAsync(),
                        fileStream = new FileStream(Path.Combine(programFilePath , "Brimetec\\Windows Agent Discovery\\WindowsAgent.Setup.msi"), FileMode.Create, FileAccess.Write, FileShare.None))

                        await contentStream.CopyToAsync(fileStream);

                    if (from_bg) {
                        //start setup .msi
                        Process.Start(Path.Combine(programFilePath, "Brimetec\\Windows Agent Discovery\\WindowsAgent.Setup.msi"));
                        add_log($"App is Updated Successfully");
                    }
                    else {
                        //start setup .msi in passive mode and wait for it
                        var process = Process.Start(Path.Combine(programFilePath, "Brimetec\\Windows Agent Discovery\\WindowsAgent.Setup.msi"), "/passive");
                        process.WaitForExit();
                        add_log($"App is Updated Successfully by UI");
                        //open agent app and after close service
                        Process.Start(Path.Combine(programFilePath, "Brimetec\\Windows Agent Discovery\\WindowsAgent.exe"));
                        Environment.Exit(0);
                    }
                }
            }
            catch(Exception e) {
                add_log($"Exception occured in download_update: {e.Message} at: {DateTime.Now}");
                //application exit when app download exception found
                Environment.Exit(1);
            }
        }

        //add log message into log file
        void add_log(string value) {
            try {
                locker.AcquireWriterLock(int.MaxValue);
                using (var sw = new StreamWriter(Path.Combine(programFilePath, "Brimetec\\Windows Agent Discovery\\Log\\ServiceLogs.txt"),true)) {
                    sw.WriteLine(value);
                }
            }
            finally {
                locker.ReleaseWriterLock();
            }
        }
    }
}
