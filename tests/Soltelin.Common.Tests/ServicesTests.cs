/*
 * Checks four services in isolation: code generation and reversal, UTC formatting in a time zone,
 * signed token creation and validation, and configuration persisted to a file. Each test builds
 * its service directly from Options.Create or a plain options object, with no host or container,
 * so a failure points at the service itself.
 */
using System.Security.Claims;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.Data;
using RadZen.Common.Configuration.OptionModels;
using Soltelin.Common.Services.Code;
using Soltelin.Common.Services.OptionModels;
using Soltelin.Common.Services.SecureToken;
using Soltelin.Common.Services.Services.DateTimeFormattingService;
using Xunit;

namespace Soltelin.Common.Tests
{
    public class ServicesTests
    {
        [Theory]
        [InlineData(new long[] { 1234, 7 }, new[] { 4, 2 }, 5)]
        [InlineData(new long[] { 0, 1336335 }, new[] { 1, 4 }, null)]
        public void CodeRoundTrips(long[] values, int[] lengths, int? offset)
        {
            var service = new CodeService();
            // Each value goes into the number of characters given by the matching entry of
            // lengths; the second row includes a zero value and passes no offset. Degenerate
            // receives the code lowercased, so decoding must not depend on case.
            var code = service.Generate(values, lengths, 4, offset);
            Assert.Equal(values, service.Degenerate(lengths, code.ToLower()));
        }

        [Fact]
        public void CodeRefusesValueTooLargeForLength()
        {
            // 1156 (34 × 34) with a length of 2 is expected to throw.
            Assert.ThrowsAny<Exception>(() => new CodeService().Generate(new long[] { 34 * 34 }, new[] { 2 }));
        }

        [Theory]
        [InlineData("Australia/Sydney", "2024-01-15 23:00")]
        [InlineData("AUS Eastern Standard Time", "2024-01-15 23:00")]
        [InlineData(null, "2024-01-15 12:00")]
        public void FormatsUtcInZone(string zone, string expected)
        {
            var service = new DateTimeFormattingService(Options.Create(new DateTimeFormattingOptions()));
            // 12:00 UTC on 15 January falls in Sydney daylight saving time (UTC+11), giving 23:00.
            // The IANA and Windows ids must agree, and a null zone leaves the time in UTC.
            var utc = new DateTime(2024, 1, 15, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(expected, service.FormatUtcDateTimeForCsv(utc, zone));
            Assert.Equal(expected, service.FormatTicksForCsv(utc.Ticks, zone));
            // Zero ticks and a null DateTime are both expected to format as an empty string.
            Assert.Equal(string.Empty, service.FormatTicks(0, zone));
            Assert.Equal(string.Empty, service.FormatUtcDateTime(null, zone));
        }

        /// <summary>
        /// The passphrase is longer than 32 bytes, and issuer and audience stay the same unless a
        /// test overrides them.
        /// </summary>
        private static SecureTokenOptions TokenOptions(int lifetime = 60) =>
            new SecureTokenOptions { Passphrase = "a passphrase of at least thirty-two bytes", Issuer = "iss", Audience = "aud", Lifetime = lifetime };

        [Fact]
        public void SecureTokenRoundTrips()
        {
            var service = new SecureTokenService(TokenOptions());
            var token = service.CreateToken(new List<Claim> { new Claim("path", "a/b.dcm") }).Token;
            Assert.NotNull(service.ValidateToken(token));
            // ReadToken returns the requested claims by name; asking for a claim the token doesn't
            // carry throws.
            Assert.Equal("a/b.dcm", service.ReadToken(token, new[] { "path" })["path"]);
            Assert.ThrowsAny<Exception>(() => service.ReadToken(token, new[] { "other" }));
        }

        [Theory]
        [InlineData("another passphrase of at least thirty-two bytes", "iss", "aud", 0)]
        [InlineData(null, "other", "aud", 0)]
        [InlineData(null, "iss", "other", 0)]
        [InlineData(null, "iss", "aud", 1100)]
        public void SecureTokenRefused(string passphrase, string issuer, string audience, int waitMs)
        {
            // Tokens are made with Lifetime 1, and each row changes exactly one thing from the
            // valid setup: the passphrase, the issuer, the audience or the time waited.
            var token = new SecureTokenService(TokenOptions(1)).CreateToken(new List<Claim>()).Token;
            // After the 1100 ms wait the token is expected to have outlived its lifetime of 1; the
            // other rows wait 0 and stay within it.
            Thread.Sleep(waitMs);
            var options = TokenOptions();
            options.Passphrase = passphrase ?? options.Passphrase;
            options.Issuer = issuer;
            options.Audience = audience;
            Assert.ThrowsAny<SecurityTokenException>(() => new SecureTokenService(options).ValidateToken(token));
        }

        public class SampleConfig : ConfigurationData
        {
            public string Host { get; set; }
            /// <summary>
            /// 104 is the value ResetConfig must restore, which tells a reset record apart from the
            /// saved Port of 1 or 2.
            /// </summary>
            public int Port { get; set; } = 104;
        }

        [Fact]
        public void ConfigurationSavedIsReadByNewInstance()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // Each call builds a new service on the same database file, so the test checks what a
            // separate instance reads rather than one instance's own state.
            ConfigurationService NewService() => new ConfigurationService(NullLogger<ConfigurationService>.Instance,
                Options.Create(new ConfigurationServiceOptions { ConnectionString = $"Filename={Path.Combine(dir, "config.db")};" }));
            try
            {
                var first = NewService();
                first.SaveConfig(new SampleConfig { Host = "a", Port = 1 });
                // The second save replaces the first instead of adding a record, as the later read
                // of ("b", 2) shows.
                first.SaveConfig(new SampleConfig { Host = "b", Port = 2 });
                var read = NewService().GetConfig<SampleConfig>();
                Assert.Equal(("b", 2), (read.Host, read.Port));
                NewService().ResetConfig<SampleConfig>();
                // After the reset, a new instance reads Port as 104; Host is not checked.
                Assert.Equal(104, NewService().GetConfig<SampleConfig>().Port);
            }
            finally
            {
                // The temporary directory and its database file are removed even when an assertion
                // fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
