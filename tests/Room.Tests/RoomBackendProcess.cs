/*
 * A shared fixture for the room backend collection. The constructor builds the RoomBackend project
 * it finds above the test folder, starts it with dotnet on a free loopback port, and reads
 * standard output until the start line appears. It then registers a WebRequest prefix so that any
 * request the desktop makes to the host of RoomConnection.DefaultAddress goes to this process.
 * CreateRoom, AddOrders and State send JSON to the backend's admin endpoints and return the parsed
 * answers, and Dispose kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;
using PanAssistantDesktop;
using Xunit;

namespace Room.Tests
{
    /// <summary>
    /// Builds and starts stubs/RoomBackend on a free loopback port for the tests of one collection,
    /// and sends requests for the built-in room address to it.
    /// </summary>
    public sealed class RoomBackendProcess : IDisposable
    {
        /// <summary>
        /// Static because WebRequest creates Redirect instances with no link to the fixture; it
        /// holds the port of the most recently started backend.
        /// </summary>
        private static int redirectPort;
        private readonly Process process;
        public readonly string ApiAddress;
        public readonly int Port;

        public RoomBackendProcess()
        {
            string project = FindProject();
            // A failed build throws from Run, with the build output in the message.
            Run("dotnet", "build \"" + project + "\" -c Release -nologo -v q");
            // Expects the Release output for net10.0 next to the project.
            string dll = Path.Combine(Path.GetDirectoryName(project), "bin", "Release", "net10.0", "RoomBackend.dll");
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 lets the system choose. The probe is stopped so the backend can bind the same
            // port, which is passed as the only argument after the dll path.
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, CreateNoWindow = true
            });
            string line, seen = "";
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("room backend stand-in")) seen += line + "\n";
            if (line == null) throw new InvalidOperationException("stand-in did not start: " + seen);
            ApiAddress = "http://127.0.0.1:" + Port + "/Agent/pan-room-api.php";
            // The built-in address is a name this machine cannot reach, so its requests are sent to
            // the stand-in instead. Nothing in the desktop changes: it still checks the answer.
            redirectPort = Port;
            // GetLeftPart(Authority) keeps the scheme, host and port. Requests for any path under
            // that prefix are then created by Redirect.
            WebRequest.RegisterPrefix(new Uri(RoomConnection.DefaultAddress).GetLeftPart(UriPartial.Authority) + "/", new Redirect());
        }

        public Dictionary<string, object> CreateRoom()
        {
            return Send("POST", "/admin/rooms", new Dictionary<string, object> { { "name", "测试房间" }, { "admin", "owner" } });
        }

        public List<string> AddOrders(string room, params object[] orders)
        {
            var ids = new List<string>();
            // The answer's ids entry lists the new order ids, which are returned as strings.
            foreach (object id in (System.Collections.IEnumerable)Send("POST", "/admin/orders", new Dictionary<string, object> { { "room_id", room }, { "orders", orders } })["ids"])
                ids.Add((string)id);
            return ids;
        }

        public Dictionary<string, object> State(string room)
        {
            return Send("GET", "/admin/state?room_id=" + room, null);
        }

        private Dictionary<string, object> Send(string method, string path, object body)
        {
            var serializer = new JavaScriptSerializer();
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // GET downloads. Anything else uploads the serialised body, and UploadString
                // without a method name sends it as POST.
                string text = method == "GET" ? client.DownloadString("http://127.0.0.1:" + Port + path)
                    : client.UploadString("http://127.0.0.1:" + Port + path, serializer.Serialize(body));
                // Nested JSON objects come back as Dictionary<string, object>, which the tests
                // cast to.
                return serializer.Deserialize<Dictionary<string, object>>(text);
            }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }

        private static string FindProject()
        {
            // Walks up from the test output folder towards the root and takes the first folder
            // that has the project beneath it.
            for (DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                string candidate = Path.Combine(directory.FullName, "stubs", "RoomBackend", "RoomBackend.csproj");
                if (File.Exists(candidate)) return candidate;
            }
            throw new FileNotFoundException("stubs/RoomBackend/RoomBackend.csproj not found above the test folder");
        }

        private static void Run(string file, string arguments)
        {
            using (Process build = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
            {
                // All output is read before WaitForExit, so a full output pipe cannot stall the
                // build.
                string output = build.StandardOutput.ReadToEnd();
                build.WaitForExit();
                if (build.ExitCode != 0) throw new InvalidOperationException("building the stand-in failed: " + output);
            }
        }

        private sealed class Redirect : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                // Keeps the path and query and replaces the scheme, host and port with the local
                // backend's.
                return WebRequest.CreateHttp("http://127.0.0.1:" + redirectPort + uri.PathAndQuery);
            }
        }
    }

    /// <summary>
    /// ICollectionFixture gives every class in the collection one shared RoomBackendProcess, built
    /// once and disposed after the last test.
    /// </summary>
    [CollectionDefinition("room backend")]
    public sealed class RoomBackendCollection : ICollectionFixture<RoomBackendProcess> { }
}
