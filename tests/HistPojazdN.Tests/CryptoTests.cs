using Xunit;

namespace HistPojazdN.Tests
{
    public class CryptoTests
    {
        [Fact]
        public void PayloadRoundTripsAsUppercaseHex()
        {
            var tools = new TToolsCrypto("key");
            const string payload = "WA 1234|WVWZZZ1JZXW000001|2001-02-03";

            Assert.Equal(payload, tools.fncDecryptString(tools.fncEncryptString(payload)));
            // 'a' ^ 'k' is 0x0A: two digits a byte, uppercase.
            Assert.Equal("0A", tools.fncEncryptString("a"));
            // An odd-length input drops its last digit.
            Assert.Equal("a", tools.fncDecryptString("0A1"));
        }
    }
}
