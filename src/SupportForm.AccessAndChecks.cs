/*
 * Event handlers for a Windows form that ask the user to confirm, then run station configuration,
 * access grant or revoke, update checks and local diagnostics on a worker thread. Each long
 * operation disables its controls or calls SetBusy(true) first and restores them in finally, so
 * the form is usable again even after a failure. Exceptions are caught and shown in a message box
 * or output text instead of escaping the async void handlers. Enabling needs both the consent
 * checkbox and a Yes answer, and a successful enable or revoke refreshes the displayed state.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace RalvaFen {
public sealed partial class SupportForm:Form{
 async void StartupUpdateCheck(object sender,EventArgs e){
  await RenveRioUpdates.CheckAsync(this,true);
 }
 async void ConfigureOperatorStation(object sender,EventArgs e){
  var b=sender as Button;
  if(MessageBox.Show("Configuro il motore incluso per il server RenveRio. Se RustDesk è già presente, aggiornerò le sue impostazioni di collegamento. L'accesso automatico in ingresso resterà disabilitato.",Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  SetBusy(true); b.Enabled=false;
  try { await Task.Run(()=>Program.ConfigureOperator()); MessageBox.Show("Postazione operatore configurata.",Text); }
  catch(Exception ex) { MessageBox.Show(ex.Message,Text); }
  finally { SetBusy(false); b.Enabled=true; }
 }
 async void Authorize(object sender,EventArgs e){ await EnableAccess(); }
 async void Revoke(object sender,EventArgs e){ await RevokeAccess(); }
 async Task EnableAccess() {
  if(!consent.Checked)return;
  if(MessageBox.Show("Verrà installato o configurato il motore RustDesk incluso, con avvio automatico. Se RustDesk è già presente, le sue impostazioni di collegamento verranno sostituite con quelle RenveRio.\n\nConfermi l'autorizzazione per il periodo selezionato?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes)return;
  SetBusy(true); status.Text="Configurazione in corso…";
  // The duration selection maps to hours by position: index 0 gives 1, 1 gives 4, 2 gives 8 and 3
  // gives 0. An index outside 0..3, such as -1 with nothing selected, throws and is reported by
  // the catch below.
  try { int hours=new[]{1,4,8,0}[duration.SelectedIndex]; await Task.Run(()=>Program.Enable(hours,false)); RefreshState(); }
  catch(Exception ex) { status.Text="Attivazione non completata"; MessageBox.Show(ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error); }
  finally { SetBusy(false); }
 }
 async Task RevokeAccess() { SetBusy(true); status.Text="Revoca in corso…"; try { await Task.Run(()=>Program.Revoke()); RefreshState(); } catch(Exception ex){status.Text="Revoca da verificare"; MessageBox.Show(ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Error);} finally {SetBusy(false);} }
 async void CheckUpdates(object sender,EventArgs e) { await RenveRioUpdates.CheckAsync(this,false);}
 async void ForceUpdate(object sender,EventArgs e) { await RenveRioUpdates.CheckAsync(this,false);}
 void RequestDiagnosis(string profile) { RemoteAction("/request",profile); }

 async void Diagnostic(Button button,TextBox output,string label,string[] commands){
  if(MessageBox.Show("Eseguire controlli diagnostici in sola lettura su QUESTO computer?\nNon saranno eseguiti comandi sul PC remoto.","RenveRio Diagnostica",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
  // Disabling the button stops a second run from starting while this one is working, and the
  // timestamped header replaces any earlier output.
  button.Enabled=false; output.Text="Controllo "+label+" - "+DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")+"\r\n";
  try {
   string result=await Task.Run(()=>{
    var sb=new System.Text.StringBuilder();
    // A failure in one command is written to the log and the loop moves on to the next command.
    foreach(string c in commands){
     sb.AppendLine("\r\n> "+c);
     try{using(var p=new System.Diagnostics.Process()){
     p.StartInfo=new System.Diagnostics.ProcessStartInfo("cmd.exe","/d /c "+c){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.Default};
     // Both streams are read asynchronously before waiting, so a full output or error pipe cannot
     // block the child process while the code waits for it to exit.
     p.Start();var so=p.StandardOutput.ReadToEndAsync();var se=p.StandardError.ReadToEndAsync();
     // On timeout, an error from Kill is ignored and the command's output is not collected.
     if(!p.WaitForExit(12000)){try{p.Kill();}catch{}sb.AppendLine("Tempo massimo superato (12 secondi): controllo interrotto.");continue;}
     string outText=so.GetAwaiter().GetResult();string errText=se.GetAwaiter().GetResult();
     // Output is capped at 25000 characters and error text at 12000, so one noisy command cannot
     // flood the text box.
     sb.AppendLine(outText.Length>25000?outText.Substring(0,25000)+"\n[output troncato]":outText);
     if(!string.IsNullOrWhiteSpace(errText))sb.AppendLine("Errori del comando:\n"+(errText.Length>12000?errText.Substring(0,12000)+"\n[errori troncati]":errText));
     if(p.ExitCode!=0)sb.AppendLine("Codice uscita: "+p.ExitCode);
     }}catch(Exception ex){sb.AppendLine("Errore: "+ex.Message);}
   }
   return sb.ToString();});
   // This runs after the await has resumed on the form's context, so the text box is updated from
   // the UI thread.
   output.AppendText(result);
  } catch(Exception ex) { output.AppendText("\r\nErrore: "+ex.Message); } finally { button.Enabled=true; }
 }
}
}
