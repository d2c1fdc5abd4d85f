/*
 * Checks MainForm's static text-reading helpers through the shared reflective Call: number
 * normalising, label lookup, address cleaning for logs, short failure texts, and a lottery catalog
 * read from page markup. The class sits in the main window collection, so it never runs alongside
 * the window tests.
 */
using System;
using System.Collections.Generic;
using PanAssistantDesktop;
using Xunit;

namespace PanAssistant.Tests
{
    /// <summary>The reading rules of the platforms' pages that the account box rests on.</summary>
    [Collection("main window")]
    public sealed class PageParsingTests
    {
        private static object Call(string name, params object[] arguments)
        {
            return MainWindowTests.Call(typeof(MainForm), name, arguments);
        }

        [Fact]
        public void NumbersAndLabelledValuesAreReadExactly()
        {
            // Thousands separators and trailing zeros are dropped. Blank text and a lone dash both
            // give the dash placeholder.
            Assert.Equal("1234.5", Call("NormalizeNumber", "1,234.50"));
            Assert.Equal("-", Call("NormalizeNumber", "  "));
            Assert.Equal("-", Call("NormalizeNumber", "-"));
            string[] accountLabels = { "会员账号", "账号" };
            // A label counts only as a whole word, so the agent's account is not taken for the member's.
            Assert.Equal("member01", Call("ExactLabeledValue", "代理账号：agent9 会员账号：member01", accountLabels, "[A-Za-z0-9._-]{2,40}"));
            // The only match for the short label sits inside a longer label, so nothing is found;
            // the result is an empty string, not null.
            Assert.Equal("", Call("ExactLabeledValue", "代理账号：agent9", new[] { "账号" }, "[A-Za-z0-9._-]{2,40}"));
            // The value has to end where the pattern ends, so 1200 followed by letters gives
            // nothing.
            Assert.Equal("", Call("ExactLabeledValue", "快开彩额度 1200abc", new[] { "快开彩额度" }, "-?[0-9,]+(?:\\.[0-9]+)?"));
        }

        [Fact]
        public void AddressesInLogsKeepNoQueryAndFailuresGetShortTexts()
        {
            // User info, query and fragment are removed. A bare host gets https and a trailing
            // slash.
            Assert.Equal("http://127.0.0.1:8138/member/index", Call("SafeEndpoint", "http://user:pw@127.0.0.1:8138/member/index?token=abc#x"));
            Assert.Equal("https://example.test/", Call("SafeEndpoint", "example.test"));
            // Failure texts are mapped by their leading word, and null gives the generic failure
            // text.
            Assert.Equal("超时", Call("ProbeFailureText", "timeout: the operation timed out"));
            Assert.Equal("HTTP 503", Call("ProbeFailureText", "http-503: Service Unavailable"));
            Assert.Equal("失败", Call("ProbeFailureText", (string)null));
        }

        [Fact]
        public void TheLotteryCatalogKeepsTheFirstCodeOfEachGame()
        {
            // Codes are read from both data-lottery and lottery attributes, with tags inside the
            // element ignored for the name. A later code for a name already seen does not replace
            // the first one.
            var catalog = (Dictionary<string, string>)Call("Extract138LotteryCatalog",
                "<li data-lottery=\"JND28WEB\">加拿大28</li><a href=\"#\" lottery=\"JSSC\"><b>极速赛车</b></a><li data-lottery=\"OTHER\">加拿大28</li>");
            Assert.Equal("JND28WEB", catalog["加拿大28"]);
            Assert.Equal("JSSC", catalog["极速赛车"]);
            Assert.Equal(2, catalog.Count);
        }
    }
}
