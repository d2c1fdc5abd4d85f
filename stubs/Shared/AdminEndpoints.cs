// Stand-in piece shared by stubs/Upstream138 and stubs/Upstream166: test and admin endpoints the
// desktop never calls (read a session's captcha, change a balance, drop sessions, add accounts,
// place and settle bets, draw a result, close and reopen one of the ports).
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace UpstreamStandIn;

static class AdminEndpoints
{
    public static void Map(WebApplication app, PlatformState state, string sessionCookie)
    {
        app.Use(async (http, next) =>
        {
            bool closed;
            lock (state.Gate) closed = state.ClosedPorts.Contains(http.Connection.LocalPort);
            if (closed) { http.Abort(); return; }
            await next(http);
        });
        app.MapPost("/__admin/ports/close", (int port) => { lock (state.Gate) state.ClosedPorts.Add(port); return Results.Text("closed"); });
        app.MapPost("/__admin/ports/open", (int port) => { lock (state.Gate) state.ClosedPorts.Remove(port); return Results.Text("open"); });
        // The session is named by ?session= or by the request's own session cookie.
        app.MapGet("/__admin/captcha", (HttpContext http) =>
        {
            Session? session = state.Find(http.Request.Query["session"].FirstOrDefault() ?? http.Request.Cookies[sessionCookie]);
            return session == null ? Results.NotFound("no session") : Results.Text(session.CaptchaCode);
        });
        app.MapPost("/__admin/balance", (string account, decimal balance) =>
        {
            lock (state.Gate)
            {
                if (!state.Accounts.TryGetValue(account, out Account? target)) return Results.NotFound("no account");
                target.Balance = balance;
                return Results.Text(balance.ToString(CultureInfo.InvariantCulture));
            }
        });
        app.MapPost("/__admin/sessions/drop", (string? account) => Results.Text(state.DropSessions(account).ToString(CultureInfo.InvariantCulture)));
        app.MapPost("/__admin/accounts", (string spec) => Results.Text(state.AddAccount(spec).Name));
        app.MapPost("/__admin/bet", (string account, string lottery, decimal amount) =>
        {
            Account? target;
            lock (state.Gate) state.Accounts.TryGetValue(account, out target);
            if (target == null) return Results.NotFound("no account");
            try { return Results.Text(state.PlaceBet(target, lottery, amount).OrderNo); }
            catch (InvalidOperationException ex) { return Results.BadRequest(ex.Message); }
        });
        app.MapPost("/__admin/settle", (string account, bool win, decimal? odds) =>
        {
            Account? target;
            lock (state.Gate) state.Accounts.TryGetValue(account, out target);
            return target == null ? Results.NotFound("no account") : Results.Text(state.Settle(target, win, odds ?? 1.98m).ToString(CultureInfo.InvariantCulture));
        });
        // The draw of a lottery's issue (every open issue when none is given): the winners are the
        // selections that won, separated by '|', e.g. "冠军 1|冠军 大".
        app.MapPost("/__admin/draw", (string lottery, string? issue, string? winners) =>
            Results.Text(state.Draw(lottery, issue, (winners ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).ToHashSet()).ToString(CultureInfo.InvariantCulture)));
    }

    public static WebApplication Build(PlatformState state)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(options => { foreach (int port in state.Ports) options.Listen(System.Net.IPAddress.Loopback, port); });
        builder.Logging.ClearProviders();
        // JSON keeps the C# names as written (State, Msg, Data), as the platforms send them.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        return builder.Build();
    }
}
