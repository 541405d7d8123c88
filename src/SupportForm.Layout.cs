using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalvaFen {
public sealed partial class SupportForm : Form {
 TecnoPage dashboard,centralPage,remotePage,diagnosticPage,recoveryPage,operatorPage,reportPage,aiPage,privacyPage,settingsPage,agentPage,remoteAiPage;
 TableLayoutPanel layout,nav,dash,quickGrid,centralButtons; FlowLayoutPanel actionGrid,recoveryPanel; NeonHeader header; TabControl tabs; Panel screen,central,centralGridHost,fileDrop;
 RemoteDesktopHost remoteHost; Label logo,preview,centralStatus,recoveryStatus,agentStatus,linkedSession;
 Button start,desktop,serverConnect,diag,copyResult,saveDiag,troubleshoot,copyReport,report,recoveryScanStart,startRemoteQuick,remoteSettingsQuick,removeRelayQuick,configureStation,startFileTransfer,attachRemote,detachRemote,fullscreen,copyAiAnswer,addLocalFiles,addLocalFolder,clearStaged,remoteSendFiles,remoteSend;
 Button goCentralRemote,goCentralTransfer,goCentralRecent,goCentralPermission,goCentralAnalysis,technicianQuick,customerSupport,quickRecovery,quickDiagnostics,quickAiScript,quickRemoteSupport,readRemoteReport,sendRemoteReport,quickWindows,quickOptimize,quickAi,portableDiag,aiApply,aiRun,autopilot,remoteAuto,agentPair,agentStop;
 TextBox diagOutput,remoteIdQuick,operatorIdForTransfer,aiRemoteOutput,aiAnswer,remoteWindowsOutput,aiUrl,aiToken,aiGoal,agentRelay,agentDetails;
 ListBox serverList,dropZone; Timer checkTimer,agentTimer;
 readonly List<string> stagedFiles=new List<string>(); readonly List<CheckBox> supports=new List<CheckBox>(),techniques=new List<CheckBox>(); readonly List<Button> centralTiles=new List<Button>();
 readonly string[] supportNames={"Disco interno del PC","Chiavetta USB / disco esterno","Scheda di memoria (SD, microSD)","NAS di rete","Server aziendale","PC remoto","Volume RAID"};
 readonly string[] techniqueNames={"Ricerca file cancellati","Recupero per firma (file carving)","Analisi partizioni perse","Lettura settori danneggiati","Ricostruzione cartelle","Foto e video","Documenti Office e PDF","Archivi e posta"};
 int centralIndex,navIndex; bool tnFullScreen; FormBorderStyle tnSavedBorder; FormWindowState tnSavedState; Rectangle tnSavedBounds; float tnRow0,tnRow1,tnRow3,tnDash0,tnDash1;
 // Relay state read by AgentTimer_Tick and written by AgentLink: one store for both.
 string remoteIdQuickForDiagnostic,agentSession,agentToken,agentUrl,selectedRemoteReport; bool agentRunning,agentPolling,remoteBusy; string[] approvedAiPlan=new string[0];
 /// <summary>
 /// This is assigned once in the constructor. It must exist before the Click handlers that call
 /// Connect or RemoteAction can run.
 /// </summary>
 readonly AgentLink agentLink;

 public SupportForm(){
  // The session is created before any control, because RefreshLinkedSession at the end of the
  // constructor reads it.
  diagnosticSession=new AuthorizedDiagnosticSession();
  ClientSize=new Size(1200,820); MinimumSize=new Size(980,700); StartPosition=FormStartPosition.CenterScreen; KeyPreview=true;
  layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Margin=new Padding(0)};
  // The rows are header 82, navigation 96, tabs taking the rest, and a 30-pixel status line.
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute,82)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,96)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute,30));
  Controls.Add(layout);
  header=new NeonHeader{Dock=DockStyle.Fill,Margin=new Padding(0)};
  logo=new Label{Text="RENVERIO  /  CONSOLE TECNICO",AutoSize=true,Left=20,Top=14,BackColor=Color.Transparent,ForeColor=Color.White,Font=new Font("Segoe UI Semibold",17F,FontStyle.Bold)}; header.Controls.Add(logo);
  nav=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,RowCount=2,Margin=new Padding(0)};
  // Five equal columns, 20% each.
  for(int i=0;i<5;i++)nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20F));
  tabs=new TabControl{Dock=DockStyle.Fill};
  preview=new Label{Dock=DockStyle.Fill,Text="Pronto."};
  layout.Controls.Add(header,0,0); layout.Controls.Add(nav,0,1); layout.Controls.Add(tabs,0,2); layout.Controls.Add(preview,0,3);
  dashboard=Page("Home"); centralPage=Page("RenveRio"); remotePage=Page("Supporto remoto"); diagnosticPage=Page("Diagnostica"); recoveryPage=Page("Recupero dati"); operatorPage=Page("Manutenzione");
  reportPage=Page("Rapporto IT"); aiPage=Page("Assist AI"); remoteAiPage=Page("Diagnostica remota"); privacyPage=Page("Privacy"); settingsPage=Page("Aggiornamento"); agentPage=Page("Amministrazione");

  // Dashboard: action buttons, the four AI quick profiles, and the screen with the tiles or the embedded desktop.
  dash=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};
  // Actions get 150 pixels and the quick profiles 52. The screen fills what remains.
  dash.RowStyles.Add(new RowStyle(SizeType.Absolute,150)); dash.RowStyles.Add(new RowStyle(SizeType.Absolute,52)); dash.RowStyles.Add(new RowStyle(SizeType.Percent,100));
  dashboard.Controls.Add(dash);
  actionGrid=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true};
  quickGrid=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=4,RowCount=1};
  for(int i=0;i<4;i++)quickGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25F));
  screen=new Panel{Dock=DockStyle.Fill};
  dash.Controls.Add(actionGrid,0,0); dash.Controls.Add(quickGrid,0,1); dash.Controls.Add(screen,0,2);
  central=new Panel{Dock=DockStyle.Fill}; centralGridHost=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
  centralButtons=new TableLayoutPanel{Dock=DockStyle.Top,Padding=new Padding(4)}; centralStatus=new Label{Dock=DockStyle.Bottom,Height=30};
  centralGridHost.Controls.Add(centralButtons); central.Controls.Add(centralGridHost); central.Controls.Add(centralStatus);
  remoteHost=new RemoteDesktopHost{Dock=DockStyle.Fill,Visible=false,BackColor=Color.Black};
  // Both children fill the screen. The remote host starts hidden, so the central panel shows until
  // a desktop is embedded.
  screen.Controls.Add(central); screen.Controls.Add(remoteHost);
  goCentralRemote=Add(actionGrid,"Connetti a un PC"); goCentralTransfer=Add(actionGrid,"Trasferimento file"); goCentralRecent=Add(actionGrid,"ID recenti");
  goCentralPermission=Add(actionGrid,"Permesso di accesso"); goCentralAnalysis=Add(actionGrid,"Analisi AI"); technicianQuick=Add(actionGrid,"Agente tecnico"); customerSupport=Add(actionGrid,"Privacy cliente");
  quickRecovery=Add(actionGrid,"Recupero dati"); quickDiagnostics=Add(actionGrid,"Diagnostica"); quickAiScript=Add(actionGrid,"Script guidato AI"); quickRemoteSupport=Add(actionGrid,"Supporto remoto");
  remoteIdQuick=new TextBox{Width=150}; actionGrid.Controls.Add(new Label{Text="ID remoto:",AutoSize=true,Margin=new Padding(3,10,0,0)}); actionGrid.Controls.Add(remoteIdQuick);
  startRemoteQuick=Add(actionGrid,"Connetti"); remoteSettingsQuick=Add(actionGrid,"Impostazioni server"); removeRelayQuick=Add(actionGrid,"Rimuovi server RenveRio"); configureStation=Add(actionGrid,"Configura postazione");
  // Nothing is embedded at start, so detach begins disabled.
  attachRemote=Add(actionGrid,"Incorpora desktop"); detachRemote=Add(actionGrid,"Sgancia desktop"); detachRemote.Enabled=false; fullscreen=Add(actionGrid,"SCHERMO INTERO");
  quickWindows=Add(actionGrid,"Controllo Windows remoto"); quickOptimize=Add(actionGrid,"Ottimizza Windows remoto"); quickAi=Add(actionGrid,"Diagnosi AI locale");

  Flow(centralPage).Controls.Add(Note("RenveRio Assistenza permette a un tecnico autorizzato di aiutarti sul tuo PC. Il tecnico si collega solo dopo il tuo consenso, e puoi revocarlo in ogni momento. Diagnosi e riparazioni sono sempre mostrate e registrate."));

  // Remote support: the grant on the left, the connect block and the access password on the right.
  var grant=new FlowLayoutPanel{Dock=DockStyle.Left,Width=400,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
  remotePage.Controls.Add(grant);
  status=new Label{Width=380,Height=48}; id=new Label{Width=380,Height=34,Font=new Font("Segoe UI",16F,FontStyle.Bold)};
  consent=new CheckBox{Text="Il cliente autorizza l'accesso remoto per il periodo scelto",Width=380,Height=46};
  // DropDownList blocks free text, and index 0 makes sure a duration is always selected.
  duration=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=200}; duration.Items.AddRange(new object[]{"1 ora","4 ore","8 ore","Fino alla revoca"}); duration.SelectedIndex=0;
  activate=MakeLightButton("Autorizza accesso"); revoke=MakeLightButton("Revoca accesso");
  target=new TextBox{Width=200}; connect=MakeLightButton("Connetti all'ID"); serverList=new ListBox{Width=380,Height=120}; serverConnect=MakeLightButton("Connetti all'ID scelto");
  foreach(Control c in new Control[]{status,Note("ID di questo PC:"),id,consent,duration,activate,revoke,Note("ID remoto:"),target,connect,Note("ID recenti (doppio clic per connettere):"),serverList,serverConnect})grant.Controls.Add(c);
  // The password box is read-only and masked. RefreshState fills it only while access is enabled.
  start=new NeonButton{Text="AVVIA ASSISTENZA REMOTA"}; password=new TextBox{Left=510,ReadOnly=true,UseSystemPasswordChar=true}; spoken=new Label{Height=90,Visible=false};
  // A fixed-size box, so the right-anchored block keeps the places InstallTransferModeUi gives it.
  var connectBox=new Panel{Left=400,Top=0,Size=new Size(730,420)}; remotePage.Controls.Add(connectBox);
  connectBox.Controls.Add(start); connectBox.Controls.Add(password); connectBox.Controls.Add(spoken);

  var diagFlow=Flow(diagnosticPage);
  diag=Add(diagFlow,"Diagnosi su questo PC"); portableDiag=Add(diagFlow,"Diagnosi portatile (PowerShell)"); copyResult=Add(diagFlow,"Copia risultato"); saveDiag=Add(diagFlow,"Salva .txt"); troubleshoot=Add(diagFlow,"Triage locale"); copyReport=Add(diagFlow,"Copia prompt AI");
  diagOutput=Output(diagFlow,"Diagnostica locale: premi 'Diagnosi su questo PC'.");

  recoveryPanel=Flow(recoveryPage);
  recoveryStatus=Note("Seleziona supporti e tecniche, poi avvia il motore locale."); recoveryScanStart=MakeLightButton("Avvia motore di recupero");

  var opFlow=Flow(operatorPage);
  var runOperator=Add(opFlow,"Configura postazione operatore"); runOperator.Click+=ConfigureOperatorStation;
  desktop=Add(opFlow,"Apri finestra RustDesk");
  opFlow.Controls.Add(Note("ID recenti:")); recentList=new ListBox{Width=400,Height=110}; opFlow.Controls.Add(recentList);
  opFlow.Controls.Add(Note("ID RustDesk del computer operatore:")); operatorIdForTransfer=new TextBox{Width=200}; opFlow.Controls.Add(operatorIdForTransfer);
  startFileTransfer=Add(opFlow,"Apri trasferimento file RenveRio");
  opFlow.Controls.Add(Note("File preparati (trascina qui file o cartelle):")); dropZone=new ListBox{Width=700,Height=130,AllowDrop=true}; opFlow.Controls.Add(dropZone);
  // Only file drops show the copy cursor. Any other data is refused.
  dropZone.DragEnter+=delegate(object s,DragEventArgs a){a.Effect=a.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;};
  addLocalFiles=Add(opFlow,"Aggiungi file"); addLocalFolder=Add(opFlow,"Aggiungi cartella"); clearStaged=Add(opFlow,"Svuota"); remoteSendFiles=Add(opFlow,"Invia all'ID remoto (Supporto remoto)");
  remoteSend=Add(opFlow,"Invio remoto"); fileDrop=new Panel(); opFlow.Controls.Add(fileDrop);

  var repFlow=Flow(reportPage);
  repFlow.Controls.Add(Note("Invia il rapporto diagnostico (locale o remoto selezionato) al server AI configurato in 'Assist AI'."));
  report=Add(repFlow,"Invia rapporto al server AI");

  var aiFlow=Flow(aiPage);
  aiFlow.Controls.Add(Note("Server AI:")); aiUrl=new TextBox{Width=500,Text="https://ai.renverio.example/analyze"}; aiFlow.Controls.Add(aiUrl);
  aiFlow.Controls.Add(Note("Token di sessione:")); aiToken=new TextBox{Width=500,UseSystemPasswordChar=true}; aiFlow.Controls.Add(aiToken);
  aiFlow.Controls.Add(Note("Obiettivo:")); aiGoal=new TextBox{Width=700,Text="Individua la causa dei problemi e proponi interventi sicuri"}; aiFlow.Controls.Add(aiGoal);
  aiRun=Add(aiFlow,"Analizza report con AI"); aiApply=Add(aiFlow,"Esegui piano AI"); aiApply.Enabled=false; autopilot=Add(aiFlow,"Diagnosi e intervento automatico"); copyAiAnswer=Add(aiFlow,"Copia risposta");
  aiAnswer=Output(aiFlow,"");
  // The static client follows both boxes on every edit. The token starts empty, matching the empty
  // box.
  aiUrl.TextChanged+=delegate{RemotePortalClient.Url=aiUrl.Text;}; aiToken.TextChanged+=delegate{RemotePortalClient.Token=aiToken.Text;}; RemotePortalClient.Url=aiUrl.Text; RemotePortalClient.Token="";

  var raFlow=Flow(remoteAiPage);
  // Each handler captures its own copy of the profile, so every button requests its own profile.
  foreach(string p in new[]{"pc","printer","server"}){string profile=p; Add(raFlow,"Richiedi diagnosi "+profile).Click+=delegate{RequestDiagnosis(profile);};}
  Add(raFlow,"Leggi rapporto").Click+=delegate{RemoteAction("/result","pc");};
  readRemoteReport=Add(raFlow,"Seleziona rapporto per l'AI"); sendRemoteReport=Add(raFlow,"Invia rapporto selezionato all'AI"); remoteAuto=Add(raFlow,"Scansione AI remota completa");
  aiRemoteOutput=Output(raFlow,"In attesa di una richiesta al PC remoto."); remoteWindowsOutput=Output(raFlow,"");

  Flow(privacyPage).Controls.Add(Note("Privacy: i rapporti diagnostici possono contenere nomi del PC, utenti, indirizzi IP e dettagli della rete. Restano su questo PC finche il tecnico non li invia, sempre dopo una conferma. Il cliente puo revocare l'accesso in ogni momento."));

  var setFlow=Flow(settingsPage);
  setFlow.Controls.Add(Note("Gli aggiornamenti sono scaricati solo dal canale firmato RenveRio e verificati con firma RSA e SHA-256."));
  Add(setFlow,"Controlla aggiornamenti").Click+=CheckUpdates; Add(setFlow,"Forza aggiornamento").Click+=ForceUpdate;

  var agFlow=Flow(agentPage);
  agFlow.Controls.Add(Note("Relay RenveRio:")); agentRelay=new TextBox{Width=500,Text="https://relay.renverio.example"}; agFlow.Controls.Add(agentRelay);
  agentPair=Add(agFlow,"Abbina agente"); agentStop=Add(agFlow,"Ferma agente"); agentStop.Enabled=false;
  agentStatus=Note("Agente non attivo"); agFlow.Controls.Add(agentStatus); linkedSession=Note(""); agFlow.Controls.Add(linkedSession);
  agentDetails=Output(agFlow,"");

  // The agent polls every 4 seconds. The startup check fires once, 3 seconds after the window is
  // shown.
  checkTimer=new Timer{Interval=3000}; agentTimer=new Timer{Interval=4000};
  // The startup check runs once, shortly after the console opens.
  checkTimer.Tick+=delegate{checkTimer.Stop();}; checkTimer.Tick+=StartupUpdateCheck; agentTimer.Tick+=AgentTimer_Tick;
  activate.Click+=Authorize; revoke.Click+=Revoke;
  portableDiag.Click+=PortableDiag_Click; aiApply.Click+=AiApply_Click; aiRun.Click+=delegate{RunAiAnalysis();}; autopilot.Click+=delegate{RunAiAutopilot();}; remoteAuto.Click+=delegate{RunRemoteAiScan();};
  detachRemote.Click+=delegate{remoteHost.RaiseDetached();};
  // AgentLink must be built after agentPair and agentStop exist, because its constructor
  // subscribes to their Click events.
  agentLink=new AgentLink(this); FormClosed+=agentLink.OnFormClosed;
  InstallTecnoNavigation(); InstallCentralDashboard(); InstallEvents(); InstallRemoteAiTab(); InstallCtrlDetach(); InstallTransferModeUi();
  // The start button and status come after the check boxes that InstallEvents adds.
  recoveryPanel.Controls.Add(recoveryScanStart); recoveryPanel.Controls.Add(recoveryStatus);
  NeonSkin.Client(this);
  ShowHistory(ReadHistory()); RefreshState(); RefreshLinkedSession();
  // The check timer starts only on Shown, so the startup check never runs before the window is
  // visible.
  Shown+=delegate{checkTimer.Start();};
 }

 /// <summary>
 /// Tabs appear in the order the pages are created.
 /// </summary>
 TecnoPage Page(string title){ var p=new TecnoPage(title); tabs.TabPages.Add(p); return p; }
 // Buttons line up in rows; every other control starts a line of its own.
 static FlowLayoutPanel Flow(Control page){
  var f=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true}; page.Controls.Add(f);
  // A non-button added to the panel gets breaks both before and after it. Its predecessor breaks
  // so it starts a line, and it breaks so the next control starts another. The first control has
  // no predecessor to mark.
  f.ControlAdded+=(s,e)=>{ if(e.Control is Button)return; int i=f.Controls.GetChildIndex(e.Control); if(i>0)f.SetFlowBreak(f.Controls[i-1],true); f.SetFlowBreak(e.Control,true); };
  return f;
 }
 /// <summary>
 /// Notes longer than 90 characters get 64 pixels of height for wrapped lines; shorter ones get 26.
 /// </summary>
 static Label Note(string text){ return new Label{Text=text,Width=760,AutoSize=false,Height=text.Length>90?64:26}; }
 Button Add(Control parent,string text){ var b=MakeLightButton(text); parent.Controls.Add(b); return b; }
 static TextBox Output(Control parent,string text){ var t=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=true,Width=940,Height=300,Font=new Font("Consolas",9.5F),Text=text}; parent.Controls.Add(t); return t; }
 Button MakeTileButton(string label){ return new NeonButton{Text=label,Dock=DockStyle.Fill,Margin=new Padding(6),Font=new Font("Segoe UI",11F,FontStyle.Bold)}; }
 Button MakeLightButton(string label){ return new Button{Text=label,AutoSize=true,MinimumSize=new Size(150,34),Dock=DockStyle.None,Margin=new Padding(4),BackColor=Color.FromArgb(36,52,80),ForeColor=Color.White,FlatStyle=FlatStyle.Flat}; }

 /// <summary>
 /// While busy, both access buttons are off. Clearing busy recomputes them from the stored state.
 /// </summary>
 void SetBusy(bool b){ busy=b; UseWaitCursor=b; if(b){activate.Enabled=revoke.Enabled=false;} else RefreshState(); }
 void RefreshState(){
  try{
   var s=Program.LoadState();
   // An empty ExpiresUtc means until revocation. Any other value is parsed and shown as local
   // HH:mm, and a malformed value throws into the catch below.
   status.Text=s.Enabled?(s.MaintenanceGranted?"Accesso e manutenzione incustodita AUTORIZZATI":"Accesso remoto AUTORIZZATO")+(s.ExpiresUtc!=""?" fino alle "+DateTime.Parse(s.ExpiresUtc).ToLocalTime().ToString("HH:mm"):" fino alla revoca"):"Accesso remoto NON autorizzato";
   // The device id and password are shown only while access is enabled.
   id.Text=s.Enabled?s.DeviceId:"—"; password.Text=s.Enabled?Program.ReadPassword():"";
   spoken.Text=Spell(password.Text);
   // When not busy, exactly one of revoke and activate is enabled.
   revoke.Enabled=s.Enabled&&!busy; activate.Enabled=!s.Enabled&&!busy;
  }catch(Exception ex){ status.Text="Verifica accesso non riuscita: "+ex.Message; id.Text="—"; password.Text=spoken.Text=""; revoke.Enabled=activate.Enabled=!busy; }
 }
 // The password spelled out for reading it over the phone.
 static string Spell(string text){
  string[] digits={"zero","uno","due","tre","quattro","cinque","sei","sette","otto","nove"};
  // For example, "a7B" becomes "a minuscola, sette, B maiuscola". Characters that are neither
  // digits nor letters are read as themselves.
  return string.Join(", ",text.Select(c=>char.IsDigit(c)?digits[c-'0']:char.IsLetter(c)?c+(char.IsUpper(c)?" maiuscola":" minuscola"):c.ToString()));
 }

 static string HistoryFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenveRio","Assistenza","id-recenti.txt"); } }
 /// <summary>
 /// A missing file gives an empty history, and blank lines are dropped.
 /// </summary>
 static string[] ReadHistory(){ return File.Exists(HistoryFile)?File.ReadAllLines(HistoryFile).Where(x=>x.Trim()!="").ToArray():new string[0]; }
 void SaveHistory(string remoteId){
  // The newest id goes first, any older copy of it is removed, and the list keeps 20 entries.
  // Saving "X" over [A, X, B] gives [X, A, B].
  string[] ids=new[]{remoteId}.Concat(ReadHistory().Where(x=>x!=remoteId)).Take(20).ToArray();
  Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile)); File.WriteAllLines(HistoryFile,ids);
  ShowHistory(ids);
 }
 /// <summary>
 /// Both lists are cleared and refilled from the same ids, so they always match.
 /// </summary>
 void ShowHistory(string[] ids){ foreach(ListBox l in new[]{recentList,serverList}){ l.Items.Clear(); l.Items.AddRange(ids); } }
 void RefreshLinkedSession(){
  linkedSession.Text=diagnosticSession.Ready?"Diagnostica abbinata: sessione "+diagnosticSession.Session+(string.IsNullOrEmpty(diagnosticSession.RemoteId)?"":" per l'ID "+diagnosticSession.RemoteId):"Diagnostica relay non abbinata.";
 }

 /// <summary>
 /// The task is already complete when returned. The work happens in ConnectClicked.
 /// </summary>
 Task Connect(){ agentLink.ConnectClicked(this,EventArgs.Empty); return Task.FromResult(0); }
 Task ConnectToServer(){
  if(serverList.SelectedItem==null){ MessageBox.Show("Scegli un ID dall'elenco.",Text); return Task.FromResult(0); }
  target.Text=serverList.SelectedItem.ToString(); return Connect();
 }
 Task OpenDesktop(){ try{ Program.StartInteractiveEngine(""); }catch(Exception ex){ MessageBox.Show(ex.Message,Text); } return Task.FromResult(0); }
 async Task ConfigureRemote(bool remove){
  SetBusy(true);
  try{ await Task.Run(()=>Program.ConfigureOperator(remove)); removeRelayQuick.Visible=!remove; MessageBox.Show(remove?"Impostazioni del server RenveRio rimosse dal motore.":"Motore collegato al server RenveRio. L'accesso in ingresso resta disabilitato.",Text); }
  catch(Exception ex){ MessageBox.Show(ex.Message,Text); }
  finally{ SetBusy(false); }
 }
 void RemoteAction(string path,string profile){ agentLink.Request(path,profile); }
 Task HealthPost(string path){ RemoteAction(path,"pc"); return Task.FromResult(0); }
 Task RunAiGuidedScript(){ RunAiAutopilot(); return Task.FromResult(0); }
 Task SendReport(){ RunAiAnalysis(); return Task.FromResult(0); }
 Task RunDiagnostics(){
  Diagnostic(diag,diagOutput,"PC locale",new[]{"ver","systeminfo","ipconfig /all","wmic logicaldisk get caption,freespace,size","sc query spooler"});
  return Task.FromResult(0);
 }
 string SendRemoteRepairPlan(string[] plan){ return AiRepairAgent.RequestRemoteRepair(diagnosticSession.Relay,diagnosticSession.Session,diagnosticSession.Token,plan); }

 /// <summary>
 /// Reads the Diagnostic output block by block ("> command") and names each command that timed
 /// out, failed to start, wrote errors or ended with a non-zero code.
 /// </summary>
 static string LocalTriage(string text){
  // Each block must start after a newline with "> ". Text before the first such line, including a
  // command on the very first line, is skipped.
  string[] blocks=text.Replace("\r","").Split(new[]{"\n> "},StringSplitOptions.None).Skip(1).ToArray();
  if(blocks.Length==0)return "TRIAGE LOCALE: nessun risultato diagnostico da esaminare, esegui prima la diagnosi.";
  var found=new List<string>();
  foreach(string block in blocks){
   string[] lines=block.Split('\n'); var why=new List<string>();
   if(block.Contains("Tempo massimo superato"))why.Add("tempo scaduto");
   if(lines.Any(l=>l.StartsWith("Errore: ")))why.Add("avvio non riuscito");
   if(block.Contains("Errori del comando:"))why.Add("ha scritto errori");
   // The block is flagged whenever this line is present. The value itself is not compared with
   // zero here.
   var code=Regex.Match(block,@"Codice uscita: (-?\d+)"); if(code.Success)why.Add("codice di uscita "+code.Groups[1].Value);
   // The first line of a block is the command text after "> ".
   if(why.Count>0)found.Add("- "+lines[0].Trim()+": "+string.Join(", ",why));
  }
  return found.Count==0?"TRIAGE LOCALE: nessun comando ha segnalato errori, timeout o codici di uscita diversi da zero.":"TRIAGE LOCALE - comandi da verificare:\r\n"+string.Join("\r\n",found);
 }
 static void RunPowerShell(string args){
  using(var p=Process.Start(new ProcessStartInfo("powershell.exe",args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true})){
   // Stdout is drained asynchronously while stderr is read, so neither pipe can fill and stall the
   // child. WaitForExit then lets ExitCode be read.
   var output=p.StandardOutput.ReadToEndAsync(); string error=p.StandardError.ReadToEnd(); p.WaitForExit();
   // The message prefers stderr and falls back to stdout when stderr is blank.
   if(p.ExitCode!=0)throw new InvalidOperationException("PowerShell terminato con codice "+p.ExitCode+": "+(error.Trim()!=""?error.Trim():output.Result.Trim()));
  }
 }
 // Embedding needs the Windows window API; where it is missing the separate window stays in use.
 static bool AttachRustDesk(Process engine,RemoteDesktopHost host){ try{ return host.Attach(engine); }catch(Exception){ return false; } }

 internal static string agentPost(string url,string path,string json){
  using(WebClient client=new WebClient()){ client.Encoding=Encoding.UTF8; client.Headers[HttpRequestHeader.ContentType]="application/json"; return client.UploadString(url.TrimEnd('/')+path,"POST",json); }
 }
 static string PostAgentPoll(string url,string json){ return agentPost(url,"/poll",json); }
 static string PostAgentResult(string url,string json){ return agentPost(url,"/report",json); }
 static Task<Dictionary<string,object>> PostRelayAsync(string url,string path,Dictionary<string,object> body){
  string json=Program.Json.Serialize(body);
  // Serialization runs on the calling thread. The request and its parsing run on the thread pool.
  return Task.Run(()=>Program.Json.Deserialize<Dictionary<string,object>>(agentPost(url,path,json)));
 }

 private sealed partial class AgentLink {
  readonly SupportForm form;
  /// <summary>
  /// The buttons are reached through the form's properties, so the form must have created them
  /// first.
  /// </summary>
  public AgentLink(SupportForm form){ this.form=form; agentPair.Click+=delegate{PairAgent();}; agentStop.Click+=delegate{StopAgent();}; }
  public void Request(string path,string profile){ SendRelayRequest(path,profile); }
  // AgentLink works on the console's own controls and relay state, never on copies.
  Timer checkTimer{get{return form.checkTimer;}} Timer agentTimer{get{return form.agentTimer;}}
  TextBox remoteIdQuick{get{return form.remoteIdQuick;}} TextBox agentRelay{get{return form.agentRelay;}} TextBox agentDetails{get{return form.agentDetails;}} TextBox aiRemoteOutput{get{return form.aiRemoteOutput;}}
  Button agentPair{get{return form.agentPair;}} Button agentStop{get{return form.agentStop;}} Label agentStatus{get{return form.agentStatus;}}
  string remoteIdQuickForDiagnostic{get{return form.remoteIdQuickForDiagnostic;}set{form.remoteIdQuickForDiagnostic=value;}}
  string agentSession{get{return form.agentSession;}set{form.agentSession=value;}} string agentToken{get{return form.agentToken;}set{form.agentToken=value;}} string agentUrl{get{return form.agentUrl;}set{form.agentUrl=value;}}
  bool agentRunning{get{return form.agentRunning;}set{form.agentRunning=value;}} bool remoteBusy{get{return form.remoteBusy;}set{form.remoteBusy=value;}}
 }
}

/// <summary>
/// Hosts the engine's remote-desktop window inside the console through the Windows window API.
/// </summary>
sealed class RemoteDesktopHost : Panel {
 [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child,IntPtr parent);
 [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr window,int index);
 [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr window,int index,int value);
 [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr window,int x,int y,int width,int height,bool repaint);
 /// <summary>
 /// The style index and the caption and sizing-border bits are removed on attach so the embedded
 /// window has no frame.
 /// </summary>
 const int GwlStyle=-16, Frame=0x00C00000|0x00040000;
 IntPtr window; int savedStyle;
 public event EventHandler DesktopDetached;
 public bool Attach(Process engine){
  // The style is read before reparenting so Detach can restore it exactly.
  IntPtr handle=engine.MainWindowHandle; int style=GetWindowLong(handle,GwlStyle);
  // A zero result means reparenting failed. No field has changed at that point.
  if(SetParent(handle,Handle)==IntPtr.Zero)return false;
  window=handle; savedStyle=style; SetWindowLong(window,GwlStyle,style&~Frame);
  // The console gets its central panel back when the engine window goes away.
  engine.EnableRaisingEvents=true; engine.Exited+=delegate{ if(!IsDisposed)BeginInvoke((Action)RaiseDetached); };
  return true;
 }
 /// <summary>
 /// This does nothing while no window is attached.
 /// </summary>
 public void Fit(){ if(window!=IntPtr.Zero)MoveWindow(window,0,0,ClientSize.Width,ClientSize.Height,true); }
 /// <summary>
 /// Detaching restores the style and gives the window back to the desktop. Clearing the handle
 /// makes a second call do nothing.
 /// </summary>
 public void Detach(){ if(window==IntPtr.Zero)return; SetWindowLong(window,GwlStyle,savedStyle); SetParent(window,IntPtr.Zero); window=IntPtr.Zero; }
 /// <summary>
 /// The handler is copied first so an unsubscribe between the null check and the call cannot leave
 /// it null.
 /// </summary>
 public void RaiseDetached(){ var handler=DesktopDetached; if(handler!=null)handler(this,EventArgs.Empty); }
}
}
