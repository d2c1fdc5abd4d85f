// Stand-in for an upstream SGWIN/138 lottery platform, as the desktop reads it (MainForm.6.cs):
// the login bootstrap with its ssid1/random cookies and redirects, the captcha image (/code),
// the form login (/login), the member pages (/member/agreement, /member/index), the account
// endpoint (/member/accounts), the bet lists (/member/bets[?settled=true]) and session expiry; and
// the bet, odds and settlement endpoints the desktop's Upstream138Submitter defines
// (/member/odds, /member/bet, /member/settlements). Draws come from /__admin/draw.
// Usage: dotnet Upstream138.dll PORT [PORT...] [--account name:password:balance] [--session-minutes N]
// Every PORT is one address of the platform's server list; all share the same accounts and sessions.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using UpstreamStandIn;

var lotteries = new Dictionary<string, string>
{
    ["JSSC"] = "极速赛车", ["XYFT"] = "幸运飞艇", ["JSSSC"] = "极速时时彩", ["AZXY5"] = "澳洲幸运5",
    ["AZXY10"] = "澳洲幸运10", ["PCDD"] = "PC蛋蛋", ["JND28"] = "加拿大28"
};
var state = new PlatformState(lotteries, args, "demo138:pass138:10000");
var app = AdminEndpoints.Build(state);
AdminEndpoints.Map(app, state, "ssid1");

string SessionId(HttpContext http) => http.Request.Cookies["ssid1"] ?? "";
// The captcha cookie is named by 12 hex characters derived from the session.
string CaptchaCookieName(Session session) => session.Id.Substring(4, 12);

IResult Page(string title, string body) => Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body>" + body + "</body></html>", "text/html; charset=utf-8");

string LotteryMenu(string current) => "<ul class=\"lotteries\">" + string.Concat(lotteries.Select(l => "<li><a href=\"/member/index?lottery=" + l.Key + "\" lottery=\"" + l.Key + "\"" + (l.Key == current ? " class=\"on\"" : "") + ">" + l.Value + "</a></li>")) + "</ul>";

// Entry: a visitor without a live session gets new ssid1/random cookies on a redirect to /login.
app.MapGet("/", (HttpContext http) =>
{
    Session? session = state.Find(SessionId(http));
    if (session == null)
    {
        session = state.NewSession();
        http.Response.Cookies.Append("ssid1", session.Id, new CookieOptions { Path = "/", HttpOnly = true });
        http.Response.Cookies.Append("random", RandomNumberGenerator.GetInt32(1000, 10000).ToString(CultureInfo.InvariantCulture), new CookieOptions { Path = "/" });
    }
    return Results.Redirect(session.Account == null ? "/login" : "/member/index");
});

app.MapGet("/login", (HttpContext http) =>
{
    if (state.Find(SessionId(http)) == null) return Results.Redirect("/");
    string error = http.Request.Query["e"].FirstOrDefault() ?? "";
    return Page("登录", (error.Length > 0 ? "<p class=\"error\">错误代码 " + PlatformState.Html(error) + "</p>" : "") +
        "<form method=\"post\" action=\"/login\"><input type=\"hidden\" name=\"type\" value=\"1\">" +
        "<input type=\"text\" name=\"account\"><input type=\"password\" name=\"password\">" +
        "<input type=\"text\" name=\"code\"><img src=\"/code?_=0\"><button type=\"submit\">登录</button></form>");
});

// The captcha belongs to the session of the ssid1 cookie; a new image replaces the old code.
app.MapGet("/code", (HttpContext http) =>
{
    Session? session = state.Find(SessionId(http));
    if (session == null)
    {
        session = state.NewSession();
        http.Response.Cookies.Append("ssid1", session.Id, new CookieOptions { Path = "/", HttpOnly = true });
    }
    string code = CaptchaImage.NewCode();
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    lock (state.Gate) { session.CaptchaCode = code; session.CaptchaToken = token; }
    http.Response.Cookies.Append(CaptchaCookieName(session), token, new CookieOptions { Path = "/" });
    http.Response.Headers.CacheControl = "no-store";
    return Results.Bytes(CaptchaImage.Draw(code), "image/png");
});

// Login answers with a redirect: back to /login?e=N on failure (1 session, 3 captcha, 4 account
// or password), on to the agreement page on success.
app.MapPost("/login", async (HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    Session? session = state.Find(SessionId(http));
    if (session == null || form["type"] != "1") return Results.Redirect("/login?e=1");
    bool captchaCookie = http.Request.Cookies[CaptchaCookieName(session)] is string token && token == session.CaptchaToken;
    if (!state.TakeCaptcha(session, form["code"].ToString()) || !captchaCookie) return Results.Redirect("/login?e=3");
    lock (state.Gate)
    {
        if (!state.Accounts.TryGetValue(form["account"].ToString(), out Account? account) || account.Password != form["password"]) return Results.Redirect("/login?e=4");
        session.Account = account.Name;
    }
    return Results.Redirect("/member/agreement");
});

// Member pages: a lost or expired session is sent to /login.
app.MapGet("/member/agreement", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/login");
    return Page("用户协议", "<div class=\"agreement\"><p>会员账号：<b>" + PlatformState.Html(account.Name) + "</b></p><p>请阅读并同意用户协议后进入游戏。</p><a href=\"/member/index\">同意</a></div>");
});

app.MapGet("/member/index", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/login");
    string current = http.Request.Query["lottery"].FirstOrDefault() is string l && lotteries.ContainsKey(l) ? l : lotteries.Keys.First();
    decimal balance, unsettled;
    lock (state.Gate) { balance = account.Balance; unsettled = state.Pending(account).Sum(b => b.Amount); }
    return Page("会员中心", "<table class=\"info\"><tr><th>会员账号</th><td>" + PlatformState.Html(account.Name) + "</td></tr>" +
        "<tr><th>快开彩额度</th><td>" + PlatformState.Money(balance) + "</td></tr>" +
        "<tr><th>未结算金额</th><td>" + PlatformState.Money(unsettled) + "</td></tr></table>" +
        LotteryMenu(current) +
        "<div class=\"draw\">当前彩种：" + lotteries[current] + " <span>" + PlatformState.CurrentIssue() + "期</span></div>");
});

// The account endpoint: one line per account kind, 0 being the quick lotteries.
app.MapGet("/member/accounts", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/login");
    lock (state.Gate)
        return Results.Json(new[] { new { type = 0, balance = account.Balance, betting = state.Pending(account).Sum(b => b.Amount), result = PlatformState.Profit(state.SettledToday(account)) } });
});

// Bet lists: open bets, or today's settled bets with ?settled=true, each with its 28-digit
// order number and a labelled total of the stakes.
app.MapGet("/member/bets", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/login");
    bool settled = string.Equals(http.Request.Query["settled"], "true", StringComparison.OrdinalIgnoreCase);
    List<Bet> bets;
    lock (state.Gate) bets = settled ? state.SettledToday(account) : state.Pending(account);
    var rows = new StringBuilder();
    foreach (Bet bet in bets)
        rows.Append("<tr><td>").Append(bet.OrderNo).Append("</td><td>").Append(lotteries.GetValueOrDefault(bet.Lottery, bet.Lottery)).Append("</td><td>").Append(bet.Issue)
            .Append("</td><td>").Append(PlatformState.Html(bet.Content)).Append("</td><td>").Append(PlatformState.Money(bet.Amount)).Append("</td><td>").Append(bet.Payout.HasValue ? PlatformState.Money(bet.Payout.Value - bet.Amount) : "未结算").Append("</td></tr>");
    return Page(settled ? "已结注单" : "未结注单", "<table class=\"bets\"><tr><th>注单号</th><th>彩种</th><th>期号</th><th>内容</th><th>金额</th><th>结果</th></tr>" + rows +
        "</table><div class=\"total\">笔数：" + bets.Count + " 下注总额：" + PlatformState.Money(bets.Sum(b => b.Amount)) + "</div>");
});

// The open draw of a lottery and its odds, by the last word of a selection.
app.MapGet("/member/odds", (HttpContext http) =>
{
    if (state.SignedIn(SessionId(http)) == null) return Results.Redirect("/login");
    string lottery = http.Request.Query["lottery"].FirstOrDefault() ?? "";
    if (!lotteries.ContainsKey(lottery)) return Results.Json(new { message = "彩种不存在：" + lottery }, statusCode: 400);
    return Results.Json(new { lottery, drawNumber = PlatformState.CurrentIssue(), odds = PlatformState.OddsTable });
});

// Bets on one draw: JSON {lottery, drawNumber, bets:[{key, content, amount}]}. Each bet is taken
// or refused on its own; the answer gives each its order number and odds, or its reason, and the
// account after the bets.
app.MapPost("/member/bet", async (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/login");
    var request = await http.Request.ReadFromJsonAsync<BetRequest>();
    if (request == null || !lotteries.ContainsKey(request.lottery ?? "")) return Results.Json(new { message = "彩种不存在：" + request?.lottery }, statusCode: 400);
    var answers = new List<object>();
    foreach (BetLine line in request.bets ?? new List<BetLine>())
    {
        try
        {
            Bet bet = state.PlaceBet(account, request.lottery!, line.amount, request.drawNumber ?? "", line.content ?? "", line.key ?? "");
            answers.Add(new { line.key, accepted = true, id = bet.OrderNo, odds = bet.Odds, message = "" });
        }
        catch (InvalidOperationException ex) { answers.Add(new { line.key, accepted = false, id = "", odds = 0m, message = ex.Message }); }
    }
    lock (state.Gate)
        return Results.Json(new { bets = answers, account = new { balance = account.Balance, betting = state.Pending(account).Sum(b => b.Amount), result = PlatformState.Profit(state.SettledToday(account)) } });
});

// Today's settled bets, each with its payout and a settlement revision.
app.MapGet("/member/settlements", (HttpContext http) =>
{
    Account? account = state.SignedIn(SessionId(http));
    if (account == null) return Results.Redirect("/login");
    lock (state.Gate)
        return Results.Json(state.SettledToday(account).Select(b => new { id = b.OrderNo, key = b.Key, lottery = b.Lottery, drawNumber = b.Issue, content = b.Content, amount = b.Amount, odds = b.Odds, payout = b.Payout, settledAt = b.SettledAt!.Value.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), revision = b.Revision }));
});

Console.WriteLine("Upstream 138 stand-in on " + string.Join(", ", state.Ports.Select(p => "http://127.0.0.1:" + p)) + "; accounts: " + string.Join(", ", state.Accounts.Keys));
app.Run();

sealed record BetLine(string? key, string? content, decimal amount);
sealed record BetRequest(string? lottery, string? drawNumber, List<BetLine>? bets);
