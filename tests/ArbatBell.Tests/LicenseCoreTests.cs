/*
 * Unit tests of the offline parts of LicenseCore: key normalization and format checks, key
 * masking, refusal of a foreign signature, the license file round trip, the machine ID and the
 * expiry arithmetic.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using ArbatBell;
using Xunit;

namespace ArbatBell.Tests
{
    public class LicenseCoreTests
    {
        [Fact]
        public void KeyFormat()
        {
            // Normalization trims, upper-cases and turns spaces and underscores into dashes. A key
            // of the wrong length, or null, gives an empty string.
            Assert.Equal("ABEL-2345-6789-ABCD", LicenseCore.NormalizeKey(" abel 2345_6789 abcd"));
            Assert.Equal("", LicenseCore.NormalizeKey("ABEL-2345-6789-ABC"));
            Assert.Equal("", LicenseCore.NormalizeKey("ABEL-2345-6789-ABCDE"));
            Assert.Equal("", LicenseCore.NormalizeKey(null));

            Assert.True(LicenseCore.LooksLikeKey("abel-2345-6789-abcd"));
            // NormalizeKey only fixes the shape, so it accepts this key, while LooksLikeKey below
            // still rejects keys ending in I, O, 0 or 1.
            Assert.Equal("ABEL-2345-6789-ABC0", LicenseCore.NormalizeKey("ABEL-2345-6789-ABC0"));
            foreach (var bad in new[] { "ABEL-2345-6789-ABCI", "ABEL-2345-6789-ABCO", "ABEL-2345-6789-ABC0", "ABEL-2345-6789-ABC1", "ABEL" })
                Assert.False(LicenseCore.LooksLikeKey(bad));

            // The third group is hidden, and a shorter key is returned unchanged.
            Assert.Equal("ABEL-2345-****-ABCD", new LicenseInfo { Key = "ABEL-2345-6789-ABCD" }.MaskedKey);
            Assert.Equal("ABEL-2345", new LicenseInfo { Key = "ABEL-2345" }.MaskedKey);
        }

        // Ключа подписи для этого продукта нет, поэтому проверка доходит только до отказа.
        [Fact]
        public void ForeignSignatureIsRefused()
        {
            string payload = "ArbatBell|ABEL-2345-6789-ABCD|" + LicenseCore.MachineId() + "|2026-01-01|2099-12-31";
            Assert.False(LicenseCore.VerifySign(payload, "not base64!"));
            // Well-formed base64 with the wrong content must also fail, and Parse returns null
            // whenever the signature or the payload is unusable.
            Assert.False(LicenseCore.VerifySign(payload, Convert.ToBase64String(new byte[256])));
            Assert.Null(LicenseCore.Parse(payload, Convert.ToBase64String(new byte[256])));
            Assert.Null(LicenseCore.Parse(payload, ""));
            Assert.Null(LicenseCore.Parse("", "AAAA"));
        }

        [Fact]
        public void LicenseFile()
        {
            // Save must create this unique folder, since nothing else in the test does.
            string dir = Path.Combine(Path.GetTempPath(), "arbatbell_lic_" + Guid.NewGuid().ToString("N"));
            string path = Path.Combine(dir, LicenseCore.FileName);
            try
            {
                Assert.Null(LicenseCore.Load(dir));
                LicenseCore.Save(dir, new LicenseInfo { Payload = "ArbatBell|K|M|2026-01-01|2026-12-31", Sign = "AAAA" });
                Assert.Equal(new[] { "ArbatBell|K|M|2026-01-01|2026-12-31", "AAAA" }, File.ReadAllLines(path));
                // The file is written as two lines, but Load still returns null because the
                // placeholder signature does not verify. A payload-only file is rejected too.
                Assert.Null(LicenseCore.Load(dir));
                File.WriteAllText(path, "ArbatBell|K|M|2026-01-01|2026-12-31");
                Assert.Null(LicenseCore.Load(dir));
                LicenseCore.Delete(dir);
                Assert.False(File.Exists(path));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void MachineIdIsStable()
        {
            string id = LicenseCore.MachineId();
            Assert.Matches(new Regex("^[0-9A-F]{40}$"), id);
            Assert.Equal(id, LicenseCore.MachineId());
        }

        [Fact]
        public void ExpiryCountsTheEndDay()
        {
            // The end day still counts as valid with zero days left. After expiry DaysLeft stays
            // at zero, and hours are ignored, so 3 days plus 20 hours gives 3.
            var today = new LicenseInfo { Expires = DateTime.Today };
            Assert.False(today.Expired);
            Assert.Equal(0, today.DaysLeft);
            var yesterday = new LicenseInfo { Expires = DateTime.Today.AddDays(-1) };
            Assert.True(yesterday.Expired);
            Assert.Equal(0, yesterday.DaysLeft);
            Assert.Equal(3, new LicenseInfo { Expires = DateTime.Today.AddDays(3).AddHours(20) }.DaysLeft);
        }
    }
}
