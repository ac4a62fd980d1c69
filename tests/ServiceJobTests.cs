/*
 * Runs each service's job from its start against the local AssetServer or a HeldServer. A test
 * builds a fresh Agent, starts the service through OnStart by reflection, or under mono-service
 * for the update download, and polls with Agent.WaitFor for a stored id, a record or a log line.
 * It then checks what the server kept under agent.Data and which files remain in the working
 * folder. StartWhileHeld checks that each OnStart returns while its first request is still
 * unanswered.
 */
namespace Tests
{
    using LastStatusService;
    using MachineService;
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading.Tasks;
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
                // Waits until a machine folder is named after the stored application id, which
                // shows that the server's reply was read and stored, not just that the record
                // arrived.
                Agent.WaitFor(() => Directory.Exists(agent.Data) && Directory.GetDirectories(agent.Data).Select(Path.GetFileName).Contains(ApplicationIdHelper.GetApplicationId()));

                var location = agent.Record("location.json");
                // The AssetServer reads the form's mac_addresses field as JSON, and the MacAddress
                // wrapper makes it an object, hence the extra macAddress level.
                Assert.Contains(Agent.GatewayMac, location["mac_addresses"]["macAddress"].Values<string>());
                Assert.Equal(Agent.Serial, (string)location["pc_serial_no"]);
                Assert.Equal(Agent.Manufacturer, (string)location["manufacturer"]);
                // Exactly one machine folder must exist, so the service registered once and kept
                // the id it was given.
                Assert.Equal(Path.GetFileName(Directory.GetDirectories(agent.Data).Single()), ApplicationIdHelper.GetApplicationId());
            }
        }

        [Fact]
        public void WindowsService_posts_the_asset_record_and_uploads_then_removes_the_logs()
        {
            using (var agent = new Agent())
            {
                Agent.Start(new AssetUpdateSchedulerService());
                // The end line is written after the post and the upload, so waiting for it covers
                // both.
                Agent.WaitFor(() => agent.Logged("ServiceLogs.txt", "Asset Data Service End"));

                Assert.Equal(HelperManager.GetMachineName(), (string)agent.Record("asset.json")["computer_name"]);
                // The logs folder must hold exactly one zip, and that zip must contain an entry
                // named by the code's own log path.
                using (var zip = ZipFile.OpenRead(Directory.GetFiles(Path.Combine(agent.Data, "logs")).Single()))
                    Assert.Contains(HelperManager.logFilePath, zip.Entries.Select(e => e.FullName));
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

                // The downloaded file must hold exactly the random bytes that the Agent wrote as
                // the installer.
                var setup = Directory.GetFiles(agent.Work, "*WindowsAgent.Setup.msi").Single();
                Assert.Equal(agent.Installer, File.ReadAllBytes(setup));
            }
            using (var agent = new Agent("99.0.0.0"))
            {
                // The stand-in answers the download with an error once the installer is gone.
                File.Delete(Path.Combine(agent.Root, "installer.msi"));
                agent.RunUnderServiceHost(typeof(AppUpdateService), "Exception occured in download_update");

                // A failed download must leave no setup file behind.
                Assert.Empty(Directory.GetFiles(agent.Work, "*WindowsAgent.Setup.msi"));
            }
        }

        [Fact]
        public void WindowsUpdateService_logs_an_unknown_company()
        {
            // For an unknown company, the version endpoint still answers 200, with "Company not
            // found" as the message.
            using (var agent = new Agent("1.0.0.0", "ANOTHER_COMPANY_GUID"))
            {
                Agent.Start(new AppUpdateService());
                // Launching the uninstall link then fails under Mono, which ends the run.
                Agent.WaitFor(() => agent.Logged("ServiceLogs.txt", "Exception occur in RunAssetUpdate"));

                // The message must appear as a whole log line on its own.
                Assert.Contains("Company not found", File.ReadAllLines(agent.LogFile("ServiceLogs.txt")));
            }
        }

        [Fact]
        public void Each_service_returns_from_its_start_while_the_server_holds_the_first_request()
        {
            // One reply body serves all three services: LastStatus stores "held" as its id, and
            // the update service reads needUpdate as false.
            StartWhileHeld(() => new LastStatus(), "AGENT_ASSET_MANAGEMENT_HOST_ADDRESS", agent => ApplicationIdHelper.GetApplicationId() == "held");
            StartWhileHeld(() => new AssetUpdateSchedulerService(), "AGENT_HOST_ADDRESS", agent => agent.Logged("ServiceLogs.txt", "Asset Data Service End"));
            StartWhileHeld(() => new AppUpdateService(), "AGENT_ASSET_MANAGEMENT_HOST_ADDRESS", agent => agent.Logged("ServiceLogs.txt", "App Update Service End"));
        }

        private static void StartWhileHeld(Func<ServiceBase> service, string setting, Func<Agent, bool> done)
        {
            using (var agent = new Agent())
            using (var held = new HeldServer(setting))
            {
                // Clearing the id makes LastStatus's check pass only after the held reply has been
                // stored.
                ApplicationIdHelper.SetApplicationIdRegistry("");

                // OnStart runs on a task and must return within ten seconds; the request is
                // answered only afterwards, so an OnStart that waited on it would fail here.
                Assert.True(Task.Run(() => Agent.Start(service())).Wait(TimeSpan.FromSeconds(10)));
                // Blocks until the held reply is sent, so the service's background work can
                // finish.
                held.Answer(200, "{\"applicationId\":\"held\",\"message\":\"Version is the latest\",\"needUpdate\":\"False\"}").Wait();
                Agent.WaitFor(() => done(agent));
                // WaitFor gives up silently after a minute, so the condition is asserted again
                // here.
                Assert.True(done(agent));
            }
        }
    }
}
