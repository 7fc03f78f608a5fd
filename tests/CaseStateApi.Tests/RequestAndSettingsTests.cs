/*
 * Tests the request check, the map key builder and the integer and string settings read from
 * environment variables. Settings are changed in the process environment, so SettingsTests joins
 * the Environment collection and never runs alongside the translation tests, which connect through
 * one of those variables.
 */
using System;
using Microsoft.AspNetCore.Http;
using Quadavan.CaseStateApi.Utils;
using Quadavan.CaseStateApi.Validator;
using Xunit;

namespace Quadavan.CaseStateApi.Tests
{
    public class ValidatorTests
    {
        [Theory]
        [InlineData("c1", "")]
        [InlineData(null, "Missing required input HTTP header X-Client-ID")]
        [InlineData("", "Missing required input HTTP header X-Client-ID")]
        public void ValidateDataNeedsClientIdHeader(string clientId, string expected)
        {
            var request = new DefaultHttpContext().Request;
            if (clientId != null)
                request.Headers["X-Client-ID"] = clientId;
            Assert.Equal(expected, CaseStateCommonValidator.ValidateData(request));
        }
    }

    public class ComposeMapKeyTests
    {
        [Fact]
        public void PartsAreTrimmedAndJoinedOrRefused()
        {
            // Parts are trimmed, empty ones are dropped and the rest are joined with a colon; one
            // part, or a null argument list, yields null.
            Assert.Equal("A:B", CaseStateApiUtils.ComposeMapKey(" A ", "B "));
            Assert.Equal("B", CaseStateApiUtils.ComposeMapKey("", "B"));
            Assert.Null(CaseStateApiUtils.ComposeMapKey("A"));
            Assert.Null(CaseStateApiUtils.ComposeMapKey(null));
        }
    }

    [Collection("Environment")]
    public class SettingsTests
    {
        [Fact]
        public void IntegerSettingsFallBackToTheirDefaults()
        {
            Check("SQLDB_CONNECTION_TIMEOUT", 60, CaseStateApiUtils.GetSqlDbConnectionTimeout);
            Check("STATS_CACHE_TTL", 3600, CaseStateApiUtils.GetStatsCacheTTL);
            Check("TRANSLATION_CACHE_TTL", 7776000, CaseStateApiUtils.GetTranslationCacheTTL);
        }

        private static void Check(string name, int defaultValue, Func<int> getter)
        {
            // Unset and unparsable values both give the default, 42 is taken as is, and the
            // variable is left unset afterwards.
            Environment.SetEnvironmentVariable(name, null);
            Assert.Equal(defaultValue, getter());
            Environment.SetEnvironmentVariable(name, "42");
            Assert.Equal(42, getter());
            Environment.SetEnvironmentVariable(name, "4x");
            Assert.Equal(defaultValue, getter());
            Environment.SetEnvironmentVariable(name, null);
        }

        [Fact]
        public void ConnectionStringIsReadFromTheProcess()
        {
            var before = Environment.GetEnvironmentVariable("SQLDB_CONNECTION_STRING");
            Environment.SetEnvironmentVariable("SQLDB_CONNECTION_STRING", "Server=here");
            Assert.Equal("Server=here", CaseStateApiUtils.GetSqlDbConnectionString());
            // Puts back the value the fixture set, which the translation tests still connect with.
            Environment.SetEnvironmentVariable("SQLDB_CONNECTION_STRING", before);
        }
    }
}
