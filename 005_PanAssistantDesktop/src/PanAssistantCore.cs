using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Globalization;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public static class AssistantOrderPresentation
    {
        public static string Detail(string state, string message)
        {
            // Null state and message are treated as empty. State is matched case-insensitively by
            // upper-casing it.
            state = (state ?? "").ToUpperInvariant();
            string text = message ?? "";
            if (state == "SUCCESS") return "成功";
            if (state == "UNKNOWN" || state == "SENDING") return "盘口未回传明确结果，请到盘口核对（勿重复提交）";
            if (state == "PENDING" || state == "QUEUED" || state == "VALIDATING") return "正在处理";
            // Checks run in order and the first match wins. A closed-market text that also
            // mentions a timeout is therefore reported as closed.
            if (state == "CLOSED" || Has(text, "封盘", "期已过期", "当期已停止", "当前期未开放", "距离封盘", "期号不一致", "期号已变化"))
                return "盘口已封盘，当期已停止接单";
            if (Has(text, "timeout", "timed out", "超时")) return "盘口线路超时，请检查线路";
            if (Has(text, "尚未登录", "未登录", "登录已失效", "会话失效", "需要登录")) return "盘口未登录或登录失效，请重新登录";
            if (Has(text, "余额不足", "额度不足", "insufficient")) return "盘口余额不足，请检查账户余额";
            if (Has(text, "赔率变化", "赔率已变化", "赔率发生变化")) return "盘口赔率已变化，本单未被接受";
            if (Has(text, "玩法未适配", "无法映射", "未适配的", "玩法映射", "没有可用的上游提交模块")) return "当前玩法或线路不支持，请检查线路设置";
            if (Has(text, "未开启", "未启用", "最低金额", "最高金额", "超出限额", "金额不符")) return "跟投设置或金额不符合要求，请检查设置";
            if (Has(text, "连接失败", "无法连接", "无法解析", "远程名称", "connection", "name resolution", "网络异常")) return "盘口线路连接失败，请检查线路";
            string cleaned = Regex.Replace(text, @"^助手校验(?:通过|未通过)[\s·:：]*", "");
            cleaned = Regex.Replace(cleaned, @"^(?:上游(?:REJECTED|FAILED)|166未发送注单)[\s:：]*", "", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"[\r\n\t]+", " ").Trim(' ', '·', '：', ':');
            // Longer text is cut to 90 characters plus "…", so a 120-character message shows its
            // first 90.
            if (cleaned.Length > 90) cleaned = cleaned.Substring(0, 90) + "…";
            // When nothing remains after the prefixes are stripped, a generic prompt is shown
            // instead of an empty detail.
            return cleaned.Length == 0 ? "未成功提交，请查看详情核对原因" : cleaned;
        }
        private static bool Has(string text, params string[] terms) { return Array.Exists(terms, delegate(string term) { return text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0; }); }
        public static bool SameServer(string first, string second)
        {
            // Authority includes a non-default port, so the same host on ports 8080 and 443 counts
            // as different servers. Unparseable input is never the same server.
            Uri left, right; return Uri.TryCreate(first, UriKind.Absolute, out left) && Uri.TryCreate(second, UriKind.Absolute, out right)
                && string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(left.Authority, right.Authority, StringComparison.OrdinalIgnoreCase);
        }
        public static string ServerStatus(string address, string response, string state, bool connected, string activeAddress)
        {
            bool active = connected && SameServer(address, activeAddress);
            // Blank parts are dropped. For example, response "120ms" on the active server gives
            // "120ms · 使用中", and a blank response gives just the state.
            return string.Join(" · ", Array.FindAll(new string[] { response, active ? "使用中" : state }, delegate(string value) { return !string.IsNullOrWhiteSpace(value); }));
        }
    }

    public sealed class AssistantConnectionLogEntry
    {
        public DateTime Time; public string Route, Event, Title, Category, Host, Reason, Detail, Source;
    }
    public sealed class AssistantConnectionLogResult
    {
        public readonly List<AssistantConnectionLogEntry> Entries = new List<AssistantConnectionLogEntry>();
        public int Unreadable;
    }
    public sealed class AssistantFailureEntry
    {
        public string Room, OrderId, RouteLine, RouteName, Account, Game, Issue, Content, State, Message;
        public DateTime Time; public decimal Amount, OriginalAmount; public string[] ReceiptCells;
    }

    public sealed class AssistantUpdateRelease
    {
        public int schemaVersion { get; set; }
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string notes { get; set; }
    }

    public sealed class AssistantUpdateTicket
    {
        public int ParentId { get; set; }
        public long ParentStartUtcTicks { get; set; }
        public string ApplicationPath { get; set; }
        public string InstallerPath { get; set; }
        public string CreatedAtUtc { get; set; }
        public AssistantUpdateRelease Release { get; set; }
        public bool RequiresReadyHandshake { get; set; }
    }

    public static class AssistantUpdateProtocol
    {
        /// <summary>
        /// The manifest and package addresses are fixed, and ValidateRelease accepts only a package
        /// URL built from PackagePrefix, so a manifest cannot point the download at any other host.
        /// </summary>
        public const string ManifestUrl = "https://updates.example/downloads/pan-assistant/latest.php";
        public const string PackagePrefix = "https://updates.example/downloads/pan-assistant/packages/";
        /// <summary>
        /// The limit is 1 GiB (1,073,741,824 bytes), and ValidateRelease applies it to the declared
        /// size.
        /// </summary>
        public const long MaximumInstallerBytes = 1024L * 1024L * 1024L;

        public static Version ParseVersion(string value)
        {
            Version parsed;
            if (!Regex.IsMatch(value ?? "", @"^\d{1,5}\.\d{1,5}\.\d{1,5}$") || !Version.TryParse(value, out parsed) || parsed.Major > ushort.MaxValue || parsed.Minor > ushort.MaxValue || parsed.Build > ushort.MaxValue) throw new InvalidDataException("更新版本号无效");
            return new Version(parsed.Major, parsed.Minor, parsed.Build, 0);
        }

        public static bool IsNewer(string available, Version current)
        {
            Version next = ParseVersion(available);
            Version installed = new Version(current.Major, current.Minor, Math.Max(0, current.Build), Math.Max(0, current.Revision));
            return next.CompareTo(installed) > 0;
        }

        public static void ValidateRelease(AssistantUpdateRelease release)
        {
            if (release == null || release.schemaVersion != 1) throw new InvalidDataException("更新清单格式无效");
            ParseVersion(release.version);
            // Requires the URL to embed the same version string, such as PackagePrefix +
            // "FlyingPanAssistant-1.4.0-Setup.exe", so a release cannot reuse another version's
            // package.
            string expectedUrl = PackagePrefix + "FlyingPanAssistant-" + release.version + "-Setup.exe";
            if (!string.Equals(release.url, expectedUrl, StringComparison.Ordinal)) throw new InvalidDataException("更新安装包地址无效");
            if (!Regex.IsMatch(release.sha256 ?? "", "^[a-fA-F0-9]{64}$") || release.size <= 0 || release.size > MaximumInstallerBytes) throw new InvalidDataException("更新安装包校验信息无效");
            if ((release.notes ?? "").Length > 4000) throw new InvalidDataException("更新说明过长");
        }

        public static AssistantUpdateRelease ParseRelease(string json)
        {
            // Capping the text length before deserializing keeps an oversized manifest from ever
            // reaching the serializer, and MaxJsonLength applies the same 16 KiB cap a second
            // time.
            if (string.IsNullOrWhiteSpace(json) || json.Length > 16 * 1024) throw new InvalidDataException("更新清单为空或过大");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 };
            AssistantUpdateRelease release = serializer.Deserialize<AssistantUpdateRelease>(json);
            ValidateRelease(release);
            return release;
        }

        private static HttpWebRequest Request(string address, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            // Redirects are refused, so the response must come from the requested URL itself. A
            // 3xx status then fails the OK check in the caller.
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.UserAgent = "FlyingPanAssistant-Updater/1";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return request;
        }

        public static AssistantUpdateRelease ReadLatest()
        {
            // The tick value changes the URL on every call, so intermediaries cannot serve a
            // cached manifest. This works alongside the NoCacheNoStore policy.
            string address = ManifestUrl + "?t=" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);
            using (HttpWebResponse response = (HttpWebResponse)Request(address, 15000).GetResponse())
            {
                // ContentLength is -1 when the server sends no length, and that passes here. The
                // read loop below then enforces the limit instead.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16 * 1024) throw new InvalidDataException("更新服务返回异常");
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false, true)))
                {
                    // The buffer holds one character more than the limit, so filling it completely
                    // proves the body was oversized without reading the rest of the stream.
                    char[] buffer = new char[16 * 1024 + 1];
                    int total = 0, read;
                    while (total < buffer.Length && (read = reader.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                    if (total > 16 * 1024) throw new InvalidDataException("更新清单过大");
                    return ParseRelease(new string(buffer, 0, total));
                }
            }
        }

        public static string FileHash(string path)
        {
            using (SHA256 algorithm = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        public static Process StartExecutable(string path, string arguments)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path)) throw new FileNotFoundException("找不到更新所需程序：" + path, path);
            try
            {
                Process process = Process.Start(new ProcessStartInfo(path, arguments ?? "") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) });
                if (process == null) throw new InvalidOperationException("程序未成功启动：" + path);
                return process;
            }
            catch (Win32Exception error)
            {
                throw new InvalidOperationException("无法启动 " + Path.GetFileName(path) + "（Windows 错误码 " + error.NativeErrorCode.ToString() + "）：" + error.Message + "。文件位置：" + path, error);
            }
        }

        public static bool AnotherApplicationIsRunning(string applicationPath, int ignoredProcessId)
        {
            string processName = Path.GetFileNameWithoutExtension(applicationPath);
            foreach (Process process in Process.GetProcessesByName(processName)) using (process)
            {
                if (process.Id == ignoredProcessId) continue;
                // HasExited and MainModule throw InvalidOperationException for a process that has
                // already ended, so that process is skipped.
                try { if (!process.HasExited && string.Equals(process.MainModule.FileName, applicationPath, StringComparison.OrdinalIgnoreCase)) return true; }
                catch (InvalidOperationException) { continue; }
                catch (Win32Exception) { return true; }
            }
            return false;
        }

        public static void VerifyInstaller(string path, AssistantUpdateRelease release)
        {
            ValidateRelease(release);
            FileInfo info = new FileInfo(path);
            // Size is compared before hashing, so a file of the wrong length fails without being
            // read in full.
            if (!info.Exists || info.Length != release.size || !string.Equals(FileHash(path), release.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("安装包大小或 SHA-256 校验失败，请重新下载");
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
            // Negative file version parts are clamped to 0. Because ParseVersion always yields
            // Revision 0, the installer's FilePrivatePart must be 0 to match.
            Version actual = new Version(Math.Max(0, version.FileMajorPart), Math.Max(0, version.FileMinorPart), Math.Max(0, version.FileBuildPart), Math.Max(0, version.FilePrivatePart));
            if (actual != ParseVersion(release.version)) throw new InvalidDataException("安装包内部版本与更新清单不一致");
        }

        public static void Download(AssistantUpdateRelease release, string destination, Action<long,long> progress, CancellationToken cancellation)
        {
            ValidateRelease(release);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // Data is written to a side file and moved to the destination only after verification,
            // so destination never holds an unverified installer.
            string partial = destination + ".partial";
            HttpWebRequest request = Request(release.url, 30000);
            try
            {
                // Cancellation aborts the request, which unblocks a pending GetResponse or Read.
                // That call then throws a WebException rather than an OperationCanceledException.
                using (cancellation.Register(request.Abort))
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // A declared length must equal the manifest size, but an absent length (-1) is
                    // allowed. In that case the running total check below limits the body.
                    if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != release.size)) throw new InvalidDataException("更新下载响应大小不一致");
                    using (Stream input = response.GetResponseStream())
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[64 * 1024];
                        long total = 0; int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            total += read;
                            if (total > release.size) throw new InvalidDataException("下载内容超过清单大小");
                            output.Write(buffer, 0, read);
                            if (progress != null) progress(total, release.size);
                        }
                    }
                }
                cancellation.ThrowIfCancellationRequested();
                VerifyInstaller(partial, release);
                // File.Move throws if destination already exists, and the finally block then
                // removes the verified side file.
                File.Move(partial, destination);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        public static AssistantUpdateTicket ReadTicket(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length > 32 * 1024) throw new InvalidDataException("更新任务无效");
            AssistantUpdateTicket ticket = new JavaScriptSerializer().Deserialize<AssistantUpdateTicket>(File.ReadAllText(path, Encoding.UTF8));
            if (ticket == null) throw new InvalidDataException("更新任务为空");
            ValidateRelease(ticket.Release);
            DateTime created;
            // A ticket is accepted only if it was created within the last day. Up to 5 minutes in
            // the future is tolerated for clock differences between the writer and reader.
            if (!DateTime.TryParse(ticket.CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out created) || created.ToUniversalTime() < DateTime.UtcNow.AddDays(-1) || created.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5)) throw new InvalidDataException("更新任务已失效，请重新检查更新");
            string directory = Path.GetFullPath(Path.GetDirectoryName(path));
            // The installer must sit in the same directory as the ticket. The application must be
            // an existing rooted path named PanAssistant.exe.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(ticket.InstallerPath)), directory, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFileName(ticket.ApplicationPath), "PanAssistant.exe", StringComparison.OrdinalIgnoreCase) || !Path.IsPathRooted(ticket.ApplicationPath) || !File.Exists(ticket.ApplicationPath) || ticket.ParentId <= 0) throw new InvalidDataException("更新任务路径无效");
            return ticket;
        }
    }

    static class ServerAuthenticity
    {
        private const string PublicModulus="s0IZH11f4UaFbu/UxLnkprUEoZ3C+/6U01UsLSdXawu/fSumtTkqTMuPfugWekgsodVqLqjr7bwCquGSr4whebBDBhSksX+53x1PCml85rIpSD/Ancp8F0DpBQEFDQZwawPOFsh6s8SFtJKd3gsWoIGYNZDug9tCQ2569ZxRl0vKD2PMkqwEkt/GQKoXnpiNJTY7kxkvzNnnbYbgOUDLKup1n5Aevtio5Vs+cYupSL/fOJwe3beITCZRIXs7t57Fylak7z5u7PkeuDd9bmxFRh+BNKB+9KRW0/vchXhbivwJhcZTSxOXo60tHohd9WJbZRX9M71VLUD4YNAvAgozw785S5TZVXdfLvb0zgqGw4n3lyeM+JijkmA6B95/G3b7OHGu8EoeW7b8MLlNrILPcrmiEwXOT2Doxb8jLPXrDnHJyIeUwR7Jo/ZtjFYt1qOm+Iij24fPNy+o6zJVifSNhC1RrO3kbS8OzRcT6uB52208T/XIYKA5/q7Aantb+ngX";
        private const string PublicExponent="AQAB";
        public static readonly bool Required=true;
        public static string CreateChallenge()
        {
            byte[] bytes=new byte[32];
            using(RandomNumberGenerator generator=RandomNumberGenerator.Create()) generator.GetBytes(bytes);
            return string.Concat(System.Linq.Enumerable.Select(bytes,delegate(byte value){return value.ToString("x2",CultureInfo.InvariantCulture);}));
        }
        /// <summary>
        /// Throws on any mismatch and returns normally only when the signature verifies. Required
        /// is always true, so the early return never runs.
        /// </summary>
        public static void VerifyHeartbeat(Dictionary<string,object> data,string address,string room,string challenge)
        {
            if(!Required)return;
            string origin=RoomConnection.Read(data,"server_origin"),signature=RoomConnection.Read(data,"server_signature"),version=RoomConnection.Read(data,"protocol_version");
            // The challenge must be 64 lowercase hex characters, the format CreateChallenge
            // produces.
            if(!Regex.IsMatch(challenge??"","^[a-f0-9]{64}$")||string.IsNullOrWhiteSpace(signature))throw new InvalidOperationException("后台未提供助手安全签名，请更新线上后台");
            // The signed origin must equal the normalized request address, path included, so a
            // signature for one endpoint does not validate another.
            Uri uri;if(!Uri.TryCreate(address,UriKind.Absolute,out uri)||!string.Equals(origin,NormalizeOrigin(uri),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("后台安全签名与当前网址不一致");
            byte[] bytes;try{bytes=Convert.FromBase64String(signature);}catch{throw new InvalidOperationException("后台安全签名格式无效");}
            // Signer and verifier must build identical text: these five fields in this order,
            // joined by "\n". A missing room becomes an empty line.
            string message=string.Join("\n",new string[]{"pan-assistant-heartbeat-v1",challenge,room??"",origin,version});
            using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())using(SHA256CryptoServiceProvider sha=new SHA256CryptoServiceProvider()){
                rsa.PersistKeyInCsp=false;rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(PublicModulus),Exponent=Convert.FromBase64String(PublicExponent)});
                if(!rsa.VerifyData(Encoding.UTF8.GetBytes(message),sha,bytes))throw new InvalidOperationException("后台安全签名验证失败，只能使用授权后台生成的密钥");
            }
        }
        private static string NormalizeOrigin(Uri uri){string port=uri.IsDefaultPort?"":":"+uri.Port.ToString(CultureInfo.InvariantCulture);return uri.Scheme.ToLowerInvariant()+"://"+uri.IdnHost.ToLowerInvariant()+port+uri.AbsolutePath;}
    }

    public sealed class RoomConnection
    {
        public const string DefaultAddress="https://rooms.example/Agent/pan-room-api.php";
        public string Address,Room,Key;
        public void Validate()
        {
            // The address must be https, or http only on loopback. It must target one of the two
            // API paths and carry no credentials, query or fragment.
            Uri u;if(!Uri.TryCreate(Address,UriKind.Absolute,out u)||(u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback))||(u.AbsolutePath!="/Agent/pan-test-api.php"&&u.AbsolutePath!="/Agent/pan-room-api.php")||u.UserInfo!=""||u.Fragment!=""||u.Query!="")throw new InvalidOperationException("请使用房间后台的助手 API 地址；本地支持 HTTP，远端使用 HTTPS");
            // Beyond the shape check above, only the exact built-in address is accepted, compared
            // ordinally and case-sensitively.
            if(!string.Equals(Address,DefaultAddress,StringComparison.Ordinal))throw new InvalidOperationException("正式安装版只连接内置的平台地址，请勿使用其他网站的连接配置");
            // The room API path expects "pr_" keys and the test path expects "pt_". An empty room
            // is allowed only with the room API. A given room must be 1 to 10 digits with no
            // leading zero.
            string expectedPrefix=u.AbsolutePath=="/Agent/pan-room-api.php"?"pr_":"pt_";if((!string.IsNullOrEmpty(Room)&&!Regex.IsMatch(Room,@"^[1-9]\d{0,9}$"))||(string.IsNullOrEmpty(Room)&&expectedPrefix!="pr_"))throw new InvalidOperationException("房间连接编号无效，请重新验证打盘密码");
            if(!Regex.IsMatch(Key??"","^"+expectedPrefix+"[a-f0-9]{64}$"))throw new InvalidOperationException("打盘密码格式无效，请完整复制房间后台的打盘密码（包含 pr_ 前缀），不是房主登录密码");
        }
        public static RoomConnection Parse(string text)
        {
            Dictionary<string,object> data;try{data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);}catch{throw new InvalidOperationException("连接配置格式无效，请重新从房间后台复制");}
            // Both the type and the version must match. Read returns "" for a missing key, so an
            // absent field fails here too.
            if(data==null||Read(data,"type")!="pan-room-bridge"||Read(data,"version")!="3")throw new InvalidOperationException("请复制房间后台生成的助手连接配置");
            var c=new RoomConnection{Address=Read(data,"api_url"),Room=Read(data,"room_id"),Key=Read(data,"api_key")};c.Validate();return c;
        }
        /// <summary>
        /// Missing keys yield "" rather than null, which lets callers compare results directly.
        /// </summary>
        internal static string Read(Dictionary<string,object> data,string name){object v;return data.TryGetValue(name,out v)?Convert.ToString(v,CultureInfo.InvariantCulture):"";}
    }

    public sealed class RoomRule { public string Game; public bool Enabled; public decimal Minimum,Maximum; }
    public sealed class AssistantRoute { public string RouteLine,Provider,Note,Account;public bool Connected; }
    public sealed class RoomOrder
    {
        public string Id,LeaseToken,Account,UserId,PlayKey,Game,Issue,Content,RouteLine,RouteName,RatioScope,PolicyActor;
        public int DisplayGame;public int[] Numbers;public decimal Amount,Ratio,TransferAmount;
    }
    public sealed class RoomReceipt { public RoomOrder Order;public string Outcome,ReasonCode,Message;public bool Confirmed; }
    public sealed class UpstreamOrderEvent
    {
        public string RouteLine,Account,UpstreamOrderId,OrderKey,Status;
        public decimal Stake;public decimal? Payout,Refund,NetProfit,Rebate,Commission;
        public DateTime BetAt;public DateTime? SettledAt;public long Revision;
    }
    public sealed class UpstreamFailureEvent { public string OrderKey,RouteLine,Account,State,Message; }
    public sealed class RoomBridgeException : Exception
    {
        public int Status {get;private set;} public RoomBridgeException(int status,string message):base(message){Status=status;}
    }
}
