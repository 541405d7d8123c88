using System;
using System.Collections.Generic;
using System.IO;
using RalvaFen;
using Xunit;

namespace RalvaFen.Tests
{
    [Collection("env")]
    public class ProgramTests
    {
        [Fact]
        public void GrantEnableMaintenanceRevokeFollowsTheEngine()
        {
            try
            {
                Program.Enable(0, false);
                var s = Program.LoadState();
                Assert.True(s.Enabled); Assert.False(s.MaintenanceGranted); Assert.Equal("", s.ExpiresUtc);
                Assert.Equal(Env.Read("id"), s.DeviceId);
                string password = Env.Read("password");
                Assert.Equal(password, Program.ReadPassword());
                Assert.Equal("on", Env.Read("service"));

                Program.Enable(0, true);
                Assert.True(Program.LoadState().MaintenanceGranted);
                password = Program.ReadPassword();

                Program.Revoke();
                Assert.False(Program.LoadState().Enabled);
                Assert.Equal("", Program.ReadPassword());
                Assert.Equal("off", Env.Read("service"));
                Assert.NotEqual(password, Env.Read("password"));
            }
            finally { if (Program.LoadState().Enabled) Program.Revoke(); }
        }

        [Fact]
        public void BuiltProgramGrantsAndRevokesFromTheCommandLine()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenveRio-Assistenza.exe");
            try
            {
                Assert.Equal(0, Env.Run("mono", "\"" + exe + "\" --enable-grant --maintenance"));
                var s = Program.LoadState();
                Assert.True(s.Enabled && s.MaintenanceGranted);
                Assert.Equal(0, Env.Run("mono", "\"" + exe + "\" --revoke"));
                Assert.False(Program.LoadState().Enabled);
            }
            finally { if (Program.LoadState().Enabled) Program.Revoke(); }
        }

        [Fact]
        public void SelfTestOfTheBuiltProgramPasses()
        {
            Assert.Equal(0, Env.Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenveRio-Assistenza.exe") + "\" --self-test"));
        }

        [Fact]
        public void NoStateFileMeansNothingGranted()
        {
            var s = Program.LoadState();
            Assert.False(s.Enabled || s.MaintenanceGranted);
        }

        [Fact]
        public void TimedGrantStoresUtcExpiry()
        {
            try
            {
                Program.Enable(3, false);
                string stored = Program.LoadState().ExpiresUtc;
                Assert.EndsWith("Z", stored);
                var expiry = DateTime.Parse(stored).ToUniversalTime();
                Assert.InRange(expiry, DateTime.UtcNow.AddHours(3).AddMinutes(-1), DateTime.UtcNow.AddHours(3));
            }
            finally { Program.Revoke(); }
        }

        [Fact]
        public void QuoteEscapesInnerQuotes()
        {
            Assert.Equal("\"a \\\"b\\\" c\"", Program.Quote("a \"b\" c"));
        }

        [Fact]
        public void SignInWithTheRightPasswordAddsTheTokenOnlyForThatServer()
        {
            try
            {
                AdminGate.SignIn(Env.Relay, "tecnico", "renverio");
                var same = new Dictionary<string, object>(); var other = new Dictionary<string, object>();
                AdminGate.AddToken(same, Env.Relay + "/");
                AdminGate.AddToken(other, "https://relay.renverio.example");
                Assert.False(string.IsNullOrEmpty(same["adminToken"] as string));
                Assert.Empty(other);
            }
            finally { AdminGate.Logout(); }
        }

        [Fact]
        public void SignInWithAWrongPasswordIsRefused()
        {
            Assert.Throws<UnauthorizedAccessException>(() => AdminGate.SignIn(Env.Relay, "tecnico", "sbagliata"));
        }
    }
}
