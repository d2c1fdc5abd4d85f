// Stand-in for an upstream "166" lottery platform, as the desktop reads it (MainForm.6.cs and
// PanAssistantServices.cs): the entry page with its session cookie, the captcha image
// (/Free/VCode), the JSON login (/Member/AjaxLogin, with an MFA step for accounts that have a
// secret), the member pages (/Home/Index, /Member/Agreement), the statistics read by
// Upstream166Protocol (/zsp/{lottery}/QueryResult, /Member/AccountReport, /Member/PendingReport),
// session expiry, and the odds and bet calls the desktop's Upstream166Submitter defines
// (/zsp/{lottery}/GetOdds, /zsp/{lottery}/Bet). Draws come from /__admin/draw.
// Usage: dotnet Upstream166.dll PORT [PORT...] [--account name:password:balance[:mfa-secret]] [--session-minutes N]
// Every PORT is one address of the platform's server list; all share the same accounts and sessions.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UpstreamStandIn;

const string SessionCookie = "SessionId";
const int PendingPageSize = 20;
var lotteries = new Dictionary<string, string>
{
    ["JND282"] = "加拿大28", ["JND28WEB"] = "加拿大网盘", ["PCEGG"] = "PC蛋蛋", ["JSKS"] = "极速快3",
    ["BGSC"] = "宾果赛车(A)", ["BGSSC"] = "宾果时时彩(一)"
};
var state = new PlatformState(lotteries, args, "demo166:pass166:10000");
var app = AdminEndpoints.Build(state);
AdminEndpoints.Map(app, state, SessionCookie);

string SessionId(HttpContext http) => http.Request.Cookies[SessionCookie] ?? "";
IResult Page(string title, string body) => Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body>" + body + "</body></html>", "text/html; charset=utf-8");
IResult Json(int stateCode, string msg, object? data = null) => Results.Json(new { State = stateCode, Msg = msg, Data = data });
IResult LoginLost() => Results.Json(new { State = 0, Msg = "登录已失效，请重新登录" }, statusCode: 401);

// A time-based six-digit code from the account's MFA secret, new every 30 seconds.
string MfaCode(string secret, long step) => (BitConverter.ToUInt32(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret), BitConverter.GetBytes(step)), 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
long MfaStep() => DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;

Session EnsureSession(HttpContext http)
{
    Session? session = state.Find(SessionId(http));
    if (session != null) return session;
    session = state.NewSession();
    http.Response.Cookies.Append(SessionCookie, session.Id, new CookieOptions { Path = "/", HttpOnly = true });
    return session;
}

app.MapGet("/", (HttpContext http) =>
{
    Session session = EnsureSession(http);
    if (session.Account != null) return Results.Redirect("/Home/Index");
    return Page("会员登录", "<form id=\"loginForm\" onsubmit=\"return false\"><input type=\"text\" name=\"account\"><input type=\"password\" name=\"password\">" +
        "<input type=\"text\" name=\"code\"><img src=\"/Free/VCode?_=0\"><input type=\"text\" name=\"mfacode\"><button>登录</button></form>");
});

app.MapGet("/Free/VCode", (HttpContext http) =>
{
    Session session = EnsureSession(http);
    string code = CaptchaImage.NewCode();
    lock (state.Gate) session.CaptchaCode = code;
    http.Response.Headers.CacheControl = "no-store";
    return Results.Bytes(CaptchaImage.Draw(code), "image/png");
});

// State 1 is success, -1 with "MFA" in Msg asks for the MFA code (the captcha stays good for
// that retry), anything else is a failure with its reason in Msg.
app.MapPost("/Member/AjaxLogin", async (HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    Session? session = state.Find(SessionId(http));
    if (session == null) return Json(0, "会话已过期，请刷新验证码");
    Account? account;
    lock (state.Gate) state.Accounts.TryGetValue(form["account"].ToString(), out account);
    bool needsMfa = account != null && account.MfaSecret.Length > 0 && string.IsNullOrWhiteSpace(form["mfacode"]);
    if (!state.TakeCaptcha(session, form["code"].ToString(), keep: needsMfa)) return Json(0, "验证码错误");
    if (account == null || account.Password != form["password"]) return Json(0, "账号或密码错误");
    if (needsMfa) return Json(-1, "请输入MFA动态验证码");
    if (account.MfaSecret.Length > 0)
    {
        string given = form["mfacode"].ToString().Trim();
        long step = MfaStep();
        if (given != MfaCode(account.MfaSecret, step) && given != MfaCode(account.MfaSecret, step - 1)) return Json(0, "MFA动态验证码错误");
    }
    lock (state.Gate)
    {
        session.Account = account.Name;
        return Results.Json(new { State = 1, Msg = "登录成功", Name = account.Name, Balance = account.Balance });
    }
});

string MemberHeader(Account account, decimal balance) =>
    "<script>var userloginId = '" + PlatformState.Html(account.Name) + "';</script>" +
    "<div class=\"member\">会员账号：" + PlatformState.Html(account.Name) + " 高频彩额度：<span id=\"accountLimit_0\">" + PlatformState.Money(balance) + "</span></div>";

app.MapGet("/Home/Index", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/");
    string current = http.Request.Query["lottery"].FirstOrDefault() is string l && lotteries.ContainsKey(l) ? l : lotteries.Keys.First();
    decimal balance, unsettled;
    lock (state.Gate) { balance = account.Balance; unsettled = state.Pending(account).Sum(b => b.Amount); }
    return Page("首页", MemberHeader(account, balance) +
        "<div>未结金额：" + PlatformState.Money(unsettled) + "</div>" +
        "<nav>" + string.Concat(lotteries.Select(x => "<a href=\"/Home/Index?lottery=" + x.Key + "\" data-lottery=\"" + x.Key + "\">" + x.Value + "</a>")) + "</nav>" +
        "<div class=\"draw\">当前彩种：" + lotteries[current] + " " + PlatformState.CurrentIssue() + "期</div>");
});

app.MapGet("/Member/Agreement", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/");
    decimal balance;
    lock (state.Gate) balance = account.Balance;
    return Page("用户协议", MemberHeader(account, balance) + "<p>请阅读并同意用户协议。</p><a href=\"/Home/Index\">同意</a>");
});

// Statistics (QueryResult), the open draw with its odds (GetOdds) and bets on it (Bet, the form
// field bets holding JSON [{Key, Content, Amount}]; each bet is taken or refused on its own).
// Without a live session each answers 401.
app.MapPost("/{area}/{lottery}/{action}", async (HttpContext http, string area, string lottery, string action) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return LoginLost();
    var form = await http.Request.ReadFormAsync();
    if (area != "zsp" || !lotteries.ContainsKey(lottery) || form["lotteryType"] != lottery) return Json(0, "参数错误");
    if (action == "GetOdds") return Json(1, "", new { LotteryType = lottery, DrawNumber = PlatformState.CurrentIssue(), Odds = PlatformState.OddsTable });
    if (action == "Bet")
    {
        var answers = new List<object>();
        foreach (var line in System.Text.Json.JsonSerializer.Deserialize<List<BetLine166>>(form["bets"].ToString()) ?? new List<BetLine166>())
        {
            try
            {
                Bet bet = state.PlaceBet(account, lottery, line.Amount, form["drawNumber"].ToString(), line.Content ?? "", line.Key ?? "");
                answers.Add(new { line.Key, State = 1, bet.OrderNo, bet.Odds, Msg = "" });
            }
            catch (InvalidOperationException ex) { answers.Add(new { line.Key, State = 0, OrderNo = "", Odds = 0m, Msg = ex.Message }); }
        }
        lock (state.Gate)
            return Json(1, "", new { Balance = account.Balance, Unsettled = state.Pending(account).Sum(b => b.Amount), Bets = answers });
    }
    if (action != "QueryResult") return Json(0, "参数错误");
    lock (state.Gate)
        return Json(1, "", new { LotteryType = lottery, Balance = account.Balance, Unsettled = state.Pending(account).Sum(b => b.Amount) });
});

// Bets settled on the given day (UTC+8): count, stakes and win/loss.
app.MapGet("/Member/AccountReport", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return LoginLost();
    string day = http.Request.Query["date"].FirstOrDefault() ?? PlatformState.Today;
    lock (state.Gate)
    {
        var settled = account.Bets.Where(b => b.SettledAt.HasValue && PlatformState.DayOf(b.SettledAt.Value) == day).ToList();
        return Json(1, "", new { Date = day, Count = settled.Count, Turnover = settled.Sum(b => b.Amount), Profit = PlatformState.Profit(settled) });
    }
});

// Open bets, PendingPageSize to a page, newest first.
app.MapGet("/Member/PendingReport", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return LoginLost();
    int page = Math.Max(1, int.TryParse(http.Request.Query["page"], out int p) ? p : 1);
    lock (state.Gate)
    {
        var open = state.Pending(account).OrderByDescending(b => b.PlacedAt).ToList();
        int pages = Math.Max(1, (open.Count + PendingPageSize - 1) / PendingPageSize);
        var rows = open.Skip((page - 1) * PendingPageSize).Take(PendingPageSize)
            .Select(b => new { OrderNo = b.OrderNo, Lottery = b.Lottery, Issue = b.Issue, Amount = b.Amount, Day = PlatformState.DayOf(b.PlacedAt) });
        return Json(1, "", new { Page = page, Pages = pages, Rows = rows });
    }
});

app.MapGet("/__admin/mfa", (string account) =>
{
    lock (state.Gate)
        return state.Accounts.TryGetValue(account, out Account? target) && target.MfaSecret.Length > 0 ? Results.Text(MfaCode(target.MfaSecret, MfaStep())) : Results.NotFound("no MFA account");
});

Console.WriteLine("Upstream 166 stand-in on " + string.Join(", ", state.Ports.Select(p => "http://127.0.0.1:" + p)) + "; accounts: " + string.Join(", ", state.Accounts.Keys));
app.Run();

sealed record BetLine166(string? Key, string? Content, decimal Amount);
