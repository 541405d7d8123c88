/*
 * Drives the support form's remote link in two parts: a direct connection by numeric remote ID,
 * and a diagnostic agent paired through an HTTP relay. ConnectClicked stores the chosen ID in
 * remoteIdQuickForDiagnostic, and PairAgent later ties a new relay pairing to that ID through
 * form.diagnosticSession. PairAgent either installs an unattended background agent or starts
 * attended polling on agentTimer. StopAgent clears local pairing state before asking the relay to
 * cancel. SendRelayRequest reads form.diagnosticSession for relay, session and token, and the
 * remoteBusy flag lets only one such request run at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net;

namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        private sealed partial class AgentLink
        {
            public void OnFormClosed(object sender, FormClosedEventArgs args)
            {
                checkTimer.Dispose();
            }

            public void ConnectClicked(object s, EventArgs e)
            {
                try
                {
                    // Spaces are removed before validation, so "123 456 789" becomes "123456789";
                    // Trim then strips only other whitespace at the ends.
                    string id = form.target.Text.Replace(" ", "").Trim();
                    // The ID must have at least six characters, all digits. The exception lands in
                    // the catch below as a message box, so nothing is launched or saved.
                    if (id.Length < 6 || !id.All(char.IsDigit))
                    {
                        throw new Exception("Inserisci un ID remoto valido.");
                    }
                    // A diagnostic pairing made for a different remote ID is dropped, so it is not
                    // reused for the new connection.
                    if (form.diagnosticSession.Ready && form.diagnosticSession.RemoteId != id)
                    {
                        form.diagnosticSession.Clear();
                        form.RefreshLinkedSession();
                    }
                    // PairAgent links new diagnostic sessions to this field, so the ID connected
                    // last is the one a later pairing is tied to.
                    remoteIdQuickForDiagnostic = id;
                    remoteIdQuick.Text = id;
                    // If the launch throws, SaveHistory is skipped and the ID is not recorded.
                    Program.StartInteractiveEngine("--connect " + id);
                    form.SaveHistory(id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, form.Text);
                }
            }

            private static void ConfigureOperator()
            {
                Program.ConfigureOperator();
            }

            private async void PairAgent()
            {
                string url = agentRelay.Text.Trim().TrimEnd('/');
                // Only HTTPS, or exactly the two loopback HTTP addresses on port 8790, pass this
                // check.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && url != "http://127.0.0.1:8790" && url != "http://localhost:8790")
                {
                    MessageBox.Show("Usare HTTPS; HTTP consentito solo su localhost:8790.");
                    return;
                }
                // Pair stays disabled while the request runs so a second click cannot start a
                // parallel pairing.
                agentPair.Enabled = false;
                try
                {
                    string response = await Task.Run(() => agentPost(url, "/pair", "{}"));
                    // A missing key in the reply makes the dictionary indexer throw, which the
                    // catch below reports.
                    Dictionary<string, object> r = Program.Json.Deserialize<Dictionary<string, object>>(response);
                    agentSession = Convert.ToString(r["session"]);
                    agentToken = Convert.ToString(r["agentToken"]);
                    agentUrl = url;
                    // The operator token goes only to the diagnostic session and the displayed
                    // text; the agent token stays in this instance's field.
                    form.diagnosticSession.Link(url, agentSession, Convert.ToString(r["operatorToken"]), remoteIdQuickForDiagnostic);
                    form.RefreshLinkedSession();
                    agentDetails.Text = "SESSIONE: " + agentSession + "\r\nTOKEN TECNICO (da trasferire in modo sicuro): " + Convert.ToString(r["operatorToken"]) + "\r\n\r\nIl token cliente resta in questa istanza. Relay prototipo: la sessione non scade automaticamente, revocala al termine.\r\nUna concessione incustodita gia attiva permette diagnosi e riparazioni dopo approvazione del tecnico.";
                    // Unattended mode needs both Enabled and MaintenanceGranted from the saved
                    // state; otherwise the agent runs attended with the timer.
                    if (Program.LoadState().Enabled && Program.LoadState().MaintenanceGranted)
                    {
                        await Task.Run(() => UnattendedAgent.Install(url, agentSession, agentToken));
                        // The installed agent runs outside this instance, so it is not marked
                        // running and both buttons stay disabled.
                        agentRunning = false;
                        agentStop.Enabled = false;
                        agentPair.Enabled = false;
                        agentStatus.Text = "AGENTE INCUSTODITO ATTIVO, fino alla revoca del cliente";
                        agentDetails.Text += "\r\n\r\nAgente avviato con attività Windows in background (SYSTEM). Non chiudere/revocare la concessione se la manutenzione deve continuare.";
                    }
                    else
                    {
                        agentRunning = true;
                        agentStop.Enabled = true;
                        agentStatus.Text = "Agente presidiato: ogni richiesta richiede conferma locale";
                        agentTimer.Start();
                    }
                }
                catch (Exception ex)
                {
                    agentStatus.Text = "Impossibile creare sessione: " + ex.Message;
                    // A session paired before the failure stays revocable through Stop, which
                    // enables Pair again.
                    agentStop.Enabled = agentSession != null;
                    agentPair.Enabled = !agentStop.Enabled;
                }
            }

            private async void StopAgent()
            {
                // Local state is cleared before any await, so the timer and buttons are reset even
                // if the revoke request fails; the old values are kept in locals for that request.
                agentTimer.Stop(); agentRunning = false;
                string oldSession = agentSession; string oldToken = agentToken; string oldUrl = agentUrl;
                agentSession = null; agentToken = null; agentStop.Enabled = false; agentPair.Enabled = true;
                // The diagnostic session is cleared only when it belongs to the session being
                // stopped.
                if (form.diagnosticSession.Ready && form.diagnosticSession.Session == oldSession)
                {
                    form.diagnosticSession.Clear();
                    form.RefreshLinkedSession();
                }
                agentStatus.Text = "Agente fermato, revoca sessione in corso...";
                // With no stored session or URL, no cancel request is sent.
                if (oldSession != null && oldUrl != null)
                {
                    try
                    {
                        await Task.Run(() => agentPost(oldUrl, "/cancel", Program.Json.Serialize(new Dictionary<string,object>{{"session",oldSession},{"token",oldToken}})));
                        agentStatus.Text = "Sessione agente revocata";
                    }
                    catch (Exception ex)
                    {
                        agentStatus.Text = "Agente fermato localmente; revoca server non confermata: " + ex.Message;
                    }
                }
            }

            private async void SendRelayRequest(string path, string profile)
            {
                // Overlapping requests return at once; remoteBusy is reset in finally.
                if (remoteBusy) return;
                if (!form.diagnosticSession.Ready)
                {
                    aiRemoteOutput.Text = "Diagnostica relay non abbinata. Il controllo RustDesk non equivale all'autenticazione del relay. Abbinare la sessione una sola volta.";
                    return;
                }
                string baseUrl = form.diagnosticSession.Relay;
                // The relay URL stored in the diagnostic session gets the same HTTPS-or-local-8790
                // check as pairing.
                if (!baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && baseUrl != "http://127.0.0.1:8790" && baseUrl != "http://localhost:8790"){MessageBox.Show("Per connessioni remote usare HTTPS. HTTP e consentito solo per test locali sulla porta 8790.");return;}
                remoteBusy = true;aiRemoteOutput.Text="Comunicazione con il relay in corso...";
                try
                {
                    // The payload goes through AdminGate.AddToken before serialization, so any
                    // entries it adds are sent too.
                    Dictionary<string,object>payload=new Dictionary<string,object>{{"session",form.diagnosticSession.Session},{"token",form.diagnosticSession.Token},{"profile",profile}}; AdminGate.AddToken(payload,form.diagnosticSession.Relay); string body=Program.Json.Serialize(payload);
                    string response=await Task.Run(()=>{ using(WebClient client=new WebClient()) { client.Encoding=Encoding.UTF8;client.Headers[HttpRequestHeader.ContentType]="application/json"; return client.UploadString(baseUrl+path,"POST",body); } });
                    // For "/result" the report is shown only when "ready" is true; any other path
                    // is treated as a submitted request and only confirms the send.
                    Dictionary<string,object>r=Program.Json.Deserialize<Dictionary<string,object>>(response); if(path=="/result") aiRemoteOutput.Text=Convert.ToBoolean(r["ready"])?Convert.ToString(r["report"]):"Report non ancora disponibile. Attendere il consenso del cliente."; else aiRemoteOutput.Text="Richiesta "+profile+" inviata. Attendere il risultato dell'agente sul PC del cliente, poi premere 'Leggi rapporto'.";
                }catch(Exception ex){aiRemoteOutput.Text="Errore collegamento: "+ex.Message;}finally{remoteBusy=false;}
            }
        }
    }
}
