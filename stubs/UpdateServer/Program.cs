// Stand-in for the update server of the desktop's "检查更新": it serves the release manifest
// (latest.php) and the installer download under the package prefix, on 127.0.0.1.
// Usage: UpdateServer PORT RELEASE_FOLDER [BASE_ADDRESS]
// RELEASE_FOLDER holds FlyingPanAssistant-X.Y.Z-Setup.exe files (the highest version is the latest
// release) and an optional notes.txt. The manifest's version comes from the file name, its
// sha256 and size from the file as it is at each request. BASE_ADDRESS is the address the
// manifest announces the packages under (default http://127.0.0.1:PORT/downloads/pan-assistant/);
// point PAN_ASSISTANT_UPDATE_BASE at the same address.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

int port = int.Parse(args[0]);
string folder = Path.GetFullPath(args[1]);
string baseAddress = (args.Length > 2 ? args[2] : $"http://127.0.0.1:{port}/downloads/pan-assistant/").TrimEnd('/') + "/";
var packageName = new Regex(@"^FlyingPanAssistant-(\d{1,5}\.\d{1,5}\.\d{1,5})-Setup\.exe$");

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Update server on http://127.0.0.1:{port}/ serving {folder}, packages announced under {baseAddress}packages/");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

void Serve(HttpListenerContext context)
{
    HttpListenerResponse response = context.Response;
    try
    {
        string path = context.Request.Url!.AbsolutePath;
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
        if (path.EndsWith("/latest.php", StringComparison.Ordinal))
        {
            var latest = Directory.GetFiles(folder)
                .Select(file => (file, match: packageName.Match(Path.GetFileName(file))))
                .Where(item => item.match.Success)
                .OrderByDescending(item => Version.Parse(item.match.Groups[1].Value))
                .FirstOrDefault();
            if (latest.file == null) { Send(response, 404, "text/plain", "no release"); return; }
            string notesFile = Path.Combine(folder, "notes.txt");
            string json = JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                version = latest.match.Groups[1].Value,
                url = baseAddress + "packages/" + Path.GetFileName(latest.file),
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(latest.file))),
                size = new FileInfo(latest.file).Length,
                notes = File.Exists(notesFile) ? File.ReadAllText(notesFile).Trim() : null
            });
            Send(response, 200, "application/json; charset=utf-8", json);
            return;
        }
        int packagesAt = path.LastIndexOf("/packages/", StringComparison.Ordinal);
        string name = packagesAt < 0 ? "" : path[(packagesAt + "/packages/".Length)..];
        string package = Path.Combine(folder, name);
        if (packageName.IsMatch(name) && File.Exists(package))
        {
            byte[] bytes = File.ReadAllBytes(package);
            response.StatusCode = 200;
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
            response.Close();
            return;
        }
        Send(response, 404, "text/plain", "not found");
    }
    catch (Exception exception)
    {
        Console.WriteLine(exception.Message);
        try { Send(response, 500, "text/plain", exception.Message); } catch { }
    }
}

static void Send(HttpListenerResponse response, int status, string type, string body)
{
    byte[] bytes = Encoding.UTF8.GetBytes(body);
    response.StatusCode = status;
    response.ContentType = type;
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes);
    response.Close();
}
