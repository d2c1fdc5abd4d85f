// Stand-in piece shared by stubs/Upstream138 and stubs/Upstream166: the accounts, bets and login
// sessions an upstream lottery platform keeps, held in memory and changed by the requests.
using System.Globalization;
using System.Security.Cryptography;

namespace UpstreamStandIn;

sealed class Account
{
    public string Name = "", Password = "", MfaSecret = "";
    public decimal Balance;
    public readonly List<Bet> Bets = new();
}

sealed class Bet
{
    public string OrderNo = "", Lottery = "", Issue = "", Content = "", Key = "";
    public decimal Amount, Odds;
    public DateTime PlacedAt;
    public decimal? Payout;
    public DateTime? SettledAt;
    public long Revision;
}

sealed class Session
{
    public string Id = "", CaptchaCode = "", CaptchaToken = "";
    public string? Account;
    public DateTime LastSeen = DateTime.UtcNow;
}

sealed class PlatformState
{
    public readonly object Gate = new();
    public readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, string> Lotteries;
    public TimeSpan SessionIdle = TimeSpan.FromMinutes(30);
    public readonly List<int> Ports = new();
    // Ports closed by /__admin/ports/close: every connection to them is dropped, as by a server that went down.
    public readonly HashSet<int> ClosedPorts = new();
    long orderSequence, settleSequence;

    public PlatformState(Dictionary<string, string> lotteries, string[] args, string defaultAccount)
    {
        Lotteries = lotteries;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--account" && i + 1 < args.Length) AddAccount(args[++i]);
            else if (args[i] == "--session-minutes" && i + 1 < args.Length) SessionIdle = TimeSpan.FromMinutes(double.Parse(args[++i], CultureInfo.InvariantCulture));
            else Ports.Add(int.Parse(args[i], CultureInfo.InvariantCulture));
        }
        if (Ports.Count == 0) throw new ArgumentException("usage: PORT [PORT...] [--account name:password:balance[:mfa-secret]] [--session-minutes N]");
        if (Accounts.Count == 0) AddAccount(defaultAccount);
    }

    // "name:password:balance[:mfa-secret]"
    public Account AddAccount(string spec)
    {
        string[] parts = spec.Split(':');
        var account = new Account { Name = parts[0], Password = parts.Length > 1 ? parts[1] : "", Balance = parts.Length > 2 ? decimal.Parse(parts[2], CultureInfo.InvariantCulture) : 0m, MfaSecret = parts.Length > 3 ? parts[3] : "" };
        lock (Gate) Accounts[account.Name] = account;
        return account;
    }

    public Session NewSession()
    {
        var session = new Session { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
        lock (Gate) Sessions[session.Id] = session;
        return session;
    }

    // A session idle longer than SessionIdle is gone, as if it had never existed.
    public Session? Find(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        lock (Gate)
        {
            if (!Sessions.TryGetValue(id, out Session? session)) return null;
            if (DateTime.UtcNow - session.LastSeen > SessionIdle) { Sessions.Remove(id); return null; }
            session.LastSeen = DateTime.UtcNow;
            return session;
        }
    }

    public Account? SignedIn(string? sessionId)
    {
        Session? session = Find(sessionId);
        lock (Gate) return session?.Account != null && Accounts.TryGetValue(session.Account, out Account? account) ? account : null;
    }

    // Checks and consumes the captcha of the session: every code is good for one attempt.
    public bool TakeCaptcha(Session session, string code, bool keep = false)
    {
        lock (Gate)
        {
            bool ok = session.CaptchaCode.Length > 0 && string.Equals(session.CaptchaCode, (code ?? "").Trim(), StringComparison.Ordinal);
            if (!keep || !ok) session.CaptchaCode = "";
            return ok;
        }
    }

    public int DropSessions(string? account)
    {
        lock (Gate)
        {
            var ids = Sessions.Values.Where(s => account == null || string.Equals(s.Account, account, StringComparison.OrdinalIgnoreCase)).Select(s => s.Id).ToList();
            foreach (string id in ids) Sessions.Remove(id);
            return ids.Count;
        }
    }

    public static DateTime BeijingNow => DateTime.UtcNow.AddHours(8);
    public static string Today => BeijingNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    public static string DayOf(DateTime utc) => utc.AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // One draw every five minutes: 20261215 + slot of the day, e.g. "20261215137".
    public static string CurrentIssue() => BeijingNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ((int)(BeijingNow.TimeOfDay.TotalMinutes / 5) + 1).ToString("D3", CultureInfo.InvariantCulture);

    // A bet on the open draw. With a key (the client's idempotency key) a second bet with the same
    // key is refused; with an issue other than the open draw the market is closed or not yet open.
    public Bet PlaceBet(Account account, string lottery, decimal amount, string? issue = null, string content = "", string key = "")
    {
        lock (Gate)
        {
            string open = CurrentIssue();
            if (!string.IsNullOrEmpty(issue) && string.CompareOrdinal(issue, open) < 0) throw new InvalidOperationException("第" + issue + "期现已关盘");
            if (!string.IsNullOrEmpty(issue) && string.CompareOrdinal(issue, open) > 0) throw new InvalidOperationException("第" + issue + "期当前尚未开盘");
            decimal? odds = content.Length == 0 ? 0m : OddsOf(content);
            if (odds == null) throw new InvalidOperationException("玩法不存在：" + content);
            if (key.Length > 0 && account.Bets.Any(b => b.Key == key)) throw new InvalidOperationException("重复注单，已拒绝");
            if (amount <= 0 || amount > account.Balance) throw new InvalidOperationException("余额不足或金额无效");
            account.Balance -= amount;
            var bet = new Bet { OrderNo = BeijingNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (++orderSequence).ToString("D14", CultureInfo.InvariantCulture), Lottery = lottery, Issue = open, Content = content, Key = key, Odds = odds.Value, Amount = amount, PlacedAt = DateTime.UtcNow };
            account.Bets.Add(bet);
            return bet;
        }
    }

    // The odds of a selection go by its last word: a two-sided pick (大 小 单 双 龙 虎) pays 1.98,
    // a number from 0 to 27 pays 9.9; anything else is no play of the platform.
    public static readonly Dictionary<string, decimal> OddsTable = new[] { "大", "小", "单", "双", "龙", "虎" }.Select(k => new KeyValuePair<string, decimal>(k, 1.98m))
        .Concat(Enumerable.Range(0, 28).Select(n => new KeyValuePair<string, decimal>(n.ToString(CultureInfo.InvariantCulture), 9.9m))).ToDictionary(p => p.Key, p => p.Value);
    public static decimal? OddsOf(string content)
    {
        string last = content.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
        return OddsTable.TryGetValue(last.TrimStart('0').Length == 0 ? "0" : last.TrimStart('0'), out decimal odds) ? odds : null;
    }

    // Settles every open bet of the account: a win pays the stake times the bet's odds (or the
    // given odds for a bet without its own), a loss pays 0.
    public int Settle(Account account, bool win, decimal odds)
    {
        lock (Gate)
        {
            var open = account.Bets.Where(b => b.Payout == null).ToList();
            foreach (Bet bet in open) Close(account, bet, win ? (bet.Odds > 0 ? bet.Odds : odds) : 0m);
            return open.Count;
        }
    }

    // The draw of a lottery: every open bet on it (on the given issue, or on any) settles, won
    // when its selection is one of the winners.
    public int Draw(string lottery, string? issue, ICollection<string> winners)
    {
        lock (Gate)
        {
            int count = 0;
            foreach (Account account in Accounts.Values)
                foreach (Bet bet in account.Bets.Where(b => b.Payout == null && b.Lottery == lottery && (string.IsNullOrEmpty(issue) || b.Issue == issue)).ToList())
                {
                    Close(account, bet, winners.Contains(bet.Content.Trim()) ? (bet.Odds > 0 ? bet.Odds : 1.98m) : 0m);
                    count++;
                }
            return count;
        }
    }

    void Close(Account account, Bet bet, decimal odds)
    {
        bet.Payout = Math.Round(bet.Amount * odds, 2);
        bet.SettledAt = DateTime.UtcNow;
        bet.Revision = ++settleSequence;
        account.Balance += bet.Payout.Value;
    }

    public List<Bet> Pending(Account account) { lock (Gate) return account.Bets.Where(b => b.Payout == null).ToList(); }
    public List<Bet> SettledToday(Account account) { lock (Gate) return account.Bets.Where(b => b.Payout != null && DayOf(b.SettledAt!.Value) == Today).ToList(); }
    public static decimal Profit(IEnumerable<Bet> settled) => settled.Sum(b => b.Payout!.Value - b.Amount);

    public static string Money(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);
    public static string Html(string value) => System.Net.WebUtility.HtmlEncode(value);
}
