using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {
        private const string AmountPattern = "-?[0-9,]+(?:\\.[0-9]+)?";

        // A game entry of the member pages: any element with a lottery or data-lottery code
        // attribute whose text is the game's name.
        private static readonly Regex LotteryEntry = new Regex("<(a|li|span|div|option)\\b[^>]*?\\b(?:data-)?lottery\\s*=\\s*['\"]([A-Za-z0-9_]+)['\"][^>]*>([\\s\\S]*?)</\\1>", RegexOptions.IgnoreCase);

        private static void ConfigureRequest(HttpWebRequest request, CookieContainer cookies)
        {
            // Every upstream request shares these browser-like headers and timeouts. Callers
            // change redirects, method and Accept afterwards where they need to.
            request.CookieContainer = cookies;
            request.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0 Safari/537.36";
            request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            request.Headers[HttpRequestHeader.AcceptLanguage] = "zh-CN,zh;q=0.9";
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
        }

        private static string HttpGetText(string url, CookieContainer cookies, out string finalUrl)
        {
            // Redirects are followed, so finalUrl tells where the page really came from (a lost
            // session ends on a login page).
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            ConfigureRequest(request, cookies);
            request.AllowAutoRedirect = true;
            request.MaximumAutomaticRedirections = 10;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
            {
                finalUrl = response.ResponseUri.AbsoluteUri;
                return reader.ReadToEnd();
            }
        }

        private static string JsonValue(string json, string key)
        {
            // The first "key": value pair with a string, number or boolean value, found by pattern
            // so that a page that is not JSON yields nothing instead of an error.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            Match match = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(-?[0-9]+(?:\\.[0-9]+)?(?:[eE][+-]?[0-9]+)?|true|false))", RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            return match.Groups[1].Success ? Regex.Unescape(match.Groups[1].Value) : match.Groups[2].Value;
        }

        private static int ExtractJsonInt(string json, string key, int fallback)
        {
            int value;
            return int.TryParse(JsonValue(json, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static string ExtractJsonString(string json, string key)
        {
            return JsonValue(json, key) ?? "";
        }

        private static string FirstJsonValue(string json, string[] keys, string fallback)
        {
            foreach (string key in keys)
            {
                string value = JsonValue(json, key);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return fallback;
        }

        private static string NormalizeNumber(string value)
        {
            // "1,234.50" becomes "1234.5". Anything that is not a number, such as the "-" of an
            // unknown figure, is kept as it is; an empty value becomes "-".
            if (string.IsNullOrWhiteSpace(value)) return "-";
            decimal number;
            if (decimal.TryParse(value.Trim().Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
                return number.ToString("0.####", CultureInfo.InvariantCulture);
            return value.Trim();
        }

        private static string PageText(string html)
        {
            string noScript = Regex.Replace(WebUtility.HtmlDecode(html ?? ""), "<script[\\s\\S]*?</script>|<style[\\s\\S]*?</style>", " ", RegexOptions.IgnoreCase);
            return Regex.Replace(Regex.Replace(noScript, "<[^>]+>", " "), "\\s+", " ").Trim();
        }

        private static void Apply138AccountEndpoint(AccountSnapshot snapshot, string json)
        {
            // /member/accounts lists one object per account kind; the first one (the quick
            // lotteries) is read. A login page instead of JSON changes nothing.
            string balance = FirstJsonValue(json, new[] { "balance", "credit" }, "");
            if (balance.Length > 0) { snapshot.Balance = NormalizeNumber(balance); snapshot.BalanceIsAuthoritative = true; }
            string betting = FirstJsonValue(json, new[] { "betting", "unsettled" }, "");
            if (betting.Length > 0) snapshot.BetAmount = NormalizeNumber(betting);
            string result = FirstJsonValue(json, new[] { "result", "winLoss", "profit" }, "");
            if (result.Length > 0) snapshot.WinLoss = NormalizeNumber(result);
        }

        private static decimal? ExtractBetReportTotal(string html)
        {
            // The bet lists end with a labelled sum of their stakes, e.g. "下注总额：420.50".
            if (string.IsNullOrWhiteSpace(html)) return null;
            string value = ExactLabeledValue(PageText(html), new[] { "下注总额", "下注總額", "投注总额", "投注總額" }, AmountPattern);
            decimal total;
            return decimal.TryParse(value.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out total) ? (decimal?)total : null;
        }

        private static string ExactLabeledValue(string text, string[] labels, string valuePattern)
        {
            // A label counts only as a whole word: "账号" does not match inside "代理账号". Labels
            // are tried in the given order; the value follows after an optional colon and must
            // not run on into more letters or digits.
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string label in labels)
            {
                Match match = Regex.Match(text, "(?<![\\p{L}\\p{N}])" + Regex.Escape(label) + "\\s*[:：]?\\s*(" + valuePattern + ")(?![0-9A-Za-z_])");
                if (match.Success) return match.Groups[1].Value;
            }
            return "";
        }

        private static string ExactGameName(string text)
        {
            return ExactLabeledValue(text, new[] { "当前彩种", "當前彩種", "当前游戏", "當前遊戲" }, "[^\\s:：]{2,20}");
        }

        private static List<string> Extract138AvailableGames(string html)
        {
            return Extract138LotteryCatalog(html).Keys.ToList();
        }

        private static Dictionary<string, string> Extract138LotteryCatalog(string html)
        {
            // Game name -> lottery code, in page order; the first code given for a name is kept.
            Dictionary<string, string> catalog = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in LotteryEntry.Matches(html ?? ""))
            {
                string name = PageText(match.Groups[3].Value);
                if (name.Length > 0 && !catalog.ContainsKey(name)) catalog.Add(name, match.Groups[2].Value);
            }
            return catalog;
        }

        private static List<string> ExtractAvailableGames(string text)
        {
            // Without game entries, the games named in the page text are taken: the names of the
            // default follow rules, in the order the page shows them.
            string page = text ?? "";
            return AppSettings.CreateDefault().Rules.Select(rule => rule.Game).Distinct()
                .Select(game => new { game, at = page.IndexOf(game, StringComparison.Ordinal) })
                .Where(found => found.at >= 0).OrderBy(found => found.at).Select(found => found.game).ToList();
        }

        private static string SafeEndpoint(string url)
        {
            // Scheme, host, port and path only: no query, fragment or user information reaches
            // the logs. An address without a scheme is read as https, as the login does.
            if (string.IsNullOrWhiteSpace(url)) return "-";
            string text = url.Trim();
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                if (!Uri.TryCreate("https://" + text, UriKind.Absolute, out uri)) return "invalid-address";
            return uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
        }

        private static string DescribeNetworkFailure(Exception ex)
        {
            // "kind: message", the kind being timeout, name-resolution, connect-failure,
            // http-<status>, secure-channel, connection-closed or the exception type.
            if (ex == null) return "unknown";
            Exception inner = ex;
            while (inner.InnerException != null && !(inner is WebException) && !(inner is SocketException)) inner = inner.InnerException;
            string kind;
            WebException web = inner as WebException;
            if (web != null)
            {
                switch (web.Status)
                {
                    case WebExceptionStatus.Timeout: kind = "timeout"; break;
                    case WebExceptionStatus.NameResolutionFailure: kind = "name-resolution"; break;
                    case WebExceptionStatus.ConnectFailure: kind = "connect-failure"; break;
                    case WebExceptionStatus.SecureChannelFailure:
                    case WebExceptionStatus.TrustFailure: kind = "secure-channel"; break;
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure: kind = "connection-closed"; break;
                    case WebExceptionStatus.ProtocolError:
                        kind = "http";
                        // The response may already be closed by the caller.
                        try { HttpWebResponse response = web.Response as HttpWebResponse; if (response != null) kind = "http-" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture); }
                        catch (ObjectDisposedException) { }
                        break;
                    default: kind = web.Status.ToString(); break;
                }
            }
            else if (inner is TimeoutException) kind = "timeout";
            else if (inner is SocketException) kind = ((SocketException)inner).SocketErrorCode == SocketError.TimedOut ? "timeout" : "connect-failure";
            else kind = inner.GetType().Name;
            string message = (inner.Message ?? "").Split('\r', '\n')[0].Trim();
            return message.Length == 0 ? kind : kind + ": " + message;
        }

        private static string ProbeFailureText(string failure)
        {
            // The short grid text for a failure described by DescribeNetworkFailure.
            string text = failure ?? "";
            if (text.StartsWith("timeout", StringComparison.Ordinal)) return "超时";
            if (text.StartsWith("name-resolution", StringComparison.Ordinal)) return "解析失败";
            if (text.StartsWith("connect-failure", StringComparison.Ordinal)) return "无法连接";
            if (text.StartsWith("secure-channel", StringComparison.Ordinal)) return "证书错误";
            if (text.StartsWith("connection-closed", StringComparison.Ordinal)) return "连接中断";
            Match http = Regex.Match(text, "^http-([0-9]{3})");
            if (http.Success) return "HTTP " + http.Groups[1].Value;
            return "失败";
        }
    }
}
