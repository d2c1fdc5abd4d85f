/*
 * Turns order states and upstream messages into short Chinese status text for users, compares
 * server addresses, and checks room connection settings pasted as JSON. RoomConnection.Parse reads
 * the fields through Read and then calls Validate, so any connection it returns has passed the
 * address, room and key checks. ServerAuthenticity makes a random challenge with CreateChallenge,
 * and VerifyHeartbeat later checks the server's RSA SHA-256 signature over that challenge, the
 * room, the server origin and a protocol version. The remaining classes are plain data holders for
 * logs, failures, rules, routes, orders, receipts and upstream events.
 */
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
        /// <summary>
        /// The state checks run first, so SUCCESS returns 成功 even when the message mentions a
        /// timeout. The keyword groups are then tried in order and the first group that matches
        /// wins. Example: state "failed" with message "上游REJECTED: 请求超时" matches the timeout group
        /// and returns the timeout text.
        /// </summary>
        public static string Detail(string state, string message)
        {
            state = (state ?? "").ToUpperInvariant();
            string text = message ?? "";
            if (state == "SUCCESS") return "成功";
            if (state == "UNKNOWN" || state == "SENDING") return "盘口未回传明确结果，请到盘口核对（勿重复提交）";
            if (state == "PENDING" || state == "QUEUED" || state == "VALIDATING") return "正在处理";
            if (state == "CLOSED" || Has(text, "封盘", "期已过期", "当期已停止", "当前期未开放", "距离封盘", "期号不一致", "期号已变化"))
                return "盘口已封盘，当期已停止接单";
            if (Has(text, "timeout", "timed out", "超时")) return "盘口线路超时，请检查线路";
            if (Has(text, "尚未登录", "未登录", "登录已失效", "会话失效", "需要登录")) return "盘口未登录或登录失效，请重新登录";
            if (Has(text, "余额不足", "额度不足", "insufficient")) return "盘口余额不足，请检查账户余额";
            if (Has(text, "赔率变化", "赔率已变化", "赔率发生变化")) return "盘口赔率已变化，本单未被接受";
            if (Has(text, "玩法未适配", "无法映射", "未适配的", "玩法映射", "没有可用的上游提交模块")) return "当前玩法或线路不支持，请检查线路设置";
            if (Has(text, "未开启", "未启用", "最低金额", "最高金额", "超出限额", "金额不符")) return "跟投设置或金额不符合要求，请检查设置";
            if (Has(text, "连接失败", "无法连接", "无法解析", "远程名称", "connection", "name resolution", "网络异常")) return "盘口线路连接失败，请检查线路";
            // When no group matches, the raw message is cleaned instead: the known assistant and
            // upstream prefixes are stripped, each run of line breaks or tabs becomes one space,
            // and spaces, dots and colons are trimmed from both ends.
            string cleaned = Regex.Replace(text, @"^助手校验(?:通过|未通过)[\s·:：]*", "");
            cleaned = Regex.Replace(cleaned, @"^(?:上游(?:REJECTED|FAILED)|166未发送注单)[\s:：]*", "", RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"[\r\n\t]+", " ").Trim(' ', '·', '：', ':');
            // The result is capped at 90 characters plus an ellipsis, so it is at most 91
            // characters long. An empty result falls back to a generic prompt.
            if (cleaned.Length > 90) cleaned = cleaned.Substring(0, 90) + "…";
            return cleaned.Length == 0 ? "未成功提交，请查看详情核对原因" : cleaned;
        }
        /// <summary>
        /// Does a case-insensitive ordinal substring match and is true if any term occurs. The text
        /// must not be null, which is why Detail passes message ?? "".
        /// </summary>
        private static bool Has(string text, params string[] terms) { return Array.Exists(terms, delegate(string term) { return text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0; }); }
        public static bool SameServer(string first, string second)
        {
            Uri left, right; return Uri.TryCreate(first, UriKind.Absolute, out left) && Uri.TryCreate(second, UriKind.Absolute, out right)
                && string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(left.Authority, right.Authority, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The text is the response, then either 使用中 (connected to a matching server) or the given
        /// state, joined by " · " with blank parts dropped. Example: "200 ms" while connected to
        /// that server gives "200 ms · 使用中". If both parts are blank the result is "".
        /// </summary>
        public static string ServerStatus(string address, string response, string state, bool connected, string activeAddress)
        {
            bool active = connected && SameServer(address, activeAddress);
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

    static class ServerAuthenticity
    {
        private const string PublicModulus="s0IZH11f4UaFbu/UxLnkprUEoZ3C+/6U01UsLSdXawu/fSumtTkqTMuPfugWekgsodVqLqjr7bwCquGSr4whebBDBhSksX+53x1PCml85rIpSD/Ancp8F0DpBQEFDQZwawPOFsh6s8SFtJKd3gsWoIGYNZDug9tCQ2569ZxRl0vKD2PMkqwEkt/GQKoXnpiNJTY7kxkvzNnnbYbgOUDLKup1n5Aevtio5Vs+cYupSL/fOJwe3beITCZRIXs7t57Fylak7z5u7PkeuDd9bmxFRh+BNKB+9KRW0/vchXhbivwJhcZTSxOXo60tHohd9WJbZRX9M71VLUD4YNAvAgozw785S5TZVXdfLvb0zgqGw4n3lyeM+JijkmA6B95/G3b7OHGu8EoeW7b8MLlNrILPcrmiEwXOT2Doxb8jLPXrDnHJyIeUwR7Jo/ZtjFYt1qOm+Iij24fPNy+o6zJVifSNhC1RrO3kbS8OzRcT6uB52208T/XIYKA5/q7Aantb+ngX";
        private const string PublicExponent="AQAB";
        /// <summary>
        /// Because this is true, VerifyHeartbeat never returns early at its first check.
        /// </summary>
        public static readonly bool Required=true;
        /// <summary>
        /// Fills 32 bytes from a cryptographic generator and writes them as 64 lowercase hex
        /// characters, which is exactly the shape VerifyHeartbeat requires.
        /// </summary>
        public static string CreateChallenge()
        {
            byte[] bytes=new byte[32];
            using(RandomNumberGenerator generator=RandomNumberGenerator.Create()) generator.GetBytes(bytes);
            return string.Concat(System.Linq.Enumerable.Select(bytes,delegate(byte value){return value.ToString("x2",CultureInfo.InvariantCulture);}));
        }
        public static void VerifyHeartbeat(Dictionary<string,object> data,string address,string room,string challenge)
        {
            if(!Required)return;
            string origin=RoomConnection.Read(data,"server_origin"),signature=RoomConnection.Read(data,"server_signature"),version=RoomConnection.Read(data,"protocol_version");
            if(!Regex.IsMatch(challenge??"","^[a-f0-9]{64}$")||string.IsNullOrWhiteSpace(signature))throw new InvalidOperationException("后台未提供助手安全签名，请更新线上后台");
            // The signed origin must equal the normalized form of the address that was contacted,
            // so a signature issued for another site is rejected here.
            Uri uri;if(!Uri.TryCreate(address,UriKind.Absolute,out uri)||!string.Equals(origin,NormalizeOrigin(uri),StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("后台安全签名与当前网址不一致");
            byte[] bytes;try{bytes=Convert.FromBase64String(signature);}catch{throw new InvalidOperationException("后台安全签名格式无效");}
            // The signed text is five fields joined by newlines in a fixed order, with a null room
            // sent as empty. Changing the tag, the order or the separator makes every server
            // signature fail.
            string message=string.Join("\n",new string[]{"pan-assistant-heartbeat-v1",challenge,room??"",origin,version});
            using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider())using(SHA256CryptoServiceProvider sha=new SHA256CryptoServiceProvider()){
                // PersistKeyInCsp is false so the imported public key is not stored in a key
                // container.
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
            // Requires HTTPS, or HTTP only on loopback, one of the two API paths, and no user
            // info, fragment or query.
            Uri u;if(!Uri.TryCreate(Address,UriKind.Absolute,out u)||(u.Scheme!="https"&&(u.Scheme!="http"||!u.IsLoopback))||(u.AbsolutePath!="/Agent/pan-test-api.php"&&u.AbsolutePath!="/Agent/pan-room-api.php")||u.UserInfo!=""||u.Fragment!=""||u.Query!="")throw new InvalidOperationException("请使用房间后台的助手 API 地址；本地支持 HTTP，远端使用 HTTPS");
            // The address must also match the built-in constant exactly, compared ordinally.
            if(!string.Equals(Address,DefaultAddress,StringComparison.Ordinal))throw new InvalidOperationException("正式安装版只连接内置的平台地址，请勿使用其他网站的连接配置");
            // The key prefix follows the path: pr_ for the room API and pt_ for the test API. A
            // room, when given, must be 1 to 10 digits with no leading zero, and may be empty only
            // on the room API path.
            string expectedPrefix=u.AbsolutePath=="/Agent/pan-room-api.php"?"pr_":"pt_";if((!string.IsNullOrEmpty(Room)&&!Regex.IsMatch(Room,@"^[1-9]\d{0,9}$"))||(string.IsNullOrEmpty(Room)&&expectedPrefix!="pr_"))throw new InvalidOperationException("房间连接编号无效，请重新验证打盘密码");
            // The key must be the expected prefix followed by exactly 64 lowercase hex characters.
            if(!Regex.IsMatch(Key??"","^"+expectedPrefix+"[a-f0-9]{64}$"))throw new InvalidOperationException("打盘密码格式无效，请完整复制房间后台的打盘密码（包含 pr_ 前缀），不是房主登录密码");
        }
        public static RoomConnection Parse(string text)
        {
            Dictionary<string,object> data;try{data=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(text);}catch{throw new InvalidOperationException("连接配置格式无效，请重新从房间后台复制");}
            // The version is compared as text through Read, so both a JSON number 3 and the string
            // "3" are accepted.
            if(data==null||Read(data,"type")!="pan-room-bridge"||Read(data,"version")!="3")throw new InvalidOperationException("请复制房间后台生成的助手连接配置");
            var c=new RoomConnection{Address=Read(data,"api_url"),Room=Read(data,"room_id"),Key=Read(data,"api_key")};c.Validate();return c;
        }
        /// <summary>
        /// A missing name gives "". Other values are converted to text with the invariant culture,
        /// so numbers do not pick up local formatting.
        /// </summary>
        internal static string Read(Dictionary<string,object> data,string name){object v;return data.TryGetValue(name,out v)?Convert.ToString(v,CultureInfo.InvariantCulture):"";}
    }

    public sealed class RoomRule { public string Game; public bool Enabled; public decimal Minimum,Maximum; }
    public sealed class AssistantRoute { public string Id,RouteLine,Provider,Note,Account,TargetBaseUrl;public bool Connected;public TabPage Page;public TabControl Tabs; }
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
        public string RequestId,RouteId,ExpectedUpstreamAccount,State,Message,AccountBalance,AccountBetAmount,AccountWinLoss;public decimal Odds;public int AccountOrderDelta;
    }
    public sealed class UpstreamFailureEvent { public string OrderKey,RouteLine,Account,State,Message; }
    public sealed class RoomBridgeException : Exception
    {
        /// <summary>
        /// Keeps a numeric status next to the message so callers can tell bridge failures apart.
        /// </summary>
        public int Status {get;private set;} public RoomBridgeException(int status,string message):base(message){Status=status;}
    }
}
