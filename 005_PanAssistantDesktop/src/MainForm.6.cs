/*
 * Logs in to upstream sites and reads account details back from them, using HttpWebRequest and one
 * CookieContainer per session. InitializeUpstreamLoginSession follows redirects by hand to find
 * the landing origin and collect cookies. DownloadUpstreamCaptcha fetches the image, and
 * LoginUpstream posts the credentials: IsSgwinPlatform selects a form-post flow, and any other
 * platform uses a JSON AJAX endpoint. After login, RecognizeAccountInfo reads member pages for the
 * "138" or "166" variant into an AccountSnapshot, mostly through ApplyExactAccountFields.
 * Is166LoginPage, Probe166SessionEndpoint and TryReuseAuthenticatedSession test whether a cookie
 * set still opens an authenticated page. The same container has to pass through these steps in
 * order, because cookies set during bootstrap and captcha are carried into the login post.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PanAssistant.Services;

namespace PanAssistantDesktop
{
    public sealed partial class MainForm : Form
    {

        /// <summary>
        /// Follows the redirect chain of the server address for at most 16 hops and returns the
        /// scheme, host and port of the first response that is not a 3xx. For example, if the
        /// server answers 302 to another host's /login and that host answers 200, the result is
        /// that host's origin with no path. A 4xx or 5xx status throws a WebException out of
        /// GetResponse, because nothing here catches it.
        /// </summary>
        private string InitializeUpstreamLoginSession(string server, System.Net.CookieContainer cookies)
        {
            // A bare host with no scheme is treated as HTTPS. A malformed value makes the Uri
            // constructor throw before any request is sent.
            Uri current = new Uri(server.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || server.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? server : "https://" + server);
            string referer = null;
            // Each hop is recorded so the exception thrown when the hops run out can show the
            // whole chain.
            List<string> trail = new List<string>();
            for (int i = 0; i < 16; i++)
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(current);
                // Automatic redirects are turned off so that every hop's Set-Cookie header reaches
                // Apply138BootstrapCookies. If redirects were followed automatically, the
                // intermediate responses would never be seen here.
                ConfigureRequest(req, cookies); req.AllowAutoRedirect = false;
                // The group name comes from the container's hash and matches the one used by the
                // captcha and 138 login requests. All requests of one session therefore share
                // keep-alive connections that are kept apart from other sessions.
                req.ConnectionGroupName = "login-session-" + cookies.GetHashCode().ToString(CultureInfo.InvariantCulture);
                req.KeepAlive = true;
                if (!string.IsNullOrWhiteSpace(referer)) req.Referer = referer;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // This runs before the status check, so cookies set on redirect responses are
                    // kept as well.
                    Apply138BootstrapCookies(resp, current, cookies);
                    int code = (int)resp.StatusCode;
                    string location = resp.Headers["Location"];
                    // Each entry reads like "302 /path [cookie:3] -> target", where the count is
                    // the number of cookies in the container after this hop.
                    trail.Add(code.ToString() + " " + current.AbsolutePath + " [cookie:" + cookies.Count.ToString() + "]" + (string.IsNullOrWhiteSpace(location) ? "" : " -> " + location));
                    if (code >= 300 && code < 400)
                    {
                        if (string.IsNullOrWhiteSpace(location)) throw new InvalidOperationException("服务器返回重定向，但没有提供目标地址。");
                        // The redirect body is read and thrown away, which leaves the keep-alive
                        // connection at a clean boundary for the next hop.
                        using (Stream stream = resp.GetResponseStream()) { if (stream != null) { byte[] buffer = new byte[1024]; while (stream.Read(buffer, 0, buffer.Length) > 0) { } } }
                        // Location may be relative or absolute, and resolving it against the
                        // current URI handles both. The page that issued the redirect becomes the
                        // Referer of the next request.
                        referer = current.AbsoluteUri; current = new Uri(current, location); continue;
                    }
                    // The landing page body is read in full and discarded. Only its cookies and
                    // its URL are used.
                    using (Stream data = resp.GetResponseStream()) using (StreamReader reader = new StreamReader(data, Encoding.UTF8, true)) reader.ReadToEnd();
                    // Only the authority is returned, so the landing path and query are dropped
                    // and callers build endpoint URLs on this base.
                    return current.GetLeftPart(UriPartial.Authority);
                }
            }
            throw new InvalidOperationException("登录页重定向超过16次：" + string.Join(" | ", trail.ToArray()));
        }

        /// <summary>
        /// Copies only the cookies named ssid1 or random out of the raw Set-Cookie header and
        /// stores them on the request origin with Path=/. The server's own Domain and Path
        /// attributes are not carried over. The pattern anchors on the start or on a comma because
        /// several cookies arrive in one comma-joined header. For example, "ssid1=abc; Path=/x,
        /// random=9; HttpOnly" stores ssid1=abc and random=9, both scoped to the whole site.
        /// </summary>
        private void Apply138BootstrapCookies(HttpWebResponse response, Uri requestUri, CookieContainer cookies)
        {
            string header = response.Headers[HttpResponseHeader.SetCookie];
            if (string.IsNullOrWhiteSpace(header)) return;
            foreach (Match match in Regex.Matches(header, "(?:^|,)\\s*(ssid1|random)=([^;,\\r\\n]*)", RegexOptions.IgnoreCase))
            {
                string name = match.Groups[1].Value;
                string value = match.Groups[2].Value;
                cookies.SetCookies(new Uri(requestUri.GetLeftPart(UriPartial.Authority)), name + "=" + value + "; Path=/");
            }
        }

        /// <summary>
        /// Works the same way as the bootstrap copy, but it takes only cookies whose name is
        /// exactly 12 hexadecimal characters in either case. Only the sgwin captcha download calls
        /// it.
        /// </summary>
        private void Apply138CaptchaCookies(HttpWebResponse response, Uri requestUri, CookieContainer cookies)
        {
            string header = response.Headers[HttpResponseHeader.SetCookie];
            if (string.IsNullOrWhiteSpace(header)) return;
            foreach (Match match in Regex.Matches(header, "(?:^|,)\\s*([0-9a-f]{12})=([^;,\\r\\n]*)", RegexOptions.IgnoreCase))
            {
                string name = match.Groups[1].Value;
                string value = match.Groups[2].Value;
                cookies.SetCookies(new Uri(requestUri.GetLeftPart(UriPartial.Authority)), name + "=" + value + "; Path=/");
            }
        }

        /// <summary>
        /// Returns the raw captcha image bytes. The endpoint depends on the platform. The query
        /// value is a millisecond Unix time followed by a 32-digit hex GUID with no dashes, so
        /// every request URL is unique.
        /// </summary>
        private byte[] DownloadUpstreamCaptcha(string platform, string baseUrl, CookieContainer cookies)
        {
            bool sgwin = IsSgwinPlatform(platform);
            string endpoint = sgwin ? "/code?_=" : "/Free/VCode?_=";
            string requestKey = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture) + Guid.NewGuid().ToString("N");
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + endpoint + requestKey);
            ConfigureRequest(req, cookies);
            req.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            req.Headers[HttpRequestHeader.Pragma] = "no-cache";
            // Uses the same connection group as the redirect walk and the 138 login post, so the
            // captcha is fetched inside the same keep-alive session.
            req.ConnectionGroupName = "login-session-" + cookies.GetHashCode().ToString(CultureInfo.InvariantCulture);
            req.KeepAlive = true;
            // The Referer names the page that normally shows this image: /login for sgwin, and the
            // site root otherwise.
            req.Referer = baseUrl.TrimEnd('/') + (sgwin ? "/login" : "/");
            req.Accept = "image/avif,image/webp,image/apng,image/svg+xml,image/*,*/*;q=0.8";
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (var buffer = new MemoryStream())
            {
                // Only the sgwin flow copies captcha cookies into the container. This has to
                // happen in the same container that the later login post uses.
                if (sgwin) Apply138CaptchaCookies(resp, req.RequestUri, cookies);
                // The whole body is buffered in memory, and its size is not limited.
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Submits the credentials and returns an UpstreamLoginResult. Sgwin platforms are handed
        /// to LoginUpstream138. Every other platform posts a URL-encoded form to an AJAX endpoint
        /// and reads State and Msg from the JSON reply.
        /// </summary>
        private UpstreamLoginResult LoginUpstream(string platform, string baseUrl, string account, string password, string captcha, string mfaCode, CookieContainer cookies)
        {
            if (IsSgwinPlatform(platform))
                return LoginUpstream138(baseUrl, account, password, captcha, cookies);
            // A millisecond timestamp in the query makes each post URL distinct.
            string actionUrl = baseUrl.TrimEnd('/') + "/Member/AjaxLogin?_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            // Every field is escaped before it is concatenated. A null mfaCode is sent as an empty
            // value, while a null account, password or captcha makes Uri.EscapeDataString throw
            // ArgumentNullException.
            string body = "account=" + Uri.EscapeDataString(account) +
                "&password=" + Uri.EscapeDataString(password) +
                "&code=" + Uri.EscapeDataString(captcha) +
                "&mfacode=" + Uri.EscapeDataString(mfaCode ?? "");
            byte[] payload = Encoding.UTF8.GetBytes(body);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(actionUrl);
            ConfigureRequest(req, cookies);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            req.Accept = "application/json, text/javascript, */*; q=0.01";
            req.Referer = baseUrl + "/";
            req.Headers["X-Requested-With"] = "XMLHttpRequest";
            // ContentLength has to be set before GetRequestStream is opened.
            req.ContentLength = payload.Length;
            using (Stream stream = req.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            string text;
            // In this branch a non-success status throws a WebException out of the method, unlike
            // LoginUpstream138, which reads error responses.
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true))
                text = reader.ReadToEnd();
            // int.MinValue is passed as the fallback when State is missing. It is neither 1 nor
            // -1, so it counts as a failure that does not ask for MFA.
            int state = ExtractJsonInt(text, "State", int.MinValue);
            string message = ExtractJsonString(text, "Msg");
            // Success requires State 1. RequiresMfa needs State -1 together with "MFA" appearing
            // anywhere in Msg, ignoring case. An empty Msg is replaced with a generic success or
            // failure text.
            return new UpstreamLoginResult {
                Success = state == 1,
                State = state,
                Message = string.IsNullOrWhiteSpace(message) ? (state == 1 ? "登录成功" : "登录失败，请检查账号、密码和验证码。") : message,
                RequiresMfa = state == -1 && message.IndexOf("MFA", StringComparison.OrdinalIgnoreCase) >= 0,
                RawJson = text
            };
        }

        /// <summary>
        /// Posts the login form with redirects turned off, then judges the outcome. A redirect back
        /// to /login carries an error code in query parameter "e". A redirect anywhere else is
        /// followed, and the login succeeds unless it ends on /login. A direct response fails if
        /// its URL is /login or its body still contains an input named account.
        /// </summary>
        private UpstreamLoginResult LoginUpstream138(string baseUrl, string account, string password, string captcha, CookieContainer cookies)
        {
            string loginUrl = baseUrl.TrimEnd('/') + "/login";
            string body = "type=1&account=" + Uri.EscapeDataString(account) +
                "&password=" + Uri.EscapeDataString(password) +
                "&code=" + Uri.EscapeDataString(captcha);
            byte[] payload = Encoding.UTF8.GetBytes(body);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(loginUrl);
            // As in InitializeUpstreamLoginSession, redirects must stay manual so the Location of
            // the post's own response can be inspected.
            ConfigureRequest(req, cookies); req.AllowAutoRedirect = false;
            req.ConnectionGroupName = "login-session-" + cookies.GetHashCode().ToString(CultureInfo.InvariantCulture); req.KeepAlive = true;
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.Referer = loginUrl;
            req.ContentLength = payload.Length;
            using (Stream stream = req.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            // A 4xx or 5xx status arrives as a WebException that still carries the response. That
            // response is judged like any other, and only failures with no HTTP response, such as
            // connection errors, are rethrown.
            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                resp = ex.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            {
                string location = resp.Headers["Location"] ?? "";
                if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400)
                {
                    // For example, a Location of "/login?e=3" resolves against loginUrl to /login
                    // with e=3. Describe138LoginError turns that into the expired-captcha message.
                    Uri nextLocation = new Uri(new Uri(loginUrl), location);
                    if (nextLocation.AbsolutePath.Equals("/login", StringComparison.OrdinalIgnoreCase))
                    {
                        string code = GetQueryValue(nextLocation, "e");
                        return new UpstreamLoginResult { Success = false, State = -1, Message = Describe138LoginError(code), RequiresMfa = false, RawJson = "" };
                    }
                    // The redirect target is fetched with the same cookies. finalUrl is where that
                    // fetch ended, and it is checked next.
                    string raw = HttpGetText(nextLocation.AbsoluteUri, cookies, out string finalUrl);
                    // The check compares the exact path /login, ignoring case.
                    bool failedAfterRedirect = new Uri(finalUrl).AbsolutePath.Equals("/login", StringComparison.OrdinalIgnoreCase);
                    return new UpstreamLoginResult { Success = !failedAfterRedirect, State = failedAfterRedirect ? -1 : 1, Message = failedAfterRedirect ? "登录后又返回登录页，请刷新验证码重试。" : "登录成功", RequiresMfa = false, RawJson = raw };
                }
                string text;
                using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true))
                    text = reader.ReadToEnd();
                // The login counts as failed when the final path is /login or when the body still
                // has an input named account, meaning the login form was shown again. Success also
                // requires status 200.
                bool failed = resp.ResponseUri.AbsolutePath.Equals("/login", StringComparison.OrdinalIgnoreCase) || text.IndexOf("name=\"account\"", StringComparison.OrdinalIgnoreCase) >= 0;
                return new UpstreamLoginResult { Success = !failed && resp.StatusCode == HttpStatusCode.OK, State = !failed && resp.StatusCode == HttpStatusCode.OK ? 1 : -1, Message = failed ? "登录未成功，请检查账号、密码和验证码。" : "登录成功", RequiresMfa = false, RawJson = text };
            }
        }

        /// <summary>
        /// Returns the unescaped value of the first query parameter whose unescaped name equals
        /// key, ignoring case. It returns "" when the parameter is absent or has no '='. For the
        /// query "?e=4&amp;x", key "e" gives "4" and key "x" gives "". A '+' is not turned into a
        /// space.
        /// </summary>
        private static string GetQueryValue(Uri uri, string key)
        {
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                // Splitting into at most two parts keeps values that contain '=' whole.
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length > 0 && string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
                    return parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            }
            return "";
        }

        /// <summary>
        /// Maps the redirect codes "1" to "4" to fixed user messages. Any other code gets a generic
        /// message with the code appended, or an unknown marker when the code is blank.
        /// </summary>
        private static string Describe138LoginError(string code)
        {
            switch (code)
            {
                case "1": return "登录失败，账户状态或登录限制异常（错误代码1）。";
                case "2": return "账号当前不可登录，请联系平台确认账户状态。";
                case "3": return "验证码不正确或已经过期，请刷新后重试。";
                case "4": return "账号或密码错误。";
                default: return "登录失败，请检查账号、密码和验证码。错误代码：" + (string.IsNullOrWhiteSpace(code) ? "未知" : code);
            }
        }

        /// <summary>
        /// Chooses the page layout to read. is138 is decided by the caller and is not checked here.
        /// </summary>
        private AccountSnapshot RecognizeAccountInfo(string baseUrl, string fallbackUsername, string loginJson, CookieContainer cookies, bool is138)
        {
            return is138 ? Recognize138AccountInfo(baseUrl, fallbackUsername, loginJson, cookies) : Recognize166AccountInfo(baseUrl, fallbackUsername, loginJson, cookies);
        }

        /// <summary>
        /// Builds the starting snapshot. Each figure takes the first of several candidate JSON
        /// keys, and when none is found it gets a placeholder: "-" for names and balance, "0" for
        /// counters. Later HasStructuredDetails checks compare against these exact placeholders to
        /// tell whether anything real was found.
        /// </summary>
        private AccountSnapshot CreateAccountSnapshot(string fallbackUsername, string loginJson)
        {
            return new AccountSnapshot
            {
                Username = fallbackUsername,
                DisplayName = FirstJsonValue(loginJson, new[] { "Name", "RealName", "NickName", "MemberName" }, "-"),
                Turnover = NormalizeNumber(FirstJsonValue(loginJson, new[] { "Turnover", "ValidBet", "ValidBetAmount", "Rolling", "FlowAmount", "TotalBet" }, "0")),
                Balance = NormalizeNumber(FirstJsonValue(loginJson, new[] { "Balance", "Credit", "Money", "AvailableBalance" }, "-")),
                BetAmount = NormalizeNumber(FirstJsonValue(loginJson, new[] { "BetAmount", "OrderAmount", "TodayBet", "TotalBet" }, "0")),
                WinLoss = NormalizeNumber(FirstJsonValue(loginJson, new[] { "WinLoss", "Profit", "TodayWinLoss", "ResultAmount" }, "0")),
                OrderCount = NormalizeNumber(FirstJsonValue(loginJson, new[] { "OrderCount", "BetCount", "TodayCount" }, "0")),
                CurrentGame = "-",
                CurrentIssue = "-",
                AvailableGames = new List<string>(),
                LotteryCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
                AuthenticationDiagnostics = new List<string>(), AuthenticationResponseCount = 0, LoginRedirectDetected = false, AuthenticationRejected = false
            };
        }

        /// <summary>
        /// Reads two member pages for the account name, balance and games, then the accounts page,
        /// then the pending and settled bet lists to count orders and total turnover. Each stage
        /// catches its own errors, so a partly filled snapshot is still returned.
        /// </summary>
        private AccountSnapshot Recognize138AccountInfo(string baseUrl, string fallbackUsername, string loginJson, CookieContainer cookies)
        {
            AccountSnapshot snapshot = CreateAccountSnapshot(fallbackUsername, loginJson);
            foreach (string path in new[] { "/member/agreement", "/member/index" })
            {
                try
                {
                    string finalUrl;
                    string html = HttpGetText(baseUrl.TrimEnd('/') + path, cookies, out finalUrl);
                    // The counter rises only when a page was returned. A failed request goes to
                    // the catch block and adds only a diagnostic line.
                    snapshot.AuthenticationResponseCount++;
                    Uri finalUri;
                    // Any final path containing "login" sets the flag, and a later page never
                    // clears it.
                    if (Uri.TryCreate(finalUrl, UriKind.Absolute, out finalUri) && finalUri.AbsolutePath.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0) snapshot.LoginRedirectDetected = true;
                    bool accountMatched = ApplyExactAccountFields(snapshot, html, fallbackUsername, true);
                    snapshot.AuthenticationDiagnostics.Add(path + " -> " + SafeEndpoint(finalUrl) + "; accountMatched=" + accountMatched.ToString());
                }
                catch (Exception ex) { snapshot.AuthenticationDiagnostics.Add(path + "; request=" + DescribeNetworkFailure(ex)); }
            }
            // Failures on the accounts page are ignored, and the snapshot keeps what the member
            // pages gave.
            try
            {
                string accountUrl;
                string accountsHtml = HttpGetText(baseUrl.TrimEnd('/') + "/member/accounts", cookies, out accountUrl);
                Apply138AccountEndpoint(snapshot, accountsHtml);
            }
            catch { }
            try
            {
                // The set removes duplicate order numbers, whether they repeat on one page or
                // appear in both lists.
                HashSet<string> orders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                decimal reportedTurnover = 0;
                bool hasReportedTurnover = false;

                foreach (string path in new[] { "/member/bets", "/member/bets?settled=true" })
                {
                    string ordersUrl;
                    string ordersHtml = HttpGetText(baseUrl.TrimEnd('/') + path, cookies, out ordersUrl);
                    // A run of exactly 28 digits with no digit on either side counts as one order
                    // number. A 29-digit run does not match at all.
                    foreach (Match match in Regex.Matches(ordersHtml ?? "", "(?<![0-9])([0-9]{28})(?![0-9])")) orders.Add(match.Groups[1].Value);
                    // Page totals are added across both lists. For example, 120.5 and 30 give
                    // "150.5", because "0.####" drops trailing zeros and keeps up to four
                    // decimals. If neither page reports a total, turnover keeps its earlier value.
                    decimal? pageTurnover = ExtractBetReportTotal(ordersHtml);
                    if (pageTurnover.HasValue) { reportedTurnover += pageTurnover.Value; hasReportedTurnover = true; }
                }

                // The count is written only after both pages load. If the second request throws,
                // the orders found on the first page are not used, and the earlier count stays.
                snapshot.OrderCount = orders.Count.ToString(CultureInfo.InvariantCulture);
                if (hasReportedTurnover) snapshot.Turnover = reportedTurnover.ToString("0.####", CultureInfo.InvariantCulture);
            }
            catch { }
            // The snapshot counts as detailed when the account was authenticated or any field
            // differs from the placeholders set by CreateAccountSnapshot.
            snapshot.HasStructuredDetails = snapshot.Authenticated || (snapshot.AvailableGames != null && snapshot.AvailableGames.Count > 0) || snapshot.DisplayName != "-" || snapshot.Turnover != "0" || snapshot.Balance != "-" || snapshot.BetAmount != "0" || snapshot.WinLoss != "0" || snapshot.OrderCount != "0" || snapshot.CurrentGame != "-" || snapshot.CurrentIssue != "-";
            return snapshot;
        }

        /// <summary>
        /// Checks that the session opens an account page, then fills balance, unsettled amount,
        /// profit, turnover and order count from Account166Statistics when the catalog lists one of
        /// two lottery codes.
        /// </summary>
        private AccountSnapshot Recognize166AccountInfo(string baseUrl, string fallbackUsername, string loginJson, CookieContainer cookies)
        {
            AccountSnapshot snapshot = CreateAccountSnapshot(fallbackUsername, loginJson);
            // The statistics fields are reset to "-". Unless the statistics refresh fills them,
            // they show as unknown rather than as login-response values or "0".
            snapshot.Turnover = snapshot.BetAmount = snapshot.WinLoss = snapshot.OrderCount = "-";
            foreach (string path in new[] { "/Home/Index", "/Member/Agreement" })
            {
                try
                {
                    string finalUrl;
                    string html = HttpGetText(baseUrl.TrimEnd('/') + path, cookies, out finalUrl);
                    snapshot.AuthenticationResponseCount++;
                    bool loginPage = Is166LoginPage(path, finalUrl, html);
                    // Rejection is combined with OR across pages, so one login page marks the
                    // session rejected until an account page clears it below.
                    snapshot.AuthenticationRejected |= loginPage;
                    bool accountMatched = ApplyExactAccountFields(snapshot, html, fallbackUsername, false);
                    snapshot.AuthenticationDiagnostics.Add(path + " -> " + SafeEndpoint(finalUrl) + "; loginPage=" + loginPage.ToString() + "; accountMatched=" + accountMatched.ToString());
                    if (accountMatched && !loginPage)
                    {
                        // 当前上游会话仍能读取账户页时，探针返回的登录页状态不能清除已验证的账户快照。
                        snapshot.AuthenticationRejected = false;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Only an HTTP 401 counts as rejection. Timeouts, DNS failures and other
                    // statuses are recorded in the diagnostics only.
                    var probeError = ex as WebException;
                    HttpWebResponse probeResponse = probeError == null ? null : probeError.Response as HttpWebResponse;
                    bool probeRejected = probeResponse != null && probeResponse.StatusCode == HttpStatusCode.Unauthorized;
                    snapshot.AuthenticationRejected |= probeRejected;
                    // The error response is closed so its connection is released.
                    if (probeResponse != null) probeResponse.Close();
                    snapshot.AuthenticationDiagnostics.Add(path + "; request=" + DescribeNetworkFailure(ex) + "; authRejected=" + probeRejected.ToString());
                }
            }
            // Authenticated is set by ApplyExactAccountFields when a page shows the expected
            // account. The first catalog value equal to either code is used.
            if (snapshot.Authenticated && !snapshot.AuthenticationRejected)
            {
                string lottery = snapshot.LotteryCodes.Values.FirstOrDefault(code => code == "JND282" || code == "JND28WEB");
                if (!string.IsNullOrEmpty(lottery))
                {
                    // The report day is the UTC date shifted by BeijingOffset, not the machine's
                    // local date.
                    string day = DateTime.UtcNow.Add(BeijingOffset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Refresh receives three readers as callbacks and decides itself whether and
                    // when to call them. The query reads the chosen lottery, and the two report
                    // readers use this session's cookies.
                    Account166Totals totals = Account166Statistics.Refresh(
                        DataDirectory,
                        baseUrl,
                        snapshot.Username,
                        day,
                        DateTime.UtcNow,
                        () => Upstream166Protocol.ReadQuery(baseUrl, cookies, lottery, "QueryResult", new Dictionary<string, string> { { "lotteryType", lottery } }, "zsp"),
                        () => Upstream166Protocol.ReadAccountReport(baseUrl, cookies, day),
                        start => Upstream166Protocol.ReadPendingReport(baseUrl, cookies, start));
                    // Each total overwrites its field only when it has a value. Amounts use
                    // "0.####" and the count is written as an invariant integer.
                    if (totals.Balance.HasValue) snapshot.Balance = totals.Balance.Value.ToString("0.####", CultureInfo.InvariantCulture);
                    if (totals.Unsettled.HasValue) snapshot.BetAmount = totals.Unsettled.Value.ToString("0.####", CultureInfo.InvariantCulture);
                    if (totals.Profit.HasValue) snapshot.WinLoss = totals.Profit.Value.ToString("0.####", CultureInfo.InvariantCulture);
                    if (totals.Turnover.HasValue) snapshot.Turnover = totals.Turnover.Value.ToString("0.####", CultureInfo.InvariantCulture);
                    if (totals.Count.HasValue) snapshot.OrderCount = totals.Count.Value.ToString(CultureInfo.InvariantCulture);
                    snapshot.StatisticsFresh = totals.Fresh;
                    // Fresh totals show their report time shifted by BeijingOffset. Stale totals
                    // show a pending-sync text when ReportAt is DateTime.MinValue, and a
                    // keep-last-statistics text otherwise.
                    snapshot.StatisticsStatus = !totals.Fresh ? (totals.ReportAt == DateTime.MinValue ? "部分统计待同步" : "同步暂不可用，保留上次统计") : "统计更新 " + totals.ReportAt.Add(BeijingOffset).ToString("HH:mm:ss");
                }
            }
            // This test is narrower than the 138 variant: only authentication or a known balance
            // counts.
            snapshot.HasStructuredDetails = snapshot.Authenticated || snapshot.Balance != "-";
            return snapshot;
        }

        /// <summary>
        /// Decides whether a response is a login page. A final path containing "login" means yes. A
        /// request for "/" that ends on "/" means no. Otherwise the answer is yes only when some
        /// form holds both an account-style input and a password input.
        /// </summary>
        private bool Is166LoginPage(string requestPath, string finalUrl, string html)
        {
            Uri uri;
            // When finalUrl is not an absolute URI, uri stays null, the "/" shortcut is skipped,
            // and the form scan decides.
            if (Uri.TryCreate(finalUrl, UriKind.Absolute, out uri) && uri.AbsolutePath.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (string.Equals(requestPath, "/", StringComparison.Ordinal) && uri != null && uri.AbsolutePath == "/")
                return false;
            if (string.IsNullOrWhiteSpace(html)) return false;
            // The lazy match pairs each opening form tag with the nearest closing tag. A form with
            // no closing tag is not examined.
            foreach (Match form in Regex.Matches(html, "<form\\b[^>]*>[\\s\\S]*?</form>", RegexOptions.IgnoreCase))
            {
                // The account input must have a quoted name or id equal to one of the listed
                // words, ignoring case.
                bool hasAccountField = Regex.IsMatch(form.Value, "<input\\b[^>]*(?:name|id)\\s*=\\s*[\\\"'](?:account|username|user|loginname|member)[\\\"'][^>]*>", RegexOptions.IgnoreCase);
                // The password input is recognized either by type password or by a quoted name or
                // id of password or pwd.
                bool hasPasswordField = Regex.IsMatch(form.Value, "<input\\b[^>]*(?:type\\s*=\\s*[\\\"']password[\\\"']|(?:name|id)\\s*=\\s*[\\\"'](?:password|pwd)[\\\"'])[^>]*>", RegexOptions.IgnoreCase);
                if (hasAccountField && hasPasswordField) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks one endpoint for a session watchdog. If the page loads, the endpoint is reachable
        /// and rejected only when it is a login page. A 401 counts as reachable and rejected, since
        /// the server did answer. Any other failure is unreachable and not rejected, which lets a
        /// dead session be told apart from a dead network.
        /// </summary>
        private SessionWatchdogResult Probe166SessionEndpoint(string baseUrl, string path, CookieContainer cookies)
        {
            try
            {
                string finalUrl;
                string html = HttpGetText(baseUrl.TrimEnd('/') + path, cookies, out finalUrl);
                bool rejected = Is166LoginPage(path, finalUrl, html);
                return new SessionWatchdogResult { Reachable = true, AuthenticationRejected = rejected, Evidence = path + " -> " + SafeEndpoint(finalUrl) + "; loginPage=" + rejected.ToString() };
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                bool rejected = response != null && response.StatusCode == HttpStatusCode.Unauthorized;
                string evidence = path + "; request=" + DescribeNetworkFailure(ex) + "; authRejected=" + rejected.ToString();
                // The evidence text is built before the response is closed.
                if (response != null) response.Close();
                return new SessionWatchdogResult { Reachable = rejected, AuthenticationRejected = rejected, Evidence = evidence };
            }
            catch (Exception ex)
            {
                return new SessionWatchdogResult { Reachable = false, AuthenticationRejected = false, Evidence = path + "; request=" + DescribeNetworkFailure(ex) };
            }
        }

        /// <summary>
        /// Tries to reuse the current session on another server address. Cookies from sourceBaseUrl
        /// are copied for the candidate origin and a protected page is read. The session is
        /// accepted only when that page shows the same account and, for the 166 variant, is not a
        /// login form. When an exception occurs, BaseUrl, Snapshot and Cookies stay unset.
        /// </summary>
        private SessionReuseResult TryReuseAuthenticatedSession(string server, string username, CookieContainer cookies, bool is138, string sourceBaseUrl)
        {
            try
            {
                string candidateProbeUrl = UpstreamRouteSession.Origin(server).AbsoluteUri.TrimEnd('/');
                CookieContainer candidateCookies = UpstreamRouteSession.CopyForCandidate(sourceBaseUrl, candidateProbeUrl, cookies);
                string page = UpstreamRouteSession.ReadProtectedPage(candidateProbeUrl, is138 ? "/member/index" : "/Home/Index", candidateCookies);
                AccountSnapshot snapshot = CreateAccountSnapshot(username, "");
                bool accountMatched = ApplyExactAccountFields(snapshot, page, username, is138);
                // The 138 variant skips the login-page test and relies on the account match alone.
                // The URL passed here ends in /Home/Index and contains no "login", so the form
                // scan in Is166LoginPage makes the decision.
                bool loginPage = !is138 && Is166LoginPage("/Home/Index", candidateProbeUrl + "/Home/Index", page);
                bool accepted = accountMatched && !loginPage;
                return new SessionReuseResult { Success = accepted, BaseUrl = candidateProbeUrl, Snapshot = snapshot, Cookies = candidateCookies, Reason = accepted ? "" : "备用网址未确认当前账号登录" };
            }
            catch (Exception ex)
            {
                // An InvalidOperationException message is shown as it is. Other exceptions pass
                // through DescribeNetworkFailure and ProbeFailureText.
                return new SessionReuseResult { Success = false, Reason = ex is InvalidOperationException ? ex.Message : ProbeFailureText(DescribeNetworkFailure(ex)) };
            }
        }
        /// <summary>
        /// Turns a page into plain text and copies any labeled fields it finds into the snapshot.
        /// It returns whether the page's account name equals fallbackUsername, ignoring case. A
        /// field is overwritten only when a value is found, so data from earlier pages survives
        /// pages that lack it.
        /// </summary>
        private bool ApplyExactAccountFields(AccountSnapshot snapshot, string html, string fallbackUsername, bool is138)
        {
            if (string.IsNullOrWhiteSpace(html)) return false;
            // Entities are decoded first so that labels written as entities match the literal
            // label strings.
            string raw = WebUtility.HtmlDecode(html);
            // Script and style blocks are removed so their contents are not read as labeled
            // values. raw keeps the markup for the patterns that need attributes or script.
            string noScript = Regex.Replace(raw, "<script[\\s\\S]*?</script>|<style[\\s\\S]*?</style>", " ", RegexOptions.IgnoreCase);
            string text = Regex.Replace(noScript, "<[^>]+>", " ");
            text = Regex.Replace(text, "[\\r\\n\\t]+", " ");
            // Collapsing whitespace leaves "label value" pairs separated by single spaces for
            // ExactLabeledValue.
            text = Regex.Replace(text, "\\s+", " ").Trim();
            // The account value must be 2 to 40 letters, digits, dots, underscores or hyphens.
            string username = ExactLabeledValue(text, new[] { "会员账号", "會員帳號", "账号", "帳號" }, "[A-Za-z0-9._-]{2,40}");
            if (!is138)
            {
                // For the 166 variant, a userloginId assignment in the page script overrides the
                // text label. It is searched in raw because the script blocks were stripped from
                // text.
                Match templateAccount = Regex.Match(raw, "\\buserloginId\\s*=\\s*['\" ]([^'\"\\s;<>]+)['\"]", RegexOptions.IgnoreCase);
                if (templateAccount.Success) username = templateAccount.Groups[1].Value;
                // For example, a span with id accountLimit_0 holding "1,234.50" is passed to
                // NormalizeNumber. A labeled balance found below replaces it.
                Match highFrequencyBalance = Regex.Match(raw, "<span\\b[^>]*\\bid\\s*=\\s*['\"]accountLimit_0['\"][^>]*>\\s*(-?[0-9,]+(?:\\.[0-9]+)?)\\s*</span>", RegexOptions.IgnoreCase);
                if (highFrequencyBalance.Success) snapshot.Balance = NormalizeNumber(highFrequencyBalance.Groups[1].Value);
            }
            // Authenticated is only ever set to true here. A page that does not match leaves the
            // earlier state as it was.
            if (!string.IsNullOrWhiteSpace(username) && string.Equals(username, fallbackUsername, StringComparison.OrdinalIgnoreCase)) { snapshot.Username = username; snapshot.Authenticated = true; }
            bool accountMatched = !string.IsNullOrWhiteSpace(username) && string.Equals(username, fallbackUsername, StringComparison.OrdinalIgnoreCase);
            // The 138 variant accepts two more label spellings for the balance than the 166
            // variant.
            string balance = ExactLabeledValue(text, is138 ? new[] { "快开彩额度", "快開彩額度", "高频彩额度", "高頻彩額度" } : new[] { "高频彩额度", "高頻彩額度" }, AmountPattern);
            if (!string.IsNullOrWhiteSpace(balance)) snapshot.Balance = NormalizeNumber(balance);
            string bet = ExactLabeledValue(text, new[] { "未结算金额", "未結算金額", "未结金额", "未結金額" }, AmountPattern);
            if (!string.IsNullOrWhiteSpace(bet)) snapshot.BetAmount = NormalizeNumber(bet);
            string turnover = ExactLabeledValue(text, new[] { "流水", "有效投注", "有效投注额", "有效投注額", "总投注金额", "總投注金額", "累计投注", "累計投注" }, AmountPattern);
            if (!string.IsNullOrWhiteSpace(turnover)) snapshot.Turnover = NormalizeNumber(turnover);

            string game = ExactGameName(text);
            if (!string.IsNullOrWhiteSpace(game)) snapshot.CurrentGame = game;
            // The markup-based game list runs for both variants. The text-based fallback runs only
            // for the 166 variant, and only when the markup gave nothing.
            List<string> games = Extract138AvailableGames(raw);
            if (!is138 && games.Count == 0) games = ExtractAvailableGames(text);
            // New games are appended in page order, and games already listed are skipped, so
            // repeated pages add no duplicates.
            foreach (string g in games) if (!snapshot.AvailableGames.Contains(g)) snapshot.AvailableGames.Add(g);
            // Later pages overwrite catalog entries that have the same key, ignoring case.
            foreach (KeyValuePair<string, string> lottery in Extract138LotteryCatalog(raw)) snapshot.LotteryCodes[lottery.Key] = lottery.Value;
            // The first run of 5 to 14 digits followed by the issue marker, with no digit on
            // either side, wins. For example, "12345 期" becomes "12345期".
            Match issue = Regex.Match(text, "(?<![0-9])([0-9]{5,14})\\s*期(?![0-9])", RegexOptions.IgnoreCase);
            if (issue.Success) snapshot.CurrentIssue = issue.Groups[1].Value + "期";
            return accountMatched;
        }
    }
}
