using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        // interroga il tecnico ed esegue la richiesta ricevuta, con il consenso del cliente
        private async void AgentTimer_Tick(object sender, EventArgs e)
        {
            // The polling flag keeps a second tick from starting while an earlier one is still
            // awaiting the network or a consent dialog, because the timer keeps firing during each
            // await.
            if (!agentRunning || agentPolling) return;
            agentPolling = true;
            try
            {
                // Session, token and URL are copied once, so the result goes back to the same
                // session even if these fields change during the awaits.
                var session = agentSession;
                var token = agentToken;
                var url = agentUrl;
                var request = Program.Json.Serialize(new Dictionary<string, object>
                {
                    { "session", session },
                    { "token", token }
                });
                var response = await Task.Run(() => PostAgentPoll(url, request));
                var data = Program.Json.Deserialize<Dictionary<string, object>>(response);
                if (!Convert.ToBoolean(data["requested"])) return;

                // The timer stops once a request arrives, so no new poll can start while the
                // customer is deciding or a plan is running. It restarts only after the result is
                // posted, and only if the agent is still running.
                agentTimer.Stop();
                var kind = data.ContainsKey("kind") ? Convert.ToString(data["kind"]) : "diagnostic";
                // A missing request id is sent back as an empty string, and a missing kind is
                // treated as a diagnostic.
                var requestId = data.ContainsKey("requestId") ? Convert.ToString(data["requestId"]) : "";
                var profile = Convert.ToString(data["profile"]);
                string report;

                if (kind == "repair")
                {
                    var proposed = AiRepairAgent.FilterPlan(data["actions"]);
                    agentStatus.Text = "Richiesta di riparazione del tecnico: conferma necessaria";
                    // An empty filtered plan is reported as refused without asking the customer,
                    // so nothing is executed.
                    if (proposed.Length == 0)
                    {
                        report = "Intervento rifiutato: piano non valido.";
                    }
                    else if (!Program.LoadState().MaintenanceGranted && MessageBox.Show(this,
                        "Il tecnico propone queste azioni sul TUO PC:\r\n\r\n" + AiRepairAgent.PlanDescription(proposed) + "\r\n\r\nVuoi autorizzare il piano? Sarà richiesto anche il consenso Windows (UAC).",
                        "AUTORIZZA RIPARAZIONE PC", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    {
                        report = "Intervento rifiutato dal cliente.";
                    }
                    else
                    {
                        try
                        {
                            agentStatus.Text = "Riparazione autorizzata in corso...";
                            string outcome;
                            // With maintenance granted, the plan runs on a worker thread without
                            // prompting. Otherwise ExecuteWithConsent runs it on the UI thread,
                            // because it takes the form as owner for its dialogs.
                            if (Program.LoadState().MaintenanceGranted)
                                outcome = await Task.Run(() => AiRepairAgent.ExecuteUnattended(proposed));
                            else
                                outcome = await AiRepairAgent.ExecuteWithConsent(this, proposed, false);
                            // After any executed plan, the "pc" diagnostic runs again so the
                            // technician sees the state after the repair next to the outcome.
                            var check = await Task.Run(() => RunAgentDiagnostics("pc"));
                            report = "RISULTATO INTERVENTO SUL CLIENTE\r\n" + outcome + "\r\n\r\nVERIFICA DOPO L'INTERVENTO\r\n" + check;
                        }
                        catch (Exception ex)
                        {
                            report = "Riparazione non riuscita o annullata: " + ex.Message;
                        }
                    }
                }
                else
                {
                    // Diagnostics skip the prompt only when the state is both enabled and
                    // maintenance granted; in every other case the customer must answer Yes.
                    bool allowed = Program.LoadState().Enabled && Program.LoadState().MaintenanceGranted;
                    if (!allowed)
                    {
                        allowed = MessageBox.Show(this,
                            "Il tecnico richiede la diagnosi '" + profile + "'. Il rapporto può contenere nomi, indirizzi IP e dettagli della rete. Autorizzi l'esame e l'invio del rapporto?",
                            "Autorizzazione diagnostica RenveRio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    }
                    agentStatus.Text = "Elaborazione richiesta: " + profile;
                    report = allowed
                        ? await Task.Run(() => RunAgentDiagnostics(profile))
                        : "Diagnosi non autorizzata dall'utente del PC remoto.";
                }

                // The report is cut to 45000 characters plus a marker. For example, a
                // 60000-character report is sent as its first 45000 characters followed by
                // "[Report limitato]".
                if (report.Length > 45000)
                    report = report.Substring(0, 45000) + "\r\n[Report limitato]";

                var result = Program.Json.Serialize(new Dictionary<string, object>
                {
                    { "session", session },
                    { "token", token },
                    { "requestId", requestId },
                    { "report", report }
                });
                await Task.Run(() => PostAgentResult(url, result));
                agentStatus.Text = "Risultato comunicato al tecnico (" + kind + ")";
                if (agentRunning) agentTimer.Start();
            }
            catch (Exception ex)
            {
                // A failure after a request arrived has stopped the timer: polling goes on while
                // the agent still runs.
                agentStatus.Text = "Errore agente: " + ex.Message;
                if (agentRunning) agentTimer.Start();
            }
            finally
            {
                agentPolling = false;
            }
        }

        // diagnosi in sola lettura su questo computer, il report resta locale
        private async void PortableDiag_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Eseguire una diagnosi in sola lettura su QUESTO computer?\nIl report rimane locale e non viene inviato automaticamente.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            portableDiag.Enabled = false;
            try
            {
                // A random name per run keeps two runs from sharing or overwriting the extracted
                // script.
                var script = Path.Combine(Path.GetTempPath(), "RenveRio-Diagnostica-" + Guid.NewGuid().ToString("N") + ".ps1");
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RenveRio-Diagnosi");
                Directory.CreateDirectory(folder);
                try
                {
                    using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("portable_diag.ps1"))
                    {
                        if (resource == null) throw new Exception("Risorsa diagnostica mancante.");
                        using (var file = File.Create(script))
                        {
                            resource.CopyTo(file);
                        }
                    }
                    var args = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Program.Quote(script) + " -Profilo Completa -Destinazione " + Program.Quote(folder);
                    await Task.Run(() => RunPowerShell(args));
                    // Reports are matched by name pattern, and the newest by last write time is
                    // taken as the one this run produced.
                    var reports = Directory.GetFiles(folder, "RenveRio-Diagnosi-*.txt")
                        .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                        .ToArray();
                    if (reports.Length == 0) throw new Exception("Il modulo non ha generato un report.");
                    diagOutput.Text = File.ReadAllText(reports[0]);
                    MessageBox.Show("Diagnosi completata. Report salvato in:\n" + reports[0], Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    // The temporary script is deleted on every path, and a failed delete is
                    // ignored so it cannot hide the real result.
                    try { File.Delete(script); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                portableDiag.Enabled = true;
            }
        }

        // applica il piano scelto dal tecnico, in locale o sul PC remoto
        private async void AiApply_Click(object sender, EventArgs e)
        {
            aiApply.Enabled = false;
            try
            {
                var chosen = AiRepairAgent.AskTechnicianPlan(this, approvedAiPlan);
                if (chosen.Length == 0) return;
                // A selected remote report means the plan targets the remote PC. Otherwise it runs
                // here, with local consent.
                if (selectedRemoteReport != null)
                {
                    // Remote plans require a paired session before any confirmation is shown.
                    if (!diagnosticSession.Ready)
                        throw new InvalidOperationException("Sessione diagnostica non abbinata: non eseguire riparazioni remote senza autenticazione valida.");
                    if (MessageBox.Show(this,
                        "Inviare questo piano al PC REMOTO? Il cliente deve aver già concesso il permesso per la manutenzione incustodita; altrimenti sarà necessaria una conferma locale.\r\n\r\n" + AiRepairAgent.PlanDescription(chosen),
                        "Conferma piano tecnico", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    aiAnswer.Text = aiAnswer.Text + "\r\n\r\n" + await Task.Run(() => SendRemoteRepairPlan(chosen));
                }
                else
                {
                    aiAnswer.Text = aiAnswer.Text + "\r\n\r\n" + await AiRepairAgent.ExecuteWithConsent(this, chosen, false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Agente riparazione RenveRio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // The button is re-enabled only while an approved plan exists, including after a
                // cancel or an error.
                aiApply.Enabled = approvedAiPlan.Length > 0;
            }
        }
    }
}
