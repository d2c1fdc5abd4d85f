/*
 * Starts the 138 and 166 stub servers as dotnet child processes. Each server listens on two free
 * loopback ports and has one account with a starting balance of 1000. Login goes through the same
 * steps the desktop uses: home page, captcha request, reading the code from the admin endpoint,
 * then posting the form. All requests go through Send, which follows only redirects into /member/.
 * Dispose kills every process that was started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Upstream.Tests
{
    /// <summary>
    /// Starts the built 138 and 166 stand-ins (stubs/), each on two free loopback ports, and
    /// logs accounts in the way the desktop does.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Every started stub, so Dispose can kill them all.
        /// </summary>
        private readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Two base addresses per platform, one per port. The tests use the first.
        /// </summary>
        public readonly string[] Base138;
        public readonly string[] Base166;

        public StandIns()
        {
            Base138 = Start("Upstream138");
            Base166 = Start("Upstream166");
        }

        private string[] Start(string name)
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !Directory.Exists(Path.Combine(root, "stubs", name))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // Several builds can be present under bin. The most recently written dll is the one
            // started.
            string dll = Directory.GetFiles(Path.Combine(root, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
            int[] ports = { FreePort(), FreePort() };
            // Two ports and the account alpha with password secret and balance 1000 are passed on
            // the command line. The Login method posts the same credentials.
            Process process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + ports[0] + " " + ports[1] + " --account alpha:secret:1000") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            processes.Add(process);
            // Reads both redirected streams asynchronously, so the stub never blocks on a full
            // output pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Retries a connection to the second port every 200 ms. On the 101st failure the
            // SocketException propagates and the fixture fails.
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", ports[1])) break; }
                catch (SocketException) when (attempt < 100) { Thread.Sleep(200); }
            }
            return ports.Select(port => "http://127.0.0.1:" + port).ToArray();
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. The listener is stopped at once,
            // freeing the port for the stub.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public CookieContainer Login(bool is138, string baseUrl)
        {
            CookieContainer cookies = new CookieContainer();
            // The home page and the captcha request set up the session cookies that the login post
            // needs. The code itself is then read from the admin endpoint for that session.
            Send(baseUrl + "/", cookies, null);
            Send(baseUrl + (is138 ? "/code?_=1" : "/Free/VCode?_=1"), cookies, null);
            string code = Send(baseUrl + "/__admin/captcha", cookies, null);
            string reply = is138
                ? Send(baseUrl + "/login", cookies, "type=1&account=alpha&password=secret&code=" + code)
                : Send(baseUrl + "/Member/AjaxLogin?_=1", cookies, "account=alpha&password=secret&code=" + code + "&mfacode=");
            // A 138 reply that still contains the account field is the login form again, so the
            // login failed. A 166 reply must contain "State":1.
            if (is138 ? reply.IndexOf("name=\"account\"", StringComparison.Ordinal) >= 0 : reply.IndexOf("\"State\":1", StringComparison.Ordinal) < 0) throw new InvalidOperationException("login failed: " + reply);
            return cookies;
        }

        public string Admin(string baseUrl, string pathAndQuery)
        {
            // Posts with an empty form and cookies of its own, so admin calls never touch a
            // logged-in session.
            return Send(baseUrl + pathAndQuery, new CookieContainer(), "");
        }

        private static string Send(string url, CookieContainer cookies, string form)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            // Redirects are not followed automatically. Send follows only those into /member/, and
            // returns every other response as its body.
            request.AllowAutoRedirect = false;
            if (form != null)
            {
                byte[] payload = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = payload.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return (int)response.StatusCode >= 300 && response.Headers["Location"] != null && response.Headers["Location"].StartsWith("/member/", StringComparison.Ordinal) ? Send(new Uri(new Uri(url), response.Headers["Location"]).AbsoluteUri, cookies, null) : reader.ReadToEnd();
        }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                // Kill throws InvalidOperationException when the process has already exited, which
                // is ignored.
                try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
                process.Dispose();
            }
        }
    }
}
