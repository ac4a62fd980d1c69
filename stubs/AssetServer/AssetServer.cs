// Stand-in for the asset server: a small working replacement of the endpoints that the services
// call, on an http://127.0.0.1 prefix. It keeps each machine's records in DATA_DIR/<applicationId>/,
// the uploaded log zips in DATA_DIR/logs/, and prints a line for each request.
// Usage: AssetServer.exe PREFIX DATA_DIR LATEST_VERSION INSTALLER_FILE COMPANY_GUID...
namespace AssetServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;

    public class AssetServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string prefix;
        private readonly string dataDir;
        private readonly Version latestVersion;
        private readonly string installerFile;
        private readonly HashSet<string> companies;

        public AssetServer(string prefix, string dataDir, string latestVersion, string installerFile, IEnumerable<string> companies)
        {
            this.prefix = prefix.TrimEnd('/') + "/";
            this.dataDir = dataDir;
            this.latestVersion = Version.Parse(latestVersion);
            this.installerFile = installerFile;
            this.companies = new HashSet<string>(companies);
            this.listener.Prefixes.Add(this.prefix);
        }

        public static void Main(string[] args)
        {
            new AssetServer(args[0], args[1], args[2], args[3], args.Skip(4)).Start();
            Console.WriteLine("Asset server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(() =>
            {
                while (this.listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = this.listener.GetContext();
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                        return;
                    }
                    this.Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            string reply;
            try
            {
                var route = request.HttpMethod + " " + request.Url.AbsolutePath;
                switch (route)
                {
                    case "POST /api/v1/create_agent_location":
                        status = this.Register(this.ReadForm(request).Item1, "location.json", out reply);
                        break;
                    case "POST /api/v3/managed_assets.json":
                        status = this.Register(this.json.Deserialize<Dictionary<string, object>>(new StreamReader(request.InputStream).ReadToEnd()), "asset.json", out reply);
                        break;
                    case "POST /api/v1/asset_discovery_logs.json":
                        status = this.KeepLogs(this.ReadForm(request), out reply);
                        break;
                    case "GET /api/v1/app_versions.json":
                        status = this.AppVersion(request.QueryString["company_guid"], request.QueryString["app_version"], out reply);
                        break;
                    case "GET /installer":
                        context.Response.ContentType = "application/octet-stream";
                        var installer = File.ReadAllBytes(this.installerFile);
                        context.Response.OutputStream.Write(installer, 0, installer.Length);
                        context.Response.Close();
                        Console.WriteLine(route + " 200 " + installer.Length + " bytes");
                        return;
                    default:
                        status = 404;
                        reply = this.json.Serialize(new { message = "Not found" });
                        break;
                }
                Console.WriteLine(route + " " + status + " " + reply);
            }
            catch (Exception ex)
            {
                status = 500;
                reply = this.json.Serialize(new { message = ex.Message });
                Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " 500 " + ex);
            }
            var body = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Keeps the record for the machine that app_id names, or for a new machine, and replies
        /// with its application id.
        /// </summary>
        private int Register(Dictionary<string, object> record, string recordFile, out string reply)
        {
            if (!this.companies.Contains(record["company_guid"] as string))
                return this.CompanyNotFound(out reply);

            var applicationId = record["app_id"] as string;
            Guid known;
            if (!Guid.TryParse(applicationId, out known) || !Directory.Exists(Path.Combine(this.dataDir, applicationId)))
                applicationId = Guid.NewGuid().ToString();
            var machineDir = Directory.CreateDirectory(Path.Combine(this.dataDir, applicationId)).FullName;
            File.WriteAllText(Path.Combine(machineDir, recordFile), this.json.Serialize(record));
            reply = this.json.Serialize(new Dictionary<string, string> { { "applicationId", applicationId } });
            return 200;
        }

        private int KeepLogs(Tuple<Dictionary<string, object>, Dictionary<string, byte[]>> form, out string reply)
        {
            if (!this.companies.Contains(form.Item1["company_guid"] as string))
                return this.CompanyNotFound(out reply);

            var logsDir = Directory.CreateDirectory(Path.Combine(this.dataDir, "logs")).FullName;
            foreach (var file in form.Item2)
                File.WriteAllBytes(Path.Combine(logsDir, Path.GetFileName(file.Key)), file.Value);
            reply = this.json.Serialize(new { status = "success" });
            return 200;
        }

        /// <summary>
        /// Answers with a 200 status even for an unknown company, with the message in the body.
        /// </summary>
        private int AppVersion(string companyGuid, string appVersion, out string reply)
        {
            if (!this.companies.Contains(companyGuid))
            {
                reply = this.json.Serialize(new { message = "Company not found", needUpdate = false, appUrl = "" });
                return 200;
            }
            var needUpdate = Version.Parse(appVersion) < this.latestVersion;
            reply = this.json.Serialize(new
            {
                message = needUpdate ? "Version " + this.latestVersion + " is available" : "Version " + appVersion + " is the latest",
                needUpdate = needUpdate,
                appUrl = needUpdate ? this.prefix + "installer" : "",
            });
            return 200;
        }

        private int CompanyNotFound(out string reply)
        {
            reply = this.json.Serialize(new { message = "Company not found" });
            return 404;
        }

        /// <summary>
        /// Gives the form's fields, with mac_addresses read as JSON, and its files by file name.
        /// </summary>
        private Tuple<Dictionary<string, object>, Dictionary<string, byte[]>> ReadForm(HttpListenerRequest request)
        {
            var content = new StreamContent(request.InputStream);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            var fields = new Dictionary<string, object>();
            var files = new Dictionary<string, byte[]>();
            foreach (var part in content.ReadAsMultipartAsync().Result.Contents)
            {
                var name = part.Headers.ContentDisposition.Name.Trim('"');
                var fileName = part.Headers.ContentDisposition.FileName;
                if (fileName != null)
                    files[fileName.Trim('"')] = part.ReadAsByteArrayAsync().Result;
                else if (name == "mac_addresses")
                    fields[name] = this.json.DeserializeObject(part.ReadAsStringAsync().Result);
                else
                    fields[name] = part.ReadAsStringAsync().Result;
            }
            return Tuple.Create(fields, files);
        }
    }
}
