/*
 * Lets a technician send a diagnostic report to an AI server, narrow the suggested action ids to a
 * fixed whitelist, approve them, and then either forward them to a remote relay or run them on
 * this PC. A local run relaunches the current executable elevated with --repair-local, the plan
 * and a run id. RepairProgressForm then polls a status JSON file whose name shares that run id
 * with the log path. Server data should pass through FilterPlan before it reaches PlanDescription,
 * RequestRemoteRepair or ExecuteWithConsent, because those expect ids that are keys of Known.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net;
using System.Reflection;
using System.Collections.Generic;

namespace RalvaFen {
    internal static class AiRepairAgent {
        /// <summary>
        /// Whitelist that maps each allowed action id to its user-facing label. Keys compare
        /// case-insensitively, so "sfc_scannow" matches SFC_SCANNOW.
        /// </summary>
        private static readonly Dictionary<string, string>
            Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { "SFC_SCANNOW", "Ripara file di sistema con SFC" },
            { "DISM_RESTOREHEALTH", "Ripara immagine Windows con DISM" },
            { "DNS_FLUSH", "Svuota la cache DNS" },
            { "SPOOLER_RESTART", "Riavvia il servizio di stampa" },
            { "CHKDSK_SCAN", "Scansione online del volume Windows" }
        };
        public static string[] FilterPlan(object serverValue) {
            var values = serverValue as object[] ?? (serverValue as System.Collections.ArrayList)?.ToArray(); if (values == null) return new string[0];
            // Only ids present in Known survive, duplicates are dropped ignoring case, and at most
            // five are kept; e.g. ["dns_flush","DNS_FLUSH","X"] gives ["dns_flush"]. Anything
            // other than a JSON array (object[], or ArrayList under Mono) yields an empty plan.
            return values.Select(x => Convert.ToString(x)).Where(x => Known.ContainsKey(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToArray();
        }
        /// <summary>
        /// Produces one "- label" line per id, joined with CRLF. An id missing from Known throws
        /// KeyNotFoundException, so ids must be filtered first.
        /// </summary>
        public static string PlanDescription(string[] ids) { return string.Join("\r\n", ids.Select(x => "- " + Known[x])); }
        /// <summary>
        /// Shows a modal checklist of the known actions and returns the entries of actions at the
        /// ticked positions. Null or empty input returns an empty array without showing the dialog.
        /// </summary>
        public static string[] AskTechnicianPlan(Form owner, string[] actions) {
            if (actions == null || actions.Length == 0) return new string[0];
            using (var dialog = new Form { Text = "Tecnico RenveRio | Approva interventi", ClientSize = new Size(600, 380), MinimumSize = new Size(550, 330), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 10F) }) {
                var info = new Label { Dock = DockStyle.Top, Height = 62, Padding = new Padding(10), Text = "SELEZIONA LE AZIONI DA ESEGUIRE SUL PC DEL CLIENTE.\r\nLa decisione e del tecnico, non dell'AI." };
                dialog.Controls.Add(info);
                var checks = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
                dialog.Controls.Add(checks);
                checks.BringToFront();
                foreach (var id in actions) if (Known.ContainsKey(id)) checks.Items.Add(id + "  |  " + Known[id], false);
                var bottom = new Panel { Dock = DockStyle.Bottom, Height = 66 };
                dialog.Controls.Add(bottom);
                bottom.BringToFront();
                bottom.Controls.Add(new Label { Left = 12, Top = 3, Width = 350, Height = 32, Text = "Controlla backup, rischi e riavvio prima di approvare." });
                var approve = new Button { Text = "Approva selezionate", Left = 365, Top = 12, Width = 175, Height = 34, DialogResult = DialogResult.OK };
                bottom.Controls.Add(approve);
                var cancel = new Button { Text = "Annulla", Left = 220, Top = 12, Width = 120, Height = 34, DialogResult = DialogResult.Cancel };
                bottom.Controls.Add(cancel);
                dialog.AcceptButton = approve; dialog.CancelButton = cancel;
                // Cancel, Esc or closing the window yields an empty plan, so nothing is executed.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return new string[0];
                return checks.CheckedIndices.Cast<int>().Select(i => actions[i]).ToArray();
            }
        }
        public static Dictionary<string, object> Analyze(string report, string goal, string aiUrl, string sessionToken) {
            Uri uri; if (!Uri.TryCreate(aiUrl, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || (uri.Host != "127.0.0.1" && uri.Host != "localhost")))) throw new InvalidOperationException("AI: HTTPS obbligatorio fuori da localhost.");
            if (string.IsNullOrWhiteSpace(sessionToken)) throw new InvalidOperationException("Token del server AI non inserito.");
            // The session token travels in a custom header rather than the body. Both the connect
            // timeout and the read/write timeout are 90 seconds.
            var request = (HttpWebRequest)WebRequest.Create(uri); request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Accept = "application/json"; request.Headers["X-RenveRio-Token"] = sessionToken; request.Timeout = 90000; request.ReadWriteTimeout = 90000;
            // The limit counts the UTF-8 bytes of the whole JSON body and is checked before the
            // request stream is opened, so an oversized report sends nothing.
            var body = Encoding.UTF8.GetBytes(Program.Json.Serialize(new Dictionary<string, object> { { "report", report }, { "goal", goal } })); if (body.Length > 150000) throw new InvalidOperationException("Rapporto oltre il limite di 150 KB.");
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                // The reply must be a JSON object with an "analysis" key. Any other keys are
                // returned unchanged for the caller.
                var result = Program.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()); if (!result.ContainsKey("analysis")) throw new InvalidOperationException("AI: risposta non valida.");
                return result;
            }
        }
        public static string RequestRemoteRepair(string relay, string session, string token, string[] plan) {
            Uri uri; if (!Uri.TryCreate(relay.Trim().TrimEnd('/') + "/repair_request", UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || (uri.Host != "127.0.0.1" && uri.Host != "localhost" || uri.Port != 8790)))) throw new InvalidOperationException("Relay remoto: HTTPS obbligatorio fuori dal test localhost.");
            if (string.IsNullOrWhiteSpace(session) || string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Sessione/token tecnico mancanti.");
            // Unlike FilterPlan, a single unknown id rejects the whole plan instead of being
            // dropped.
            if (plan == null || plan.Length == 0 || plan.Any(p => !Known.ContainsKey(p))) throw new InvalidOperationException("Piano non autorizzato.");
            var request = (HttpWebRequest)WebRequest.Create(uri); request.Method = "POST"; request.ContentType = "application/json; charset=utf-8"; request.Timeout = 15000;
            // The dictionary goes to AdminGate.AddToken before serialization, so any entries it
            // adds are sent as well.
            var values = new Dictionary<string, object> { { "session", session }, { "token", token }, { "actions", plan } }; AdminGate.AddToken(values, relay);
            var body = Encoding.UTF8.GetBytes(Program.Json.Serialize(values));
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                var result = Program.Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                // A reply without "accepted" throws KeyNotFoundException. Otherwise the outcome is
                // reported only as a message string.
                return Convert.ToBoolean(result["accepted"]) ? "Richiesta inviata al PC cliente. Leggere il rapporto dopo l'esecuzione (permesso cliente già concesso oppure conferma locale) nella scheda Diagnostica remota." : "Richiesta non accettata.";
            }
        }
        /// <summary>
        /// Hands the plan straight to UnattendedAgent, with no dialog or whitelist check in this
        /// method.
        /// </summary>
        public static string ExecuteUnattended(string[] plan) { return UnattendedAgent.RunRepairs(plan); }
        public static async Task<string> ExecuteWithConsent(Form owner, string[] plan, bool selectedRemoteReport) {
            // Yielding first returns the Task to the caller before any checks run, and all
            // exceptions then surface through that Task.
            await Task.Yield();
            if (plan == null || plan.Length == 0) throw new InvalidOperationException("Il server AI non ha fornito azioni consentite.");
            // A report that came from a remote PC must never trigger repairs on the technician's
            // own machine.
            if (selectedRemoteReport) throw new InvalidOperationException("Il rapporto analizzato e remoto: non eseguire queste azioni sul PC del tecnico. Apri il programma sul desktop del cliente e richiedi l'esecuzione li.");
            // Only the presence of the embedded script is verified here. The stream is disposed at
            // once.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RepairScript.ps1")) { if (stream == null) throw new InvalidOperationException("Script riparazione non incorporato nell'EXE."); }
            if (MessageBox.Show(owner, "Queste operazioni verranno ESEGUITE sul COMPUTER ATTUALE dopo elevazione Windows:" + "\r\n\r\n" + PlanDescription(plan) + "\r\n\r\nPrima degli interventi di riparazione, verifica la disponibilita di un backup. Continuare?", "Autorizza piano di riparazione AI", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return "Intervento annullato dal tecnico.";
            // The run id has one-second resolution. It is shared with RepairProgressForm, which
            // builds its status file name from the same folder and id.
            var runId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenveRio-Assistenza-Logs", "Intervento-" + runId + ".log");
            var exe = Application.ExecutablePath;
            // The plan is joined with commas into one argument, e.g. ["DNS_FLUSH","SFC_SCANNOW"]
            // becomes DNS_FLUSH,SFC_SCANNOW. Both arguments are passed through Program.Quote.
            var args = "--repair-local " + Program.Quote(string.Join(",", plan)) + " " + Program.Quote(runId);
            using (var progress = new RepairProgressForm(exe, args, runId)) {
                progress.ShowDialog(owner);
                if (!progress.Completed) throw new InvalidOperationException("Esecuzione non confermata; controlla il registro: " + log);
                // An exit code of -1 also comes from the progress form when the launch itself
                // fails, for example when the elevation prompt is declined.
                if (progress.ExitCode != 0) throw new Exception("Intervento concluso con errori (codice " + progress.ExitCode + "). Controlla il registro: " + log);
            }
            return "Intervento terminato. Controlla il rapporto di verifica e il registro: " + log;
        }
    }
    /// <summary>
    /// Modal window that starts the elevated repair process, polls its status file while it runs,
    /// and exposes the outcome through Completed and ExitCode.
    /// </summary>
    public sealed class RepairProgressForm : Form {
        private readonly ProgressBar bar; private readonly TextBox details; private readonly Label stage; private readonly Button close; private readonly Timer timer;
        private readonly string executable; private readonly string arguments; private readonly string statusFile; private Process process; private bool completed;
        public bool Completed { get { return completed; } }
        /// <summary>
        /// Holds the child's exit code, or -1 when starting or waiting failed.
        /// </summary>
        public int ExitCode { get; private set; }
        public RepairProgressForm(string exe, string args, string runId) {
            this.executable=exe; this.arguments=args; this.statusFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RenveRio-Assistenza-Logs","Intervento-"+runId+".status.json");
            Text="RenveRio | Riparazione assistita"; ClientSize=new Size(700,400); MinimumSize=new Size(620,380); StartPosition=FormStartPosition.CenterParent; Font=new Font("Segoe UI",10F);
            stage=new Label{Dock=DockStyle.Top,Height=58,Text="Richiesta autorizzazione Windows...",Padding=new Padding(14,14,6,5)}; Controls.Add(stage);
            bar=new ProgressBar{Dock=DockStyle.Top,Height=26,Minimum=0,Maximum=100,Style=ProgressBarStyle.Continuous}; Controls.Add(bar);
            details=new TextBox{Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Both,Font=new Font("Consolas",10F)}; Controls.Add(details); details.BringToFront();
            var bottom=new Panel{Dock=DockStyle.Bottom,Height=52}; Controls.Add(bottom); bottom.BringToFront();
            close=new Button{Text="Chiudi",Enabled=false,Width=135,Height=34,Left=530,Top=8,Anchor=AnchorStyles.Top|AnchorStyles.Right}; bottom.Controls.Add(close); close.Click += delegate { Close(); };
            // The WinForms timer ticks on the UI thread, so ReadStatus can update controls
            // directly.
            timer=new Timer{Interval=900}; timer.Tick += delegate { ReadStatus(); };
            // Closing is refused until the run has finished, so the title-bar close button does
            // nothing while the elevated process is running.
            FormClosing += delegate(object s,FormClosingEventArgs e){ if(!completed)e.Cancel=true; };
            Shown += async delegate {
                try {
                    // The runas verb needs UseShellExecute and triggers the Windows elevation
                    // prompt. If the prompt is declined, Process.Start throws, and the catch below
                    // sets ExitCode to -1.
                    var psi=new ProcessStartInfo(executable,arguments); psi.UseShellExecute=true; psi.Verb="runas"; process=Process.Start(psi);
                    // Waiting on a pool thread keeps the UI responsive. A final ReadStatus after
                    // exit picks up the last status the child wrote.
                    if(process==null) throw new InvalidOperationException("Avvio PowerShell non riuscito."); timer.Start(); await Task.Run(()=>process.WaitForExit()); ExitCode=process.ExitCode; ReadStatus();
                    stage.Text=(ExitCode==0?"Procedura conclusa: verificare il rapporto":"Procedura conclusa con errori. Controlla il registro."); details.AppendText("\r\nCodice di uscita: "+ExitCode);
                } catch(Exception ex){ ExitCode=-1; stage.Text="Operazione non eseguita: "+ex.Message; }
                finally { timer.Stop(); completed=true; close.Enabled=true; if(process!=null)process.Dispose(); }
            };
            Disposed += delegate { timer.Dispose(); };
        }
        /// <summary>
        /// Percent is clamped to 0..100, so 130 shows as 100 and -5 as 0. IO and access errors are
        /// ignored so the next tick simply retries. Any other error, such as malformed JSON or a
        /// missing key, is shown in the stage label.
        /// </summary>
        private void ReadStatus() { try { if(!File.Exists(statusFile))return; var status=Program.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(statusFile)); int p=Math.Max(0,Math.Min(100,Convert.ToInt32(status["percent"]))); bar.Value=p; stage.Text=Convert.ToString(status["stage"])+" ("+p+"%)"; details.Text=Convert.ToString(status["details"]); details.SelectionStart=details.TextLength; details.ScrollToCaret(); } catch(IOException){} catch(UnauthorizedAccessException){} catch(Exception ex){ stage.Text="Impossibile leggere il progresso: "+ex.Message; } }
    }
}
