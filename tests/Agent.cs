namespace Tests
{
    using MachineService;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Points WMI_REPOSITORY at one file for the whole run before any test runs: HelperManager
    /// reads the manufacturer once, when its type initializes, which Mono may do as soon as it
    /// compiles a method that touches the type.
    /// </summary>
    public abstract class AgentTests
    {
        static AgentTests()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", Agent.WmiFile);
            Agent.WriteWmi(Agent.Serial);
        }
    }

    /// <summary>
    /// A fresh working folder for the agent code, with the link that Linux needs for its Log
    /// folder, a WMI file, and the settings pointing at an asset server stand-in on 127.0.0.1.
    /// </summary>
    public sealed class Agent : IDisposable
    {
        public const string Manufacturer = "Sample Computers Inc.";
        public const string Serial = "SMPL-4C2X9Q7";
        public const string GatewayMac = "0A:00:00:00:00:01";
        public const string PlainMac = "0A:00:00:00:00:02";
        public const string BluetoothMac = "0A:00:00:00:00:03";

        public static readonly string WmiFile = Path.Combine(Path.GetTempPath(), "agent-wmi.json");
        public readonly string Root = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid());
        public readonly byte[] Installer = Guid.NewGuid().ToByteArray();
        private readonly AssetServer.AssetServer server;
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public Agent(string latestVersion = "1.0.0.0", params string[] companies)
        {
            Directory.CreateDirectory(this.Work);
            WriteWmi(Serial);
            var url = "http://127.0.0.1:" + FreePort();
            Environment.SetEnvironmentVariable("AGENT_HOST_ADDRESS", url);
            Environment.SetEnvironmentVariable("AGENT_ASSET_MANAGEMENT_HOST_ADDRESS", url);
            Environment.SetEnvironmentVariable("AGENT_ROUTE_PROBE_ADDRESS", "127.0.0.1");
            File.WriteAllBytes(Path.Combine(this.Root, "installer.msi"), this.Installer);
            this.server = new AssetServer.AssetServer(url, this.Data, latestVersion, Path.Combine(this.Root, "installer.msi"),
                companies.Length > 0 ? companies : new[] { AuthCode.CompanyGuid });
            this.server.Start();
            Process.Start(new ProcessStartInfo("ln", $"-s . \"{LogDir}\"") { UseShellExecute = false, WorkingDirectory = this.Work }).WaitForExit();
            Environment.CurrentDirectory = this.Work;
            HelperManager.macAddressResult = null;
        }

        /// <summary>The Log folder path that the code builds, backslashes and all.</summary>
        public static string LogDir => HelperManager.logFilePath.Substring(0, HelperManager.logFilePath.LastIndexOf('\\'));

        public string Work => Path.Combine(this.Root, "work");

        public string Data => Path.Combine(this.Root, "server");

        /// <summary>The flat file in the working folder that a path inside the Log folder names.</summary>
        public string LogFile(string name) => Path.Combine(this.Work, LogDir + "\\" + name);

        /// <summary>A record that the stand-in keeps, from the one machine folder that holds it.</summary>
        public JObject Record(string file) => JObject.Parse(File.ReadAllText(Directory.GetFiles(this.Data, file, SearchOption.AllDirectories).Single()));

        public static void WriteWmi(string serial)
        {
            File.WriteAllText(WmiFile, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "Win32_ComputerSystem", new[] { new { Manufacturer = " " + Manufacturer + " " } } },
                { "Win32_BIOS", new[] { new { SerialNumber = serial } } },
                { "Win32_NetworkAdapterConfiguration", new[]
                    {
                        Adapter(GatewayMac, "Sample Ethernet", true),
                        Adapter(GatewayMac, "Sample Ethernet", true),
                        Adapter(PlainMac, "Sample Wireless", false),
                        Adapter(BluetoothMac, "Bluetooth Device (Personal Area Network)", false),
                    }
                },
            }));
        }

        /// <summary>Calls OnStart as the service host does.</summary>
        public static void Start(ServiceBase service)
        {
            typeof(ServiceBase).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
        }

        /// <summary>
        /// Starts the service's exe under mono-service in the working folder, and stops it once its
        /// ServiceLogs.txt holds the text, or after a minute.
        /// </summary>
        public void RunUnderServiceHost(Type service, string untilLogged)
        {
            var lockFile = Path.Combine(this.Root, "service.lock");
            Process.Start(new ProcessStartInfo("mono-service", $"-d:{this.Work} -l:{lockFile} {service.Assembly.Location}") { UseShellExecute = false }).WaitForExit();
            WaitFor(() => this.Logged("ServiceLogs.txt", untilLogged));
            try
            {
                Process.GetProcessById(int.Parse(File.ReadAllText(lockFile))).Kill();
            }
            catch (Exception)
            {
                // The service has ended already.
            }
        }

        public bool Logged(string name, string text) => File.Exists(this.LogFile(name)) && File.ReadAllText(this.LogFile(name)).Contains(text);

        /// <summary>Waits up to a minute for the work that a service start hands to another thread.</summary>
        public static void WaitFor(Func<bool> done)
        {
            for (var waited = 0; waited < 600 && !done(); waited++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            this.server.Stop();
            Environment.CurrentDirectory = this.previousDirectory;
            File.Delete(Path.Combine(this.Work, LogDir));
            Directory.Delete(this.Root, true);
        }

        private static Dictionary<string, object> Adapter(string mac, string description, bool gateway)
        {
            var adapter = new Dictionary<string, object> { { "MacAddress", mac }, { "Description", description }, { "Caption", description } };
            if (gateway)
                adapter["DefaultIPGateway"] = new[] { "127.0.0.1" };
            return adapter;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// A server on another free port, which the setting names, that holds each request until the
    /// test answers it.
    /// </summary>
    public sealed class HeldServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public HeldServer(string setting)
        {
            var url = "http://127.0.0.1:" + Agent.FreePort();
            this.listener.Prefixes.Add(url + "/");
            this.listener.Start();
            Environment.SetEnvironmentVariable(setting, url);
        }

        /// <summary>Answers the next request with the status and body once it comes.</summary>
        public Task Answer(int status, string body)
        {
            return this.listener.GetContextAsync().ContinueWith(request =>
            {
                var reply = Encoding.UTF8.GetBytes(body);
                request.Result.Response.StatusCode = status;
                request.Result.Response.OutputStream.Write(reply, 0, reply.Length);
                request.Result.Response.Close();
            });
        }

        public void Dispose() => this.listener.Close();
    }
}
