using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace PanAssistant.Services
{
    /// <summary>
    /// Today's figures of a 166 account. A null value was neither read now nor stored earlier
    /// today. Fresh means every report was read on this refresh; ReportAt (UTC) is the time of the
    /// last complete read, DateTime.MinValue when none is stored for the day.
    /// </summary>
    public sealed class Account166Totals
    {
        public decimal? Balance { get; set; }
        public decimal? Unsettled { get; set; }
        public decimal? Profit { get; set; }
        public decimal? Turnover { get; set; }
        public int? Count { get; set; }
        public bool Fresh { get; set; }
        public DateTime ReportAt { get; set; }
    }

    /// <summary>The live account line of one lottery: balance and open stakes.</summary>
    public sealed class Upstream166Query
    {
        public decimal Balance { get; set; }
        public decimal Unsettled { get; set; }
    }

    /// <summary>Bets settled on one report day: how many, their stakes and the win/loss.</summary>
    public sealed class Upstream166AccountReport
    {
        public int Count { get; set; }
        public decimal Turnover { get; set; }
        public decimal Profit { get; set; }
    }

    /// <summary>One page of the open bets. Day is the bet's calendar day at UTC+8.</summary>
    public sealed class Upstream166PendingPage
    {
        public int Page { get; set; }
        public int Pages { get; set; }
        public List<KeyValuePair<string, decimal>> DayAmounts { get; set; }
    }

    public static class Account166Statistics
    {
        private const int MaxPendingPages = 50;
        private static readonly object storeLock = new object();

        /// <summary>
        /// Reads the live balance, the day's settled report and every page of open bets. Count and
        /// turnover are the settled ones plus the open bets placed that day. A complete read is
        /// stored under dataDirectory; when a read fails its figures come from the stored read of
        /// the same day, and the result is not fresh.
        /// </summary>
        public static Account166Totals Refresh(string dataDirectory, string baseUrl, string username, string day, DateTime utcNow,
            Func<Upstream166Query> readQuery, Func<Upstream166AccountReport> readAccountReport, Func<int, Upstream166PendingPage> readPendingPage)
        {
            string path = Path.Combine(dataDirectory, "account-166", StoreName(baseUrl, username) + ".txt");
            Account166Totals stored = Load(path, day);
            Account166Totals totals = new Account166Totals { Fresh = true };
            try
            {
                Upstream166Query query = readQuery();
                totals.Balance = query.Balance;
                totals.Unsettled = query.Unsettled;
            }
            catch { totals.Fresh = false; }
            Upstream166AccountReport report = null;
            try { report = readAccountReport(); }
            catch { totals.Fresh = false; }
            int? openCount = null;
            decimal openAmount = 0;
            try
            {
                int count = 0;
                Upstream166PendingPage page = null;
                for (int start = 1; start <= MaxPendingPages && (page == null || start <= page.Pages); start++)
                {
                    page = readPendingPage(start);
                    foreach (KeyValuePair<string, decimal> bet in page.DayAmounts)
                        if (bet.Key == day) { count++; openAmount += bet.Value; }
                }
                openCount = count;
            }
            catch { totals.Fresh = false; }
            if (report != null) totals.Profit = report.Profit;
            if (report != null && openCount.HasValue)
            {
                totals.Count = report.Count + openCount.Value;
                totals.Turnover = report.Turnover + openAmount;
            }
            if (totals.Fresh)
            {
                totals.ReportAt = utcNow;
                Save(path, day, totals);
                return totals;
            }
            if (stored == null) { totals.ReportAt = DateTime.MinValue; return totals; }
            totals.ReportAt = stored.ReportAt;
            totals.Balance = totals.Balance ?? stored.Balance;
            totals.Unsettled = totals.Unsettled ?? stored.Unsettled;
            totals.Profit = totals.Profit ?? stored.Profit;
            totals.Count = totals.Count ?? stored.Count;
            totals.Turnover = totals.Turnover ?? stored.Turnover;
            return totals;
        }

        private static string StoreName(string baseUrl, string username)
        {
            string name = UpstreamRouteSession.Origin(baseUrl).Authority + "_" + (username ?? "");
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { ':', '/', '\\' })) name = name.Replace(c, '_');
            return name.ToLowerInvariant();
        }

        private static Account166Totals Load(string path, string day)
        {
            try
            {
                Dictionary<string, string> values;
                lock (storeLock)
                {
                    if (!File.Exists(path)) return null;
                    values = File.ReadAllLines(path, Encoding.UTF8).Select(line => line.Split(new[] { '=' }, 2)).Where(parts => parts.Length == 2).ToDictionary(parts => parts[0], parts => parts[1]);
                }
                if (!values.ContainsKey("day") || values["day"] != day) return null;
                return new Account166Totals
                {
                    ReportAt = DateTime.ParseExact(values["reportAt"], "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Balance = decimal.Parse(values["balance"], CultureInfo.InvariantCulture),
                    Unsettled = decimal.Parse(values["unsettled"], CultureInfo.InvariantCulture),
                    Profit = decimal.Parse(values["profit"], CultureInfo.InvariantCulture),
                    Turnover = decimal.Parse(values["turnover"], CultureInfo.InvariantCulture),
                    Count = int.Parse(values["count"], CultureInfo.InvariantCulture)
                };
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is KeyNotFoundException || ex is UnauthorizedAccessException || ex is OverflowException) { return null; }
        }

        private static void Save(string path, string day, Account166Totals totals)
        {
            string[] lines =
            {
                "day=" + day,
                "reportAt=" + totals.ReportAt.ToString("o", CultureInfo.InvariantCulture),
                "balance=" + totals.Balance.Value.ToString(CultureInfo.InvariantCulture),
                "unsettled=" + totals.Unsettled.Value.ToString(CultureInfo.InvariantCulture),
                "profit=" + totals.Profit.Value.ToString(CultureInfo.InvariantCulture),
                "turnover=" + totals.Turnover.Value.ToString(CultureInfo.InvariantCulture),
                "count=" + totals.Count.Value.ToString(CultureInfo.InvariantCulture)
            };
            lock (storeLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines, Encoding.UTF8);
            }
        }
    }

    /// <summary>
    /// The 166 statistics endpoints. Each answers JSON {State, Msg, Data}; State 1 is success. A
    /// lost session answers 401 or redirects to the login page, and both throw.
    /// </summary>
    public static class Upstream166Protocol
    {
        /// <summary>POST {base}/{area}/{lottery}/{action} with the form fields.</summary>
        public static Upstream166Query ReadQuery(string baseUrl, CookieContainer cookies, string lottery, string action, Dictionary<string, string> fields, string area)
        {
            string form = string.Join("&", fields.Select(field => Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(field.Value ?? "")).ToArray());
            Dictionary<string, object> data = ReadData(baseUrl, "/" + area + "/" + Uri.EscapeDataString(lottery) + "/" + action, cookies, form);
            return new Upstream166Query { Balance = Number(data, "Balance"), Unsettled = Number(data, "Unsettled") };
        }

        public static Upstream166AccountReport ReadAccountReport(string baseUrl, CookieContainer cookies, string day)
        {
            Dictionary<string, object> data = ReadData(baseUrl, "/Member/AccountReport?date=" + Uri.EscapeDataString(day), cookies, null);
            return new Upstream166AccountReport { Count = (int)Number(data, "Count"), Turnover = Number(data, "Turnover"), Profit = Number(data, "Profit") };
        }

        public static Upstream166PendingPage ReadPendingReport(string baseUrl, CookieContainer cookies, int page)
        {
            Dictionary<string, object> data = ReadData(baseUrl, "/Member/PendingReport?page=" + page.ToString(CultureInfo.InvariantCulture), cookies, null);
            object[] rows = data.ContainsKey("Rows") ? data["Rows"] as object[] : null;
            if (rows == null) throw new InvalidOperationException("未结注单报表缺少 Rows");
            return new Upstream166PendingPage
            {
                Page = (int)Number(data, "Page"),
                Pages = (int)Number(data, "Pages"),
                DayAmounts = rows.Cast<Dictionary<string, object>>().Select(row => new KeyValuePair<string, decimal>(Convert.ToString(row["Day"], CultureInfo.InvariantCulture), Number(row, "Amount"))).ToList()
            };
        }

        private static Dictionary<string, object> ReadData(string baseUrl, string pathAndQuery, CookieContainer cookies, string form)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl.TrimEnd('/') + pathAndQuery);
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = false;
            request.Timeout = request.ReadWriteTimeout = 10000;
            request.Accept = "application/json, text/javascript, */*; q=0.01";
            request.Headers["X-Requested-With"] = "XMLHttpRequest";
            if (form != null)
            {
                byte[] payload = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                request.ContentLength = payload.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length);
            }
            string text;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if ((int)response.StatusCode >= 300) throw new InvalidOperationException("登录已失效：" + pathAndQuery + " -> " + response.Headers["Location"]);
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true)) text = reader.ReadToEnd();
            }
            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("State") || Convert.ToInt32(root["State"], CultureInfo.InvariantCulture) != 1)
                throw new InvalidOperationException("报表读取失败：" + (root != null && root.ContainsKey("Msg") ? Convert.ToString(root["Msg"], CultureInfo.InvariantCulture) : pathAndQuery));
            Dictionary<string, object> data = root.ContainsKey("Data") ? root["Data"] as Dictionary<string, object> : null;
            if (data == null) throw new InvalidOperationException("报表读取失败：" + pathAndQuery + " 缺少 Data");
            return data;
        }

        private static decimal Number(Dictionary<string, object> data, string key)
        {
            if (!data.ContainsKey(key) || data[key] == null) throw new InvalidOperationException("报表缺少 " + key);
            return Convert.ToDecimal(data[key], CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Carries a logged-in session from one address of a platform's server list to another.
    /// </summary>
    public static class UpstreamRouteSession
    {
        /// <summary>The scheme and authority of a server address; https when none is given.</summary>
        public static Uri Origin(string server)
        {
            string text = (server ?? "").Trim();
            if (text.Length == 0) throw new InvalidOperationException("服务器地址为空");
            if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) text = "https://" + text;
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)) throw new InvalidOperationException("服务器地址无效：" + server);
            return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        }

        /// <summary>
        /// A new container holding the source origin's cookies, set for the candidate origin. The
        /// source container is left as it is.
        /// </summary>
        public static CookieContainer CopyForCandidate(string sourceBaseUrl, string candidateBaseUrl, CookieContainer cookies)
        {
            Uri source = Origin(sourceBaseUrl);
            Uri candidate = Origin(candidateBaseUrl);
            CookieContainer copy = new CookieContainer();
            foreach (Cookie cookie in cookies.GetCookies(source))
                copy.Add(candidate, new Cookie(cookie.Name, cookie.Value, "/"));
            return copy;
        }

        /// <summary>
        /// GETs a member page with the session's cookies and returns its body. Redirects are
        /// followed on the same origin only; one that leaves it throws.
        /// </summary>
        public static string ReadProtectedPage(string baseUrl, string path, CookieContainer cookies)
        {
            Uri origin = Origin(baseUrl);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(origin, path));
            request.CookieContainer = cookies;
            request.AllowAutoRedirect = true;
            request.MaximumAutomaticRedirections = 8;
            request.Timeout = request.ReadWriteTimeout = 10000;
            request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (!string.Equals(response.ResponseUri.GetLeftPart(UriPartial.Authority), origin.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("备用网址跳转到了其他站点：" + response.ResponseUri.GetLeftPart(UriPartial.Authority));
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true)) return reader.ReadToEnd();
            }
        }
    }
}
