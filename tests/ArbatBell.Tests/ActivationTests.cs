/*
 * Tests of activation requests: an ill-formed key is refused before anything is sent, and a
 * refusal from the server comes back as a result, not as a network error.
 */
using ArbatBell;
using Xunit;

namespace ArbatBell.Tests
{
    // Нужна заглушка сервера активации (её запускает test.sh).
    public class ActivationTests
    {
        [Fact]
        public void IllFormedKeyIsRefusedLocally()
        {
            ApiResult r = LicenseCore.Activate("ABEL-2345-6789-ABC1", "1.0");
            Assert.Equal("bad_key", r.Status);
            Assert.Equal("Ключ введён неверно. Он выглядит так: ABEL-XXXX-XXXX-XXXX", r.Message);
            Assert.False(r.NetworkError);
        }

        [Fact]
        public void ServerRefusalComesBack()
        {
            // The lowercase, space-separated key must arrive normalized, because the stub server
            // quotes the key and the product back in its message.
            foreach (ApiResult r in new[] { LicenseCore.Activate("abel 2345 6789 abcd", "1.0"), LicenseCore.Check("ABEL-2345-6789-ABCD", "1.0") })
            {
                Assert.Equal("invalid_key", r.Status);
                Assert.Equal("Ключ ABEL-2345-6789-ABCD для ArbatBell не найден на сервере активации.", r.Message);
                Assert.Null(r.License);
                Assert.False(r.NetworkError);
            }
        }
    }
}
