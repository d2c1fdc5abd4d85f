/*
 * Tests the upstream 166 statistics and route-session helpers against the servers of the shared
 * StandIns fixture, whose /__admin endpoints set balances, place and settle bets and drop
 * sessions. Each test logs in, shapes server state through those endpoints and then checks what
 * the production readers return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using PanAssistant.Services;
using Xunit;

namespace Upstream.Tests
{
    public sealed class UpstreamTests : IClassFixture<StandIns>, IDisposable
    {
        private readonly StandIns standIns;
        /// <summary>
        /// A fresh directory name per test instance, so a report stored by one test is never read
        /// back by another; Dispose removes it.
        /// </summary>
        private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "upstream-tests-" + Guid.NewGuid().ToString("N"));

        public UpstreamTests(StandIns standIns) { this.standIns = standIns; }

        public void Dispose() { if (Directory.Exists(dataDirectory)) Directory.Delete(dataDirectory, true); }

        private Account166Totals Refresh(string baseUrl, CookieContainer cookies, DateTime utcNow)
        {
            // The report day is the date at UTC+8, so 20:00 UTC on one day already counts as the
            // next day.
            string day = utcNow.AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return Account166Statistics.Refresh(dataDirectory, baseUrl, "alpha", day, utcNow,
                () => Upstream166Protocol.ReadQuery(baseUrl, cookies, "JND282", "QueryResult", new Dictionary<string, string> { { "lotteryType", "JND282" } }, "zsp"),
                () => Upstream166Protocol.ReadAccountReport(baseUrl, cookies, day),
                start => Upstream166Protocol.ReadPendingReport(baseUrl, cookies, start));
        }

        [Fact]
        public void Statistics166_AddReportPagesAndOpenBets_KeepLastReportWhenSessionIsLost()
        {
            string baseUrl = standIns.Base166[0];
            standIns.Admin(baseUrl, "/__admin/balance?account=alpha&balance=1000");
            CookieContainer cookies = standIns.Login(false, baseUrl);
            standIns.Admin(baseUrl, "/__admin/bet?account=alpha&lottery=JND282&amount=100");
            standIns.Admin(baseUrl, "/__admin/settle?account=alpha&win=true&odds=2");
            // 21 open bets fill more than one page of the pending report.
            for (int i = 0; i < 21; i++) standIns.Admin(baseUrl, "/__admin/bet?account=alpha&lottery=JND282&amount=2");
            DateTime readAt = DateTime.UtcNow;

            Account166Totals totals = Refresh(baseUrl, cookies, readAt);

            Assert.True(totals.Fresh);
            Assert.Equal(readAt, totals.ReportAt);
            // 1000 minus the 100 bet, plus 200 from the win at odds 2, minus 21 open bets of 2
            // (42) gives 1058; profit is 200 − 100, turnover 100 + 42, and count 1 + 21.
            Assert.Equal(1058m, totals.Balance);
            Assert.Equal(42m, totals.Unsettled);
            Assert.Equal(100m, totals.Profit);
            Assert.Equal(142m, totals.Turnover);
            Assert.Equal(22, totals.Count);

            // With the session dropped, the new 5 bet cannot be read, so the totals must be the
            // stored first report, marked not fresh and still dated readAt.
            standIns.Admin(baseUrl, "/__admin/sessions/drop?account=alpha");
            standIns.Admin(baseUrl, "/__admin/bet?account=alpha&lottery=JND282&amount=5");
            Account166Totals kept = Refresh(baseUrl, cookies, readAt.AddSeconds(5));

            Assert.False(kept.Fresh);
            Assert.Equal(readAt, kept.ReportAt);
            Assert.Equal(1058m, kept.Balance);
            Assert.Equal(22, kept.Count);
        }

        [Fact]
        public void Statistics166_WithoutSessionOrStoredReport_ReportNothing()
        {
            string baseUrl = standIns.Base166[1];
            Account166Totals totals = Refresh(baseUrl, new CookieContainer(), DateTime.UtcNow);

            // With no session and an empty data directory there is nothing to fall back on, so
            // every figure stays empty and ReportAt is MinValue.
            Assert.False(totals.Fresh);
            Assert.Equal(DateTime.MinValue, totals.ReportAt);
            Assert.Null(totals.Balance);
            Assert.Null(totals.Count);
            Assert.Throws<WebException>(() => Upstream166Protocol.ReadAccountReport(baseUrl, new CookieContainer(), "2026-01-01"));
        }

        [Theory]
        [InlineData(true, "/member/index")]
        [InlineData(false, "/Home/Index")]
        public void RouteSession_CarriesLoginToAnotherAddress_UntilTheSessionIsDropped(bool is138, string path)
        {
            string[] addresses = is138 ? standIns.Base138 : standIns.Base166;
            CookieContainer cookies = standIns.Login(is138, addresses[0]);

            // The other address of the server list, under another host name.
            string other = addresses[1].Replace("127.0.0.1", "localhost");

            CookieContainer candidate = UpstreamRouteSession.CopyForCandidate(addresses[0], other, cookies);
            string page = UpstreamRouteSession.ReadProtectedPage(other, path, candidate);

            Assert.Contains("会员账号", page);
            Assert.Contains("alpha", page);
            Assert.Equal(0, cookies.GetCookies(new Uri(other)).Count);

            standIns.Admin(addresses[0], "/__admin/sessions/drop?account=alpha");
            // Once the session is dropped on the first address, the copied cookies only reach a
            // page with a password field, the login form.
            Assert.Contains("type=\"password\"", UpstreamRouteSession.ReadProtectedPage(other, path, candidate));
        }

        [Theory]
        [InlineData("127.0.0.1:8080", "https://127.0.0.1:8080/")]
        [InlineData(" http://line.example:81/member/index?x=1 ", "http://line.example:81/")]
        [InlineData("", null)]
        [InlineData("http://", null)]
        public void RouteSession_Origin_KeepsSchemeAndAuthorityOnly(string server, string expected)
        {
            // A bare host gets https, surrounding spaces, path and query are dropped, and input
            // without a host throws InvalidOperationException.
            if (expected == null) Assert.Throws<InvalidOperationException>(() => UpstreamRouteSession.Origin(server));
            else Assert.Equal(expected, UpstreamRouteSession.Origin(server).AbsoluteUri);
        }
    }
}
