using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalvaFen
{
    /// <summary>
    /// Technician sign-in on the RenveRio server. The token lives only in memory and is added only to
    /// payloads for the server that issued it.
    /// </summary>
    static class AdminGate
    {
        /// <summary>
        /// server and token are set together by SignIn and cleared together by Logout, so token is
        /// non-null only after a successful sign-in.
        /// </summary>
        static string server, token;
        public static bool Authenticate()
        {
            using (var f = new Form { Text = "RenveRio | Accesso area tecnica", ClientSize = new Size(460, 250), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, MinimizeBox = false, MaximizeBox = false, Font = new Font("Segoe UI", 10F) })
            {
                var address = new TextBox { Left = 150, Top = 20, Width = 280, Text = "https://assistenza.renverio.example" };
                var user = new TextBox { Left = 150, Top = 60, Width = 280 };
                var secret = new TextBox { Left = 150, Top = 100, Width = 280, UseSystemPasswordChar = true };
                f.Controls.Add(new Label { Left = 20, Top = 23, Width = 125, Text = "Server RenveRio" }); f.Controls.Add(address);
                f.Controls.Add(new Label { Left = 20, Top = 63, Width = 125, Text = "Utente" }); f.Controls.Add(user);
                f.Controls.Add(new Label { Left = 20, Top = 103, Width = 125, Text = "Password" }); f.Controls.Add(secret);
                var ok = new Button { Text = "Accedi", Left = 330, Top = 190, Width = 100, Height = 34, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = "Annulla", Left = 220, Top = 190, Width = 100, Height = 34, DialogResult = DialogResult.Cancel };
                f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                f.Shown += delegate { user.Focus(); };
                if (f.ShowDialog() != DialogResult.OK) return false;
                // The address loses surrounding spaces and trailing slashes here, the same form
                // AddToken later compares against. The password is passed untrimmed. Any sign-in
                // exception becomes a warning and a false result.
                try { SignIn(address.Text.Trim().TrimEnd('/'), user.Text.Trim(), secret.Text); return true; }
                catch (Exception ex) { MessageBox.Show("Accesso negato: " + ex.Message, "RenveRio | Area tecnica", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            }
        }
        internal static void SignIn(string address, string user, string password)
        {
            // The same HTTPS-or-local-test rule as the relay keeps the password off plain networks.
            UnattendedAgent.ValidateRelay(address);
            string answer;
            // Only a 401 reply is turned into the fixed "invalid user or password" message. Other
            // web errors keep their own message.
            try { answer = SupportForm.agentPost(address, "/login", Program.Json.Serialize(new Dictionary<string, object> { { "user", user }, { "password", password } })); }
            catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Unauthorized) { throw new UnauthorizedAccessException("utente o password non validi."); }
            var r = Program.Json.Deserialize<Dictionary<string, object>>(answer);
            // A reply without a non-empty "token" is rejected before any field is written, so a
            // failed sign-in leaves an earlier server and token in place.
            if (!r.ContainsKey("token") || String.IsNullOrEmpty(Convert.ToString(r["token"]))) throw new InvalidOperationException("risposta del server non valida.");
            server = address; token = Convert.ToString(r["token"]);
        }
        public static void Logout() { server = null; token = null; }
        public static void AddToken(Dictionary<string, object> payload, string relay)
        {
            if (token != null && String.Equals(server, (relay ?? "").Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) payload["adminToken"] = token;
        }
    }

    /// <summary>
    /// The relay link that the technician's diagnostic requests go through, held in memory only.
    /// </summary>
    sealed class AuthorizedDiagnosticSession
    {
        public string Relay { get; private set; }
        public string Session { get; private set; }
        public string Token { get; private set; }
        public string RemoteId { get; private set; }
        /// <summary>
        /// Ready needs relay, session and token; RemoteId may be empty.
        /// </summary>
        public bool Ready { get { return !String.IsNullOrEmpty(Session) && !String.IsNullOrEmpty(Token) && !String.IsNullOrEmpty(Relay); } }
        public void Link(string relay, string session, string token, string remoteId) { Relay = relay; Session = session; Token = token; RemoteId = remoteId; }
        public void Clear() { Relay = Session = Token = RemoteId = null; }
    }

    /// <summary>
    /// Sends a remote report to the AI server set on the AI page; the console keeps Url and Token in
    /// step with its fields.
    /// </summary>
    static class RemotePortalClient
    {
        internal static string Url = "", Token = "";
        public static async Task<string> AnalyzeAsync(string report)
        {
            // Url and Token are copied once before the work leaves the UI thread, so edits made
            // during a run do not affect it.
            string url = Url.Trim(), token = Token;
            try
            {
                var result = await Task.Run(() => AiRepairAgent.Analyze(report, "Analisi rapporto remoto", url, token));
                var plan = result.ContainsKey("repair_actions") ? AiRepairAgent.FilterPlan(result["repair_actions"]) : new string[0];
                // Any failure, including a missing "analysis" key, comes back as text instead of
                // an exception.
                return Convert.ToString(result["analysis"]) + (plan.Length > 0 ? "\r\n\r\nPROCEDURE PROPOSTE:\r\n" + AiRepairAgent.PlanDescription(plan) : "");
            }
            catch (Exception ex) { return "Analisi non completata: " + ex.Message; }
        }
    }
}
