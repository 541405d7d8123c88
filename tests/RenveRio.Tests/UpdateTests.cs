using System;
using RalvaFen;
using Xunit;

namespace RalvaFen.Tests
{
    [Collection("env")]
    public class UpdateTests
    {
        const string Url = "https://release-files.example/RenveRio-Assistenza.exe";
        static readonly string Sha = new string('a', 60) + "09Ff";

        static RenveRioUpdates.Manifest Manifest()
        {
            return new RenveRioUpdates.Manifest { schema = 1, channel = "rc", available = true, version = "0.8.0.0", downloadUrl = Url, sha256 = Sha, signature = Convert.ToBase64String(new byte[384]) };
        }

        [Theory]
        [InlineData(Url, true)]
        [InlineData("https://release-feed.example/a/b.EXE", true)]
        [InlineData("http://release-files.example/RenveRio-Assistenza.exe", false)]
        [InlineData("https://release-files.example:8443/RenveRio-Assistenza.exe", false)]
        [InlineData("https://evil.example/RenveRio-Assistenza.exe", false)]
        [InlineData("https://release-files.example/RenveRio-Assistenza.exe?v=2", false)]
        [InlineData("https://u:p@release-files.example/RenveRio-Assistenza.exe", false)]
        [InlineData("https://release-files.example/setup.zip", false)]
        [InlineData("https://release-files.example/.exe", false)]
        public void DownloadAddressRule(string url, bool allowed)
        {
            Assert.Equal(allowed, Priv.Call(typeof(RenveRioUpdates), "AllowedDownload", url));
        }

        // Field checks (schema, channel, version, hash, address) cannot be told apart from the RSA check
        // without the release key: a malformed manifest would be refused by the signature anyway.
        [Fact]
        public void ManifestWithAMadeUpSignatureIsRefused()
        {
            Assert.False((bool)Priv.Call(typeof(RenveRioUpdates), "SignatureValid", Manifest()));
        }

        [Fact]
        public void SignedTextLayoutIsFixed()
        {
            Assert.Equal("TN-ASSISTENZA-UPDATE-V1\nrc\n0.8.0.0\n" + Url + "\n" + Sha.ToUpperInvariant() + "\n", Priv.Call(typeof(RenveRioUpdates), "Canonical", Manifest()));
        }

        [Theory]
        [InlineData(2, "--renverio-apply-update|a|b|c|d|e")]
        [InlineData(2, "--altro|a|b|c|d|e|1")]
        [InlineData(3, "--renverio-apply-update|/tmp/RenveRio-Assistenza-0.8.0.0.exe|" + "0000000000000000000000000000000000000000000000000000000000000000|0.8.0.0|" + Url + "|AAAA|1")]
        public void ApplyUpdateRefusesBadArguments(int code, string args)
        {
            Assert.Equal(code, RenveRioUpdates.ApplyUpdate(args.Split('|')));
        }
    }
}
