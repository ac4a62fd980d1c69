namespace Tests
{
    using LastStatusService;
    using MachineService;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using WindowsService;
    using WindowsUpdateService;
    using Xunit;

    /// <summary>
    /// Each service's job from its start, against the asset server stand-in.
    /// </summary>
    public class ServiceJobTests : AgentTests
    {
        [Fact]
        public void LastStatusService_registers_the_machine_and_stores_the_returned_id()
        {
            using (var agent = new Agent())
            {
                Agent.Start(new LastStatus());

                var location = agent.Record("location.json");
                Assert.Contains(Agent.GatewayMac, location["mac_addresses"]["macAddress"].Values<string>());
                Assert.Equal(Agent.Serial, (string)location["pc_serial_no"]);
                Assert.Equal(Agent.Manufacturer, (string)location["manufacturer"]);
                Assert.Equal(Path.GetFileName(Directory.GetDirectories(agent.Data).Single()), ApplicationIdHelper.GetApplicationId());
            }
        }

        [Fact]
        public void WindowsService_posts_the_asset_record_and_uploads_then_removes_the_logs()
        {
            using (var agent = new Agent())
            {
                Agent.Start(new AssetUpdateSchedulerService());

                Assert.Equal(HelperManager.GetMachineName(), (string)agent.Record("asset.json")["computer_name"]);
                using (var zip = ZipFile.OpenRead(Directory.GetFiles(Path.Combine(agent.Data, "logs")).Single()))
                    Assert.Contains(HelperManager.mydocpath, zip.Entries.Select(e => e.FullName));
                // Only the end line that the service writes after the removal is left.
                Assert.Equal(new[] { agent.LogFile("ServiceLogs.txt") }, Directory.GetFiles(agent.Work));
                Assert.StartsWith("Asset Data Service End", File.ReadAllText(agent.LogFile("ServiceLogs.txt")));
            }
        }

        [Fact]
        public void WindowsUpdateService_downloads_a_newer_version_into_the_agent_folder()
        {
            using (var agent = new Agent("99.0.0.0"))
            {
                // Launching the installer fails under Mono, and the service then exits.
                agent.RunUnderServiceHost(typeof(AppUpdateService), "Exception occured in download_update");

                var setup = Directory.GetFiles(agent.Work, "*WindowsAgent.Setup.msi").Single();
                Assert.Equal(agent.Installer, File.ReadAllBytes(setup));
            }
        }

        [Fact]
        public void WindowsUpdateService_logs_an_unknown_company()
        {
            using (var agent = new Agent("1.0.0.0", "ANOTHER_COMPANY_GUID"))
            {
                Agent.Start(new AppUpdateService());

                Assert.Contains("Company not found", File.ReadAllLines(agent.LogFile("ServiceLogs.txt")));
            }
        }
    }
}
