using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RalvaFen;
using Xunit;

namespace RalvaFen.Tests
{
    [Collection("env")]
    public class RelayTests
    {
        [Fact]
        public void PairingFromTheConsoleLinksTheAgentAndTheDiagnosticSession()
        {
            Assert.False(Program.LoadState().MaintenanceGranted);
            Ui.Run(f =>
            {
                Priv.Get<TextBox>(f, "agentRelay").Text = Env.Relay + "/";
                Priv.Click(Priv.Get<Button>(f, "agentPair"));
                var link = Priv.Get<AuthorizedDiagnosticSession>(f, "diagnosticSession");
                Assert.True(Ui.Pump(() => link.Ready), Priv.Get<Label>(f, "agentStatus").Text);
                string session = Priv.Get<string>(f, "agentSession"), token = Priv.Get<string>(f, "agentToken");
                Assert.Equal(Env.Relay, Priv.Get<string>(f, "agentUrl"));
                Assert.Equal(session, link.Session);
                Assert.True(Priv.Get<bool>(f, "agentRunning"));
                // The stored agent token is the one the relay accepts for /poll, as AgentTimer_Tick sends it.
                Assert.Contains("\"requested\"", SupportForm.agentPost(Env.Relay, "/poll", Program.Json.Serialize(new { session, token })));
                Priv.Click(Priv.Get<Button>(f, "agentStop"));
                Assert.True(Ui.Pump(() => Priv.Get<Label>(f, "agentStatus").Text == "Sessione agente revocata"));
            });
        }

        [Fact]
        public void AttendedAgentPollsAgainAfterARequestFails()
        {
            // The request lacks its profile, so the tick fails after it has stopped the timer.
            var relay = new StubServer((path, body) => new { requested = true, requestId = "r-1", kind = "diagnostic" });
            try
            {
                Ui.Run(f =>
                {
                    Priv.Set(f, "agentUrl", relay.Url); Priv.Set(f, "agentSession", "s-1"); Priv.Set(f, "agentToken", "t-1"); Priv.Set(f, "agentRunning", true);
                    var timer = Priv.Get<System.Windows.Forms.Timer>(f, "agentTimer");
                    timer.Interval = 100; timer.Start();
                    Assert.True(Ui.Pump(() => relay.Seen.Count(r => r.Path == "/poll") >= 2, 5000), Priv.Get<Label>(f, "agentStatus").Text);
                    Assert.StartsWith("Errore agente", Priv.Get<Label>(f, "agentStatus").Text);
                    Priv.Set(f, "agentRunning", false); timer.Stop();
                });
            }
            finally { relay.Dispose(); }
        }

        sealed class Via : IWebProxy
        {
            public Uri To; public ICredentials Credentials { get; set; }
            public Uri GetProxy(Uri u) { return To; }
            public bool IsBypassed(Uri u) { return false; }
        }

        [Fact]
        public void WorkerRunsARequestOnceThenOnlyResendsItsReceiptUntilRevoked()
        {
            // The worker only speaks plain HTTP to localhost:8790, where the shared server.py listens, so its
            // requests are routed to this relay, which repeats the same request id on every poll.
            var reports = new List<string>();
            var relay = new StubServer((path, body) =>
            {
                if (path == "/report") lock (reports) reports.Add((string)body["report"]);
                return path == "/poll" ? (object)new { requested = true, requestId = "r-1", kind = "diagnostic", profile = "pc" } : new { ok = true };
            }, "localhost");
            string bin = Path.Combine(Env.Temp, "diag"), runs = Path.Combine(bin, "runs"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "powershell.exe"), "#!/bin/sh\necho $$ >> " + runs + "\nprintf 'diagnosi-%s ' $$\nhead -c 50000 /dev/zero | tr '\\0' x\n");
            Env.Run("chmod", "+x " + Path.Combine(bin, "powershell.exe"));
            var proxy = WebRequest.DefaultWebProxy;
            Thread worker = null; int code = -1;
            try
            {
                Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
                WebRequest.DefaultWebProxy = new Via { To = new Uri(relay.Url) };
                Program.Enable(0, true);
                var config = new UnattendedAgent.Config { Relay = "http://localhost:8790", Session = "s-1", Token = "t-1" };
                File.WriteAllBytes(Priv.Get<string>(typeof(UnattendedAgent), "Enrollment"),
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(Program.Json.Serialize(config)), null, DataProtectionScope.LocalMachine));
                worker = new Thread(() => code = UnattendedAgent.RunWorker()) { IsBackground = true }; worker.Start();
                for (int i = 0; i < 400 && reports.Count < 2; i++) Thread.Sleep(50);
                Program.Revoke();
                Assert.True(worker.Join(15000), "worker still running after revocation");
                worker = null;
                Assert.Equal(0, code);
                Assert.Single(File.ReadAllLines(runs));
                Assert.True(reports.Count >= 2, "reports: " + reports.Count);
                Assert.All(reports, r => Assert.Equal(reports[0], r));
                Assert.StartsWith("diagnosi-", reports[0]);
                // Reports over 44000 characters are cut there and marked.
                Assert.Equal(44000 + " [troncato]".Length, reports[0].Length);
                Assert.EndsWith("x [troncato]", reports[0]);
            }
            finally
            {
                if (worker != null) { Program.Revoke(); worker.Join(15000); }
                WebRequest.DefaultWebProxy = proxy;
                Environment.SetEnvironmentVariable("PATH", path);
                relay.Dispose();
            }
        }

        [Theory]
        [InlineData("https://relay.renverio.example")]
        [InlineData("https://relay.renverio.example:9443/relay")]
        [InlineData("http://127.0.0.1:8790")]
        [InlineData("http://localhost:8790/")]
        public void RelayAddressAccepted(string relay)
        {
            UnattendedAgent.ValidateRelay(relay);
        }

        [Theory]
        [InlineData("http://127.0.0.1:8791")]
        [InlineData("http://relay.renverio.example:8790")]
        [InlineData("https://tecnico:segreto@relay.renverio.example")]
        [InlineData("ftp://127.0.0.1:8790")]
        [InlineData("relay.renverio.example")]
        public void RelayAddressRefused(string relay)
        {
            Assert.Throws<InvalidOperationException>(() => UnattendedAgent.ValidateRelay(relay));
        }

        [Fact]
        public void RepairPlanThatLosesAnIdIsRefusedWhole()
        {
            var e = Assert.Throws<InvalidOperationException>(() => UnattendedAgent.RunRepairs(new[] { "DNS_FLUSH", "BOGUS" }, false));
            Assert.Equal("Azioni non riconosciute.", e.Message);
        }

        [Fact]
        public void PlanFilterDropsUnknownIdsAndCaseInsensitiveDuplicates()
        {
            // The cap of five cannot show: only five ids are known, so a distinct plan never exceeds five.
            Assert.Equal(new[] { "dns_flush", "SFC_SCANNOW" }, AiRepairAgent.FilterPlan(new object[] { "dns_flush", "X", "DNS_FLUSH", "SFC_SCANNOW", "sfc_scannow" }));
            Assert.Empty(AiRepairAgent.FilterPlan("DNS_FLUSH"));
        }
    }
}
