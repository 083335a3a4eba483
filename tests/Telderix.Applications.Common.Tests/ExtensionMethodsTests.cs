/*
 * Fixes the behaviour of the library's extension methods with set inputs. The tests cover string
 * trimming, character conversion, counting, escaping and casing, then date and TimeSpan formats,
 * plain and regex filters, bit setting, and the remote end point of a connected TcpClient.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class ExtensionMethodsTests
    {
        [Fact]
        public void StringHelpersTrimConvertCountAndEscape()
        {
            // With a limit of 10, the text is cut after "hello big" at the last space that fits.
            // Without a space it is cut at the limit itself, and a limit of 0 leaves the text
            // whole.
            Assert.Equal("hello big", "hello big world".TrimToLastWord(10));
            Assert.Equal("abcdefgh", "abcdefghij".TrimToLastWord(8));
            Assert.Equal("short", "short".TrimToLastWord(0));
            // Accents are dropped and the inverted mark becomes "!"; the pound sign and the tab
            // survive, and control character 1 is removed.
            Assert.Equal("Cafe!", "Caf\u00e9\u00a1".UTF8ToASCII());
            Assert.Equal("a\u00a3\tb", "a\u00a3\u0001\tb".UTF8ToASCII());
            // 0x82 and 0x8E become e and A, 0xAE and 0xAF become < and >, and the tab is dropped;
            // passing false also drops CR and LF.
            Assert.Equal("eA<>\r\n", "\u0082\u008e\u00ae\u00af\t\r\n".ConvertToStandardAscii());
            Assert.Equal("eA", "\u0082\u008e\r\n".ConvertToStandardAscii(false));
            Assert.Equal(3, "a,b,c,d".Occurs(','));
            Assert.Equal("&lt;a&gt; &amp; &quot;b&quot;", "<a> & \"b\"".Escape());
            // Punctuation and the lone & are not counted as words, giving 4.
            Assert.Equal(4, "One. Two?  Three & four".WordCount());
            Assert.True("no digits here!".IsAlphabetic());
            Assert.False("r2d2".IsAlphabetic());
            Assert.Equal("Hello World", "hello world".ToTitleCase());
            Assert.Equal("example.com", new Uri("http://www.example.com/x").DomainName());
        }

        [Fact]
        public void DateAndIntervalFormats()
        {
            var date = new DateTime(2026, 3, 4, 5, 6, 7);
            Assert.Equal("2026-03-04 05:06:07", date.ToBlmDateFormat());
            Assert.Equal("04-03-2026 05:06:07", date.ToRtdDateTimeFormat());
            Assert.Equal("04-03-2026", date.ToRtdDateFormat());
            Assert.Equal("2026-03-04T05:06:07", date.ToISO8601DateTimeString());
            // Zero minutes are left out, but zero milliseconds are still written.
            Assert.Equal("1 day, 2 hours, 5 seconds, 0 milliseconds", new TimeSpan(1, 2, 0, 5).ToLongString());
            Assert.Equal("3 days, 1 hour, 2 minutes, 1 second, 1 millisecond", new TimeSpan(3, 1, 2, 1, 1).ToLongString());
            // A negative span is written as 0 milliseconds.
            Assert.Equal("0 milliseconds", TimeSpan.FromSeconds(-5).ToLongString());
        }

        [Fact]
        public void FiltersAndBits()
        {
            Assert.True("anything".MatchesFilter(new[] { " ", "*" }));
            // Entries match the end of the text in any case by default; passing false makes the
            // match case-sensitive, so "pdf" misses "PDF".
            Assert.True("www.Example.COM".MatchesFilter(new[] { ".com" }));
            Assert.True("Report.PDF".MatchesFilter(new[] { "xml", "pdf" }));
            Assert.False("Report.PDF".MatchesFilter(new[] { "pdf" }, false));
            Assert.True("Report.PDF".MatchesRegExFilter(new[] { @"\.pdf$" }));
            Assert.False("Report.PDF".MatchesRegExFilter(new[] { @"\.pdf$" }, false));
            // An invalid pattern such as "(" gives false instead of throwing.
            Assert.False("Report.PDF".MatchesRegExFilter(new[] { "(" }));

            // The bit index counts from zero: setting bit 2 on 1 gives 5 (binary 101), and
            // clearing it on 5 gives 1 again; index 33 throws.
            Assert.Equal(5, 1.SetBit(2, true));
            Assert.Equal(1, 5.SetBit(2, false));
            Assert.Throws<ArgumentException>(() => 0.SetBit(33, true));
        }

        [Fact]
        public void NetworkAddressIsTheRemoteEndPoint()
        {
            // Port 0 lets the system choose a free port, which is then read back from
            // LocalEndpoint.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            using (var client = new TcpClient("127.0.0.1", port))
            using (TcpClient accepted = listener.AcceptTcpClient())
            {
                // Each side reports its peer: the client sees the listener's port, while the
                // accepted side sees the client's ephemeral port, so only a pattern can be
                // matched.
                Assert.Equal("127.0.0.1:" + port, client.NetworkAddress());
                Assert.Matches(@"^127\.0\.0\.1:\d+$", accepted.NetworkAddress());
            }

            listener.Stop();
        }
    }
}
