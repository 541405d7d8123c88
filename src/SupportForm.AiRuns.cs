/*
 * Three form handlers send a diagnostic report to an AI analysis server and turn its reply into a
 * repair plan filtered by AiRepairAgent.FilterPlan. The local autopilot scans this PC, has the
 * report analyzed, runs the plan after consent and scans again, so the first and second reports
 * end up side by side. The remote scan works through a relay: it asks for a diagnosis and polls
 * /result until a matching requestId arrives. It then has the report analyzed, lets the technician
 * pick and confirm actions, posts them to /repair_request and polls again. The analysis-only
 * handler checks the URL and token, then stores the plan in approvedAiPlan for the aiApply
 * control, which it enables only when that plan has entries.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalvaFen
{
    public sealed partial class SupportForm : Form
    {
        /// <summary>
        /// Each awaited step runs inside try/catch, because in an async void method an uncaught
        /// exception would reach the message loop instead of being reported in aiAnswer.
        /// </summary>
        async void RunAiAutopilot()
        {
            // A selected remote report blocks the local autopilot, and the message points the
            // technician to the remote analysis and plan controls instead.
            if (selectedRemoteReport != null) {
                MessageBox.Show("Per il PC remoto utilizza Diagnostica remota, Analizza report con AI ed Esegui piano AI. La riparazione sarà richiesta al cliente."); return;
            }
            if (MessageBox.Show(this, "Avviare la diagnosi completa di QUESTO PC e inviare il rapporto al server AI configurato?\r\n\r\nIl report può includere dati tecnici e nomi di rete. Il piano sarà eseguito solo dopo una seconda conferma.", "Diagnosi e intervento automatico RenveRio", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The trigger is disabled before the first await so a second click can't start a
            // parallel run; the finally block turns it back on.
            autopilot.Enabled = false;
            try {
                aiAnswer.Text = "1/4 - Scansione diagnostica in sola lettura...";
                // The scan runs on a thread-pool thread; the await resumes on the UI thread, so
                // the text assignments after it touch controls from that thread.
                string first = await Task.Run(delegate () { return RunAgentDiagnostics("pc"); });
                diagOutput.Text = first;
                aiAnswer.Text="2/4 - Analisi del rapporto con il server AI...";
                var res=await Task.Run(delegate(){ return AiRepairAgent.Analyze(first,"Scansione di base del tecnico",aiUrl.Text.Trim(),aiToken.Text); });
                // A reply without repair_actions gives an empty plan; only the filtered actions
                // are shown and executed.
                var plan=res.ContainsKey("repair_actions")?AiRepairAgent.FilterPlan(res["repair_actions"]):new string[0];
                // The indexer on "analysis" throws KeyNotFoundException when the server omits that
                // key, which the catch below reports as an interrupted procedure.
                aiAnswer.Text="ANALISI AI:\r\n"+Convert.ToString(res["analysis"])+"\r\n\r\nPIANO:\r\n"+(plan.Length==0?"Nessuna procedura autorizzata proposta.":AiRepairAgent.PlanDescription(plan));
                // With an empty plan, the consent and execution step is skipped and the flow goes
                // straight to the verification scan.
                if(plan.Length>0){aiAnswer.AppendText("\r\n\r\n3/4 - In attesa della conferma intervento..."); string log=await AiRepairAgent.ExecuteWithConsent(this,plan,false); aiAnswer.AppendText("\r\n"+log);}
                aiAnswer.AppendText("\r\n\r\n4/4 - Nuova scansione per la verifica...");
                // The second scan runs even when nothing was executed, and diagOutput then holds
                // both reports for comparison.
                string second=await Task.Run(delegate(){return RunAgentDiagnostics("pc");});
                diagOutput.Text="DIAGNOSI INIZIALE\r\n"+first+"\r\nVERIFICA FINALE\r\n"+second;
                aiAnswer.AppendText("\r\nVerifica terminata. Confronta il rapporto iniziale e finale nella scheda Diagnostica. Non equivale a certificazione di risoluzione.");
            } catch(Exception ex){aiAnswer.AppendText("\r\nProcedura interrotta: "+ex.Message);} finally { autopilot.Enabled=true; }
        }
        async void RunRemoteAiScan()
        {
            // Relay address, session and token come from the paired diagnostic session, so they
            // are read once here and reused for every call.
            if(!diagnosticSession.Ready){MessageBox.Show("Abbina prima la diagnostica a questa sessione. Non serve reinserire i codici per ogni funzione.");return;}
            string baseUrl=diagnosticSession.Relay, session=diagnosticSession.Session, token=diagnosticSession.Token;
            if(string.IsNullOrWhiteSpace(aiToken.Text)){MessageBox.Show("Inserisci il token del server AI.");return;}
            if(MessageBox.Show(this,"Avviare la diagnosi remota e inviare il rapporto al server AI?\r\nL'operazione richiede la concessione iniziale del cliente. Dopo l'analisi sceglierai TU le riparazioni.\r\nI dati diagnostici potrebbero contenere informazioni della rete.","RenveRio: scansione AI remota",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            remoteAuto.Enabled=false;
            try {
                Uri remoteUri;
                if(!Uri.TryCreate(baseUrl,UriKind.Absolute,out remoteUri) || (remoteUri.Scheme!=Uri.UriSchemeHttps && !(remoteUri.Scheme==Uri.UriSchemeHttp && (remoteUri.Host=="127.0.0.1" || remoteUri.Host=="localhost") && remoteUri.Port==8790)))
                    throw new InvalidOperationException("Relay remoto: HTTPS obbligatorio.");
                // Every relay call goes through this delegate, so all of them use the same
                // baseUrl.
                Func<string,Dictionary<string,object>,Task<Dictionary<string,object>>> call=delegate(string path, Dictionary<string,object> body){ return PostRelayAsync(baseUrl,path,body); };
                var auth=new Dictionary<string,object>();auth.Add("session",session);auth.Add("token",token);
                // AdminGate.AddToken is given the same auth dictionary and the relay URL before
                // any copy is made, so whatever it adds is in every request.
                AdminGate.AddToken(auth, baseUrl);
                aiRemoteOutput.Text="1/4 - Richiesta diagnosi remota inviata. Attesa agente cliente...";
                // The profile is added to a copy, which keeps auth unchanged for the later /result
                // polls.
                var req=new Dictionary<string,object>(auth);req["profile"]="pc";
                var respReq=await call("/request",req);
                var requestId=Convert.ToString(respReq["requestId"]);
                string report=null;
                // Polls every 4 s for at most 90 rounds, about 6 minutes. Only a ready result
                // whose requestId matches this request counts, so a leftover result is ignored.
                for(int wait=0;wait<90;wait++){
                    await Task.Delay(4000);
                    var res=await call("/result",auth);
                    if(Convert.ToBoolean(res["ready"]) && Convert.ToString(res["requestId"])==requestId){report=Convert.ToString(res["report"]);break;}
                }
                // Both a finished timeout and a blank report end here; the catch shows the message
                // and the finally re-enables the button.
                if(string.IsNullOrWhiteSpace(report))throw new System.TimeoutException("Report diagnostico non arrivato. Il tecnico può leggerlo in seguito.");
                aiRemoteOutput.Text=report;
                aiAnswer.Text="2/4 - Il rapporto remoto e stato ottenuto, analisi AI in corso...";
                var plan=await Task.Run(delegate(){return AiRepairAgent.Analyze(report,"diagnosi remota",aiUrl.Text.Trim(),aiToken.Text);});
                var acts=plan.ContainsKey("repair_actions")?AiRepairAgent.FilterPlan(plan["repair_actions"]):new string[0];
                aiAnswer.Text=Convert.ToString(plan["analysis"])+"\r\n\r\nPROCEDURE PROPOSTE:\r\n"+(acts.Length>0?AiRepairAgent.PlanDescription(acts):"Nessuna riparazione suggerita.");
                // When no action is proposed the method returns after showing the analysis, and
                // the finally still re-enables remoteAuto.
                if(acts.Length==0)return;
                // The technician may narrow the list; an empty selection counts as a refusal.
                var chosen=AiRepairAgent.AskTechnicianPlan(this,acts);
                if(chosen.Length==0){aiAnswer.AppendText("\r\nPIANO RIFIUTATO DAL TECNICO.");return;}
                // A second, explicit confirmation is needed before anything is sent; answering No
                // returns without a message.
                if(MessageBox.Show(this,"AUTORIZZI PERSONALMENTE questa esecuzione sul PC remoto?\r\n\r\n"+AiRepairAgent.PlanDescription(chosen)+"\r\n\r\nIl computer cliente può essere incustodito.","Conferma tecnico - riparazione remota",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
                aiAnswer.AppendText("\r\n\r\n3/4 - Intervento remoto avviato. Non è richiesta una persona sul PC cliente se l'autorizzazione incustodita è attiva.");
                var rrq=new Dictionary<string,object>(auth);rrq["actions"]=chosen;
                var repairRes=await call("/repair_request",rrq);
                var id=Convert.ToString(repairRes["requestId"]);
                bool done=false;
                // Waits up to 1080 × 5 s = 5400 s, 90 minutes, and on timeout does not resend
                // /repair_request.
                for(int wait=0;wait<1080;wait++){
                    await Task.Delay(5000);
                    var res=await call("/result",auth);
                    if(Convert.ToBoolean(res["ready"]) && Convert.ToString(res["requestId"])==id){aiRemoteOutput.Text=Convert.ToString(res["report"]);done=true;break;}
                }
                if(!done)throw new System.TimeoutException("Il risultato finale non è arrivato. La richiesta NON è stata ripetuta; controlla lo stato e i log.");
                aiAnswer.AppendText("\r\n4/4 - Il cliente ha restituito il rapporto dopo l'intervento. Verifica il risultato; la risoluzione non è garantita.");
            } catch(Exception ex){aiAnswer.AppendText("\r\nOperazione remota sospesa: "+ex.Message);} finally { remoteAuto.Enabled=true; }
        }
        async void RunAiAnalysis()
        {
            // A selected remote report takes priority over the local text; text starting with
            // "Diagnostica locale" is treated as no report yet.
            string report = selectedRemoteReport!=null ? selectedRemoteReport : diagOutput.Text;
            if(string.IsNullOrWhiteSpace(report) || report.StartsWith("Diagnostica locale")){MessageBox.Show("Esegui prima la diagnosi locale oppure seleziona un rapporto remoto.");return;}
            Uri analysisUri;
            if(!Uri.TryCreate(aiUrl.Text.Trim(), UriKind.Absolute, out analysisUri) || !string.IsNullOrEmpty(analysisUri.UserInfo) || !string.IsNullOrEmpty(analysisUri.Fragment) || !(analysisUri.Scheme==Uri.UriSchemeHttps || (analysisUri.Scheme==Uri.UriSchemeHttp && analysisUri.Host=="127.0.0.1"))){MessageBox.Show("Usa HTTPS per il server remoto; HTTP e consentito solo su 127.0.0.1 per il collaudo locale.");return;}
            if(string.IsNullOrWhiteSpace(aiToken.Text)){MessageBox.Show("Inserisci il token di sessione del server AI.");return;}
            if(MessageBox.Show("Inviare il report diagnostico al server AI? Potrebbe contenere IP, nomi di utenti e dettagli del cliente. Verifica di avere l'autorizzazione e di aver rimosso i dati non necessari.","Invio dati diagnostici",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            // Clearing the old plan first means a failed or aborted analysis leaves nothing for
            // aiApply to run.
            approvedAiPlan = new string[0]; aiApply.Enabled=false;
            aiRun.Enabled=false;aiAnswer.Text="Analisi in corso...";
            try{
                string token=aiToken.Text;
                // The validated URI's AbsoluteUri is sent rather than the raw text box contents.
                Dictionary<string,object> result=await Task.Run(delegate(){return AiRepairAgent.Analyze(report,aiGoal.Text.Trim(),analysisUri.AbsoluteUri,token);});
                aiAnswer.Text=Convert.ToString(result["analysis"]);
                approvedAiPlan = result.ContainsKey("repair_actions") ? AiRepairAgent.FilterPlan(result["repair_actions"]) : new string[0];
                // aiApply becomes usable only when the filtered plan has at least one action.
                aiApply.Enabled = approvedAiPlan.Length > 0;
                if(approvedAiPlan.Length > 0) aiAnswer.AppendText("\r\n\r\nPROCEDURE PREVISTE DALL'AI:\r\n" + AiRepairAgent.PlanDescription(approvedAiPlan) + "\r\nLe riparazioni richiedono l'approvazione del tecnico e una concessione valida del cliente.");
            }catch(System.Net.WebException wex){aiAnswer.Text="Errore connessione server AI: "+wex.Message;}catch(Exception ex){aiAnswer.Text="Analisi non completata: "+ex.Message;}finally{aiRun.Enabled=true;}
        }
    }
}
