using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using RalvaFen;
using Xunit;

namespace RalvaFen.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection run one after another, so tests that share environment
    /// files do not overlap.
    /// </summary>
    [Collection("env")]
    public class AiTests
    {
        [Fact]
        public void AnalyzeSendsReportGoalAndTokenAndReturnsTheAnalysis()
        {
            // The stub gives the same reply for any path and records each request's body and
            // token.
            using (var ai = new StubServer((path, body) => new { analysis = "DNS da svuotare", repair_actions = new[] { "DNS_FLUSH" } }))
            {
                var result = AiRepairAgent.Analyze("ipconfig: timeout DNS", "trova il guasto", ai.Url + "/ai", "token-collaudo");
                Assert.Equal("DNS da svuotare", result["analysis"]);
                var seen = ai.Seen.Single();
                Assert.Equal("ipconfig: timeout DNS", seen.Body["report"]);
                Assert.Equal("trova il guasto", seen.Body["goal"]);
                Assert.Equal("token-collaudo", seen.Token);
            }
        }

        /// <summary>
        /// Each row breaks one input rule and keeps the others valid: the URL, a blank token, or a
        /// report one character too long.
        /// </summary>
        [Theory]
        [InlineData("http://ai.renverio.example/analyze", "t", 10)]
        [InlineData("http://127.0.0.1:9/ai", " ", 10)]
        [InlineData("http://127.0.0.1:9/ai", "t", 150001)]
        public void AnalyzeRefusesBeforeSending(string url, string token, int reportLength)
        {
            Assert.Throws<InvalidOperationException>(() => AiRepairAgent.Analyze(new string('x', reportLength), "g", url, token));
        }

        [Fact]
        public void ManualRepairRefusesABadRunId()
        {
            Assert.Throws<ArgumentException>(() => UnattendedAgent.RunManual("DNS_FLUSH", "2024-01-01"));
        }

        [Fact]
        public void EmbeddedRepairScriptMatchesItsPinnedHash()
        {
            string script = (string)Priv.Call(typeof(UnattendedAgent), "ExtractRepairScript");
            try
            {
                // The hash is compared as lowercase hex without dashes. The extracted file is
                // deleted even when the assertion fails.
                using (var sha = SHA256.Create())
                    Assert.Equal(typeof(UnattendedAgent).GetField("ScriptSha", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetRawConstantValue(),
                        BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(script))).Replace("-", "").ToLowerInvariant());
            }
            finally { File.Delete(script); }
        }

        [Fact]
        public void PlanDescriptionNamesEachAction()
        {
            // Action codes match regardless of case. Lines are joined by CRLF, with no trailing
            // newline.
            Assert.Equal("- Svuota la cache DNS\r\n- Ripara file di sistema con SFC", AiRepairAgent.PlanDescription(new[] { "dns_flush", "SFC_SCANNOW" }));
        }
    }
}
