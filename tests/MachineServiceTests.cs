/*
 * Tests MachineBuilder, HelperManager, ApplicationIdHelper, AssetHandler and VersionHandler
 * against the Agent fixture. Each test opens its own Agent, which provides a working folder, a WMI
 * file and a local AssetServer, and undoes them on dispose. Deriving from AgentTests sets
 * WMI_REPOSITORY before HelperManager first initializes. The installed-applications test writes
 * real keys under HKLM and removes them in a finally block.
 */
namespace Tests
{
    using MachineService;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using WindowsService;
    using Xunit;

    /// <summary>
    /// The library's asset record and the rules and error paths that the services' jobs rest on.
    /// </summary>
    public class MachineServiceTests : AgentTests
    {
        /// <summary>
        /// Same path that MachineBuilder reads, so keys created here appear in its installed_apps
        /// list.
        /// </summary>
        private const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        [Fact]
        public void MachineBuilder_gathers_the_macs_serial_manufacturer_and_installed_applications()
        {
            using (var agent = new Agent())
            {
                // Created through the default registry view; GetInstalledApps reads both views, so
                // it finds the entry either way.
                using (var entry = Registry.LocalMachine.CreateSubKey(UninstallKey + "\\SampleEditor"))
                {
                    entry.SetValue("DisplayName", "Sample Editor");
                    entry.SetValue("DisplayVersion", "2.1");
                }
                // A subkey with no DisplayName; it must not produce an installed_apps element.
                Registry.LocalMachine.CreateSubKey(UninstallKey + "\\NoDisplayName").Close();
                try
                {
                    var record = JObject.Parse(new MachineBuilder().GetJsonData());

                    // Agent.WriteWmi gives only GatewayMac a DefaultIPGateway, so it belongs in
                    // mac_addresses, while PlainMac is expected only among the secondary
                    // addresses.
                    Assert.Contains(Agent.GatewayMac, record["mac_addresses"].Values<string>());
                    Assert.Contains(Agent.PlainMac, record["sec_mac_addresses"].Values<string>());
                    Assert.Contains(record["mac_address_type_info"], info => (string)info["macAddress"] == Agent.PlainMac);
                    Assert.Equal(Agent.Serial, (string)record["pc_serial_no"]);
                    // The WMI file pads the manufacturer with spaces, so this equality also checks
                    // that the value is trimmed.
                    Assert.Equal(Agent.Manufacturer, (string)record["manufacturer"]);
                    var app = Assert.Single(record["installed_apps"], a => (string)a["displayName"] == "Sample Editor");
                    Assert.Equal("2.1", (string)app["version"]);
                    Assert.DoesNotContain(record["installed_apps"], a => (string)a["displayName"] == null);
                }
                finally
                {
                    // Runs even when an assertion fails, so leftover keys do not leak into later
                    // runs or other tests.
                    Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "\\SampleEditor");
                    Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + "\\NoDisplayName");
                }
            }
        }

        [Fact]
        public void GetPcSerialNo_turns_vendor_placeholders_into_empty_and_keeps_a_real_serial()
        {
            using (new Agent())
            {
                // Each placeholder is written to the WMI file, and the WMI stub rereads that file
                // on every query, so GetPcSerialNo sees each new value without a restart.
                foreach (var placeholder in new[] { "To Be Filled By O.E.M.", "System Serial Number", "$(DEFAULT_STRING)", "Not Applicable" })
                {
                    Agent.WriteWmi(placeholder);
                    Assert.Equal("", HelperManager.GetPcSerialNo());
                }
                // Restores the real serial, so the check below also shows that a genuine value is
                // passed through unchanged.
                Agent.WriteWmi(Agent.Serial);
                Assert.Equal(Agent.Serial, HelperManager.GetPcSerialNo());
            }
        }

        [Fact]
        public void GetMacAddress_lists_gateway_adapters_first_every_adapter_second_without_bluetooth_or_repeats()
        {
            using (new Agent())
            {
                // The Agent constructor clears HelperManager.macAddressResult, so this call reads
                // the adapters afresh from the WMI file instead of reusing an earlier result.
                var result = HelperManager.GetMacAddress();

                // The WMI file lists the gateway adapter twice, so Single checks that repeated
                // addresses are merged.
                Assert.Single(result.macAddress, Agent.GatewayMac);
                Assert.DoesNotContain(Agent.PlainMac, result.macAddress);
                Assert.Single(result.secMacAddress, Agent.GatewayMac);
                Assert.Single(result.secMacAddress, Agent.PlainMac);
                // The adapter described as a Bluetooth PAN device is expected to be left out of
                // both lists.
                Assert.DoesNotContain(Agent.BluetoothMac, result.secMacAddress);
                Assert.Single(result.macAddressTypeInfo, info => info.macAddress == Agent.GatewayMac && info.hasGateway);
            }
        }

        [Fact]
        public void ExtractApplicationId_gives_empty_for_an_empty_body_and_the_id_of_a_reply()
        {
            Assert.Equal("", ApplicationIdHelper.ExtractApplicationId(""));
            Assert.Equal("a57dfa5a", ApplicationIdHelper.ExtractApplicationId("{\"applicationId\":\"a57dfa5a\"}"));
        }

        [Fact]
        public void PostAssetData_gives_500_when_no_server_answers()
        {
            using (new Agent())
            {
                // Nothing listens on loopback port 1, so the connection is refused, and the test
                // expects PostAssetData to report that as 500.
                System.Environment.SetEnvironmentVariable("AGENT_HOST_ADDRESS", "http://127.0.0.1:1");

                Assert.Equal(500, new AssetHandler().PostAssetData("{}"));
            }
        }

        [Fact]
        public async Task An_error_reply_keeps_the_stored_id_and_PostAssetData_gives_its_code()
        {
            // The local AssetServer knows only ANOTHER_COMPANY_GUID, so requests that carry
            // AuthCode.CompanyGuid are refused, while HeldServer takes over the asset management
            // address.
            using (new Agent("1.0.0.0", "ANOTHER_COMPANY_GUID"))
            using (var held = new HeldServer("AGENT_ASSET_MANAGEMENT_HOST_ADDRESS"))
            {
                // Seeds a known id, so any overwrite by an error reply would show in the checks
                // below.
                ApplicationIdHelper.SetApplicationIdRegistry("stored");

                // The answer task is set up before PostStatus sends, so the held request receives
                // an empty 503 reply; awaiting it ensures the reply has been sent before the id is
                // checked.
                var answer = held.Answer(503, "");
                ApplicationIdHelper.PostStatus();
                await answer;
                Assert.Equal("stored", ApplicationIdHelper.GetApplicationId());
                // The stand-in answers an unknown company with 404 and a message without an id.
                Assert.Equal(404, new AssetHandler().PostAssetData(new MachineBuilder().GetJsonData()));
                Assert.Equal("stored", ApplicationIdHelper.GetApplicationId());
            }
        }

        [Fact]
        public void is_update_available_gives_false_and_no_url_when_the_version_is_current()
        {
            // Setting the latest version to the running assembly's version makes the comparison
            // equal, so no update is due.
            using (new Agent(Assembly.GetEntryAssembly().GetName().Version.ToString()))
            {
                var result = new VersionHandler().is_update_available();

                Assert.False((bool)result["result"]);
                Assert.Equal("", result["app_url"]);
            }
        }

        [Fact]
        public void A_refused_log_upload_gives_false_and_the_logs_stay()
        {
            // An unknown company makes the log upload endpoint answer 404.
            using (var agent = new Agent("1.0.0.0", "ANOTHER_COMPANY_GUID"))
            {
                Assert.False(new AssetHandler().UploadLogFile());

                // Running the scheduler's full job after the refused upload, then checking that
                // the earlier "In Asset Handler" line is still in the log, shows that a refusal
                // leaves the logs in place.
                Agent.Start(new AssetUpdateSchedulerService());
                Agent.WaitFor(() => agent.Logged("ServiceLogs.txt", "Asset Data Service End"));
                // The working folder is the current one, so the code's own log path reaches it.
                Assert.Contains("In Asset Handler", File.ReadAllText(HelperManager.logFilePath));
            }
        }
    }
}
