/*
 * A Windows remote-assistance client: with no arguments it opens a consent window, otherwise the
 * first argument picks one action such as granting access, revoking, installing or running an
 * unattended agent, a local repair or an update. Granting drives a bundled remote-desktop engine
 * through its command line, sets a random password and saves a JSON access state, which the agent
 * rereads before and during its work. The agent runs as a SYSTEM boot task that polls a relay for
 * repair or diagnostic requests, runs an embedded hash-checked PowerShell script and posts the
 * report back. Revoking stops the task and deletes the state, password, enrollment and receipt
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing;

namespace RalvaFen
{
    /// <summary>
    /// Installs, runs and removes the unattended agent; its relay config and last-request receipt
    /// are encrypted with machine-scope DPAPI so the elevated installer and the SYSTEM task can
    /// both decrypt them.
    /// </summary>
    static class UnattendedAgent
    {
        /// <summary>
        /// The same name is used to create, run, end and delete the scheduled task, so it must stay
        /// identical in all four places.
        /// </summary>
        const string TaskName = "RenveRio Assistenza - manutenzione autorizzata";
        /// <summary>
        /// Lowercase hex SHA-256 that ExtractRepairScript compares against the extracted script; it
        /// must change whenever the embedded script changes.
        /// </summary>
        const string ScriptSha = "7a1030f63c53f6fd7a032ce3783973142f29aab18e7e7bf2c845b45c553da200";
        static string Post(string uri, string path, Dictionary<string, object> data)
        {
            using(WebClient client=new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType]="application/json";
                return client.UploadString(uri.TrimEnd('/')+path,"POST",Program.Json.Serialize(data));
            }
        }
        internal static void ValidateRelay(string relay)
        {
            Uri parsed;
            if(!Uri.TryCreate(relay,UriKind.Absolute,out parsed)||!String.IsNullOrEmpty(parsed.UserInfo)||
               (parsed.Scheme!=Uri.UriSchemeHttps&&
                (parsed.Scheme!=Uri.UriSchemeHttp||(parsed.Host!="localhost"&&parsed.Host!="127.0.0.1")||parsed.Port!=8790)))
                throw new InvalidOperationException("Solo HTTPS per l'agente remoto. HTTP consentito su localhost:8790 per collaudo.");
        }
        static readonly string Enrollment=Path.Combine(Program.DataDir,"agent-config.bin");
        static readonly string ReceiptFile=Path.Combine(Program.DataDir,"agent-ultima-richiesta.bin");
        /// <summary>
        /// Completed stays false while a request runs, so a receipt with the same RequestId and
        /// Completed false shows that a run was interrupted.
        /// </summary>
        internal sealed class Receipt{public string RequestId="";public bool Completed;public string Report="";}
        /// <summary>
        /// A missing, undecryptable or malformed file yields null, which the worker treats as no
        /// earlier request.
        /// </summary>
        static Receipt ReadReceipt()
        {
            if(!File.Exists(ReceiptFile))return null;
            try{return Program.Json.Deserialize<Receipt>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(ReceiptFile),null,DataProtectionScope.LocalMachine)));}
            catch{return null;}
        }
        static void WriteReceipt(Receipt value)
        {
            byte[] bytes=Encoding.UTF8.GetBytes(Program.Json.Serialize(value));
            File.WriteAllBytes(ReceiptFile,ProtectedData.Protect(bytes,null,DataProtectionScope.LocalMachine));
        }
        internal sealed class Config
        {
            public string Relay="";
            public string Session="";
            public string Token="";
        }
        /// <summary>
        /// Unlike ReadReceipt, decryption or JSON errors propagate to the caller; null means the
        /// agent was never enrolled.
        /// </summary>
        static Config Load()
        {
            if(!File.Exists(Enrollment))return null;
            byte[] plain=ProtectedData.Unprotect(File.ReadAllBytes(Enrollment),null,DataProtectionScope.LocalMachine);
            return Program.Json.Deserialize<Config>(Encoding.UTF8.GetString(plain));
        }
        static bool IsAdmin()
        {
            using(WindowsIdentity id=WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Elevated half of Install: machine-scope DPAPI lets this admin process decrypt the file
        /// the unelevated caller wrote, and the finally deletes that file whether or not
        /// installation succeeds.
        /// </summary>
        internal static void InstallFromFile(string file)
        {
            if(!IsAdmin())throw new InvalidOperationException("Elevazione amministratore richiesta.");
            try
            {
                byte[] protectedData=File.ReadAllBytes(file);
                byte[] plain=ProtectedData.Unprotect(protectedData,null,DataProtectionScope.LocalMachine);
                var config=Program.Json.Deserialize<Config>(Encoding.UTF8.GetString(plain));
                if(config==null)throw new InvalidDataException("Configurazione non valida.");
                InstallCore(config);
            }
            finally{try{File.Delete(file);}catch{}}
        }
        /// <summary>
        /// Checks the relay, consent and tokens, then installs directly when already admin;
        /// otherwise it hands the config to an elevated copy of this program through an encrypted
        /// temp file and turns a nonzero exit code into an exception.
        /// </summary>
        internal static void Install(string relay, string session, string agentToken)
        {
            ValidateRelay(relay);
            var state=Program.LoadState();
            if(!state.Enabled||!state.MaintenanceGranted)
                throw new InvalidOperationException("Permesso cliente per manutenzione incustodita non presente.");
            if(String.IsNullOrWhiteSpace(session)||String.IsNullOrWhiteSpace(agentToken))
                throw new InvalidOperationException("Token cliente non valido.");
            var config=new Config{Relay=relay,Session=session,Token=agentToken};
            if(IsAdmin()){InstallCore(config);return;}
            string temp=Path.Combine(Path.GetTempPath(),"RenveRio-Agent-"+Guid.NewGuid().ToString("N")+".tmp");
            try
            {
                byte[] protectedConfig=ProtectedData.Protect(Encoding.UTF8.GetBytes(Program.Json.Serialize(config)),null,DataProtectionScope.LocalMachine);
                File.WriteAllBytes(temp,protectedConfig);
                FileSecurity sec=new FileSecurity();
                // Disables inheritance and drops inherited rules, so only the three full-control
                // entries added below (current user, SYSTEM, Administrators) can open the temp
                // file.
                sec.SetAccessRuleProtection(true,false);
                foreach(SecurityIdentifier sid in new[]{WindowsIdentity.GetCurrent().User,new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null)})
                    sec.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,AccessControlType.Allow));
                File.SetAccessControl(temp,sec);
                // The runas verb prompts for elevation; if the prompt is refused Process.Start
                // throws, and the finally still removes the temp file.
                using(var p=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--install-agent "+Program.Quote(temp)){UseShellExecute=true,Verb="runas"}))
                {
                    p.WaitForExit();
                    if(p.ExitCode!=0)throw new InvalidOperationException("Installazione agente non riuscita, codice: "+p.ExitCode);
                }
            }
            finally{try{File.Delete(temp);}catch{}}
        }
        /// <summary>
        /// Consent and relay are checked again because this may run in a separate elevated process
        /// fed from a file; the script is extracted and hash-checked before the task is registered,
        /// so a bad script aborts installation.
        /// </summary>
        static void InstallCore(Config config)
        {
            ValidateRelay(config.Relay);
            var state=Program.LoadState();
            if(!state.Enabled||!state.MaintenanceGranted)throw new InvalidOperationException("Autorizzazione incustodita non piu valida.");
            if(!File.Exists(Program.AppPath))throw new FileNotFoundException("Installazione RenveRio non completa",Program.AppPath);
            byte[] protectedConfig=ProtectedData.Protect(Encoding.UTF8.GetBytes(Program.Json.Serialize(config)),null,DataProtectionScope.LocalMachine);
            File.WriteAllBytes(Enrollment,protectedConfig);
            ExtractRepairScript();
            // The task starts at boot as S-1-5-18 (LocalSystem), ignores a second start while
            // running, keeps running on battery and has no time limit (PT0S); the executable path
            // is XML-escaped.
            string xml="<?xml version=\"1.0\" encoding=\"UTF-16\"?><Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\"><Triggers><BootTrigger><Enabled>true</Enabled></BootTrigger></Triggers><Principals><Principal id=\"System\"><UserId>S-1-5-18</UserId><LogonType>ServiceAccount</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings><Actions Context=\"System\"><Exec><Command>"+SecurityElement.Escape(Program.AppPath)+"</Command><Arguments>--agent-worker</Arguments></Exec></Actions></Task>";
            string taskXml=Path.Combine(Program.DataDir,"agente-incustodito.xml");
            // Written as UTF-16 to match the encoding declared in the XML header.
            File.WriteAllText(taskXml,xml,Encoding.Unicode);
            // /F overwrites an existing task of the same name, so reinstalling replaces the
            // previous registration.
            using(Process p=Process.Start(new ProcessStartInfo("schtasks.exe","/Create /F /TN "+Program.Quote(TaskName)+" /XML "+Program.Quote(taskXml)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true}))
            {
                string output=p.StandardOutput.ReadToEnd()+p.StandardError.ReadToEnd();
                p.WaitForExit(30000);
                if(p.ExitCode!=0)throw new InvalidOperationException("Impossibile installare attività incustodita (richiesti privilegi admin): "+output);
            }
            // Starts the worker at once instead of waiting for the next boot; its exit code is not
            // checked.
            using(Process p=Process.Start(new ProcessStartInfo("schtasks.exe","/Run /TN "+Program.Quote(TaskName)){UseShellExecute=false,CreateNoWindow=true}))p.WaitForExit(30000);
        }
        /// <summary>
        /// Each step swallows its own errors so later steps still run; the config is read before
        /// the enrollment file is deleted because the cancel call needs its session and token.
        /// </summary>
        internal static void StopTask()
        {
            try
            {
                var config=Load();
                if(config!=null)Post(config.Relay,"/cancel",new Dictionary<string,object>{{"session",config.Session},{"token",config.Token}});
            }
            catch{}
            string[] commands={"/End /TN "+Program.Quote(TaskName),"/Delete /F /TN "+Program.Quote(TaskName)};
            foreach(string cmd in commands)
            {
                try{using(Process p=Process.Start(new ProcessStartInfo("schtasks.exe",cmd){UseShellExecute=false,CreateNoWindow=true}))p.WaitForExit(15000);}catch{}
            }
            try{if(File.Exists(Enrollment))File.Delete(Enrollment);}catch{}
            try{if(File.Exists(ReceiptFile))File.Delete(ReceiptFile);}catch{}
        }
        /// <summary>
        /// Rewrites the script from the manifest resource on each call, hashes the file as written
        /// and deletes it on mismatch; BitConverter gives "AB-CD", which becomes "abcd" to match
        /// the constant.
        /// </summary>
        static string ExtractRepairScript()
        {
            string script=Path.Combine(Program.DataDir,"RenveRio-Repair-Agent.ps1");
            using(Stream input=Assembly.GetExecutingAssembly().GetManifestResourceStream("RepairScript.ps1"))
            {
                if(input==null)throw new InvalidOperationException("Script riparazione non incluso nell'EXE.");
                using(FileStream output=File.Create(script))input.CopyTo(output);
            }
            using(SHA256 sha=SHA256.Create())using(FileStream fs=File.OpenRead(script))
            {
                string hash=BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant();
                if(hash!=ScriptSha){File.Delete(script);throw new InvalidDataException("Integrità script riparazione non verificata.");}
            }
            return script;
        }

        /// <summary>
        /// Local admin path for --repair-local: it skips the consent check, and runId must be eight
        /// digits, a hyphen and six digits, the same shape RunRepairs builds from UTC time.
        /// </summary>
        internal static void RunManual(string actionIds, string runId)
        {
            if(!IsAdmin())throw new InvalidOperationException("Riparazione locale richiede amministratore Windows.");
            if(!Regex.IsMatch(runId,@"^\d{8}-\d{6}$"))throw new ArgumentException("RunId non valido.");
            string[] actions=actionIds.Split(',');
            string report=RunRepairs(actions,false,runId);
            string logFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RenveRio-Assistenza-Logs","Intervento-"+runId+".log");
            // RunRepairs already throws on failure; this also requires that the script left its
            // log file.
            if(!File.Exists(logFile))throw new IOException("Registro intervento non prodotto: "+report);
        }

        /// <summary>
        /// Every requested action must survive FilterPlan: ["a","x"] filtered to ["a"] gives 1 vs 2
        /// and throws, so a partly unknown plan never runs in part.
        /// </summary>
        internal static string RunRepairs(string[] actions,bool requireUnattendedConsent=true,string runId=null)
        {
            if(requireUnattendedConsent&&(!Program.LoadState().Enabled||!Program.LoadState().MaintenanceGranted))throw new InvalidOperationException("Cliente non ha autorizzato la manutenzione incustodita.");
            string[] safe=AiRepairAgent.FilterPlan(actions.Cast<object>().ToArray());
            if(safe.Length==0||safe.Length!=actions.Length)throw new InvalidOperationException("Azioni non riconosciute.");
            string id=runId??DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            string script=ExtractRepairScript();
            // Uses the full path of the system Windows PowerShell rather than whatever
            // powershell.exe a PATH search would find.
            string ps=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe");
            var info=new ProcessStartInfo(ps,"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File "+Program.Quote(script)+" -ActionIds "+Program.Quote(String.Join(",",safe))+" -RunId "+Program.Quote(id)){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            bool cancelled=false,timedOut=false;
            using(Process p=Process.Start(info))
            {
                // Both streams are drained asynchronously so the script cannot block on a full
                // pipe while the loop below only polls for exit.
                var output=p.StandardOutput.ReadToEndAsync();var error=p.StandardError.ReadToEndAsync();
                // Hard cap of 65 minutes; past it the script is killed and a TimeoutException
                // follows.
                DateTime deadlineUtc=DateTime.UtcNow.AddMinutes(65);
                // For relay-driven runs, consent is reread about every 1.2 seconds while the script
                // runs, so revocation kills the repair within roughly that interval.
                while(!p.WaitForExit(1200))
                {
                    if(DateTime.UtcNow>deadlineUtc){timedOut=true;try{p.Kill();break;}catch{break;}}
                    var current=Program.LoadState();
                    if(requireUnattendedConsent&&(!current.Enabled||!current.MaintenanceGranted)){cancelled=true;try{p.Kill();break;}catch{break;}}
                }
                // After a kill, waits up to 5 s so the exit code can be read; a process still
                // running is reported as code -1.
                p.WaitForExit(5000);
                int code=p.HasExited?p.ExitCode:-1;
                Task.WaitAll(new[]{output,error},5000);
                string logFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"RenveRio-Assistenza-Logs","Intervento-"+id+".log");
                string localLog=File.Exists(logFile)?File.ReadAllText(logFile):"Registro non prodotto.";
                // Keeps only the last 26000 characters, the end of the log, where the outcome is
                // written.
                if(localLog.Length>26000)localLog=localLog.Substring(localLog.Length-26000);
                // Cancellation is reported before timeout and before exit code, so a killed run
                // never shows as an ordinary script failure.
                if(cancelled)throw new OperationCanceledException("Autorizzazione cliente revocata: intervento interrotto. Controllare il registro: "+logFile);
                if(timedOut)throw new System.TimeoutException("Riparazione interrotta per timeout, verificare il registro: "+logFile);
                if(code!=0)throw new InvalidOperationException("Riparazione conclusa con errori (codice "+code+"). Registro: "+logFile+"\r\n"+localLog);
                return "PC: "+Environment.MachineName+"; ID: "+id+"; codice "+code+"; revocato="+cancelled+"; timeout="+timedOut+"\r\n"+localLog;
            }
        }
        /// <summary>
        /// A machine-wide named mutex allows one worker at a time: returns 2 if another holds it, 0
        /// when consent is gone or expired, 1 when not enrolled, and otherwise polls every 3.5 s.
        /// </summary>
        internal static int RunWorker()
        {
            using(Mutex mutex=new Mutex(false,"Global\\RalvaFenAgentWorker"))
            {
                bool locked=false;
                // An abandoned mutex means the previous owner died while holding it; ownership is
                // still granted, so it counts as acquired.
                try{locked=mutex.WaitOne(0);}catch(AbandonedMutexException){locked=true;}
                if(!locked)return 2;
                try
                {
                while(true)
            {
                var state=Program.LoadState();
                if(!state.Enabled||!state.MaintenanceGranted)return 0;
                // ExpiresUtc is the round-trip string written by Enable; empty means no expiry.
                if(state.ExpiresUtc!="" && DateTime.UtcNow>=DateTime.Parse(state.ExpiresUtc).ToUniversalTime())return 0;
                var config=Load();if(config==null)return 1;
                try
                {
                    ValidateRelay(config.Relay);
                    var poll=new Dictionary<string,object>{{"session",config.Session},{"token",config.Token}};
                    string raw=Post(config.Relay,"/poll",poll);
                    var reply=Program.Json.Deserialize<Dictionary<string,object>>(raw);
                    // A reply without "requested" throws KeyNotFoundException, caught below, so
                    // the poll is simply retried after the sleep.
                    bool requested=Convert.ToBoolean(reply["requested"]);
                    if(requested)
                    {
                        string requestId=Convert.ToString(reply["requestId"]);
                        string kind=Convert.ToString(reply["kind"]);
                        var last=ReadReceipt();
                        // A request already seen is answered from the receipt and never rerun; a
                        // receipt left incomplete by a crash is reported as interrupted for manual
                        // log review.
                        if(last!=null && last.RequestId==requestId)
                        {
                            // Mai ripetere riparazioni: restituisce esito/stato dell'esecuzione precedente.
                            string lastReport=last.Completed?last.Report:"Esecuzione precedente interrotta: controllo manuale dei log necessario; nessuna ripetizione automatica.";
                            if(Program.LoadState().Enabled && Program.LoadState().MaintenanceGranted)
                                Post(config.Relay,"/report",new Dictionary<string,object>{{"session",config.Session},{"token",config.Token},{"requestId",requestId},{"report",lastReport}});
                            Thread.Sleep(3500);
                            continue;
                        }
                        // Written before any work starts, so a crash mid-run leaves Completed
                        // false for the check above.
                        WriteReceipt(new Receipt{RequestId=requestId,Report="In esecuzione",Completed=false});
                        string report="";
                        try
                        {
                            if(!Program.LoadState().Enabled||!Program.LoadState().MaintenanceGranted)throw new InvalidOperationException("Autorizzazione revocata.");
                            if(kind=="repair")
                            {
                                var rawActions=reply["actions"];
                                // Actions are filtered here and again in RunRepairs, which also
                                // rejects the plan if anything was dropped.
                                string[] actions=AiRepairAgent.FilterPlan(rawActions);
                                if(actions.Length==0)throw new InvalidOperationException("Piano interventi non valido.");
                                report=RunRepairs(actions)+"\r\nVERIFICA DOPO:\r\n"+SupportForm.RunAgentDiagnostics("pc");
                            }
                            else if(kind=="diagnostic")
                            {
                                string profile=Convert.ToString(reply["profile"]);
                                // Only these three diagnostic profiles are accepted; any other
                                // value becomes a failure report.
                                if(!new[]{"pc","printer","server"}.Contains(profile))throw new InvalidOperationException("Profilo non consentito.");
                                report=SupportForm.RunAgentDiagnostics(profile);
                            }
                            else throw new InvalidOperationException("Tipo di intervento sconosciuto.");
                        }
                        catch(Exception ex){report="Intervento non completato: "+ex.Message;}
                        // Reports over 44000 characters are cut at the start and marked as
                        // truncated.
                        if(report.Length>44000)report=report.Substring(0,44000)+" [troncato]";
                        WriteReceipt(new Receipt{RequestId=requestId,Report=report,Completed=true});
                        var done=new Dictionary<string,object>{{"session",config.Session},{"token",config.Token},{"requestId",requestId},{"report",report}};
                        // Posted only while consent still holds; the receipt is saved either way,
                        // so a later repeat of the same request is not rerun.
                        if(Program.LoadState().Enabled && Program.LoadState().MaintenanceGranted)
                            Post(config.Relay,"/report",done);
                    }
                }
                catch(WebException){}
                catch(Exception){}
                Thread.Sleep(3500);
            }
                }
                finally { mutex.ReleaseMutex(); }
            }
        }
    }

    /// <summary>
    /// Entry point plus the access-state, password and engine-control helpers used by the agent and
    /// the forms.
    /// </summary>
    static class Program
    {
        // The RenveRio rendezvous/relay server the bundled engine is pointed at, and its public key.
        const string ServerHost = "rs.renverio.example"; const string ServerKey = "Qm8xT0c2dTFmY3ZLb1pTd0pYbmVSaTVlcEFtNzNEcWg=";
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Stored as plain JSON; a missing file reads as all false, DeviceId is the engine ID, and
        /// an empty ExpiresUtc means no expiry.
        /// </summary>
        internal sealed class AccessState { public bool Enabled; public bool MaintenanceGranted; public string ExpiresUtc = ""; public string DeviceId = ""; }
        /// <summary>
        /// Creates the folder on each access, so callers can write into it without checking.
        /// </summary>
        internal static string DataDir { get { string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenveRio", "Assistenza"); Directory.CreateDirectory(d); return d; } }
        /// <summary>
        /// Fixed install location; the scheduled task runs this path, not the currently running
        /// executable.
        /// </summary>
        internal static string AppPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenveRio", "Assistenza", "RenveRio-Assistenza.exe"); } }
        static string StateFile { get { return Path.Combine(DataDir, "stato-accesso.json"); } }
        static string PasswordFile { get { return Path.Combine(DataDir, "accesso.bin"); } }
        // The engine ships beside the program, like the data-recovery engine; every start needs it there.
        static string EnginePath { get { string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RustDesk", "rustdesk.exe"); if (!File.Exists(p)) throw new FileNotFoundException("Motore RustDesk non trovato: " + p); return p; } }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 0) { Application.Run(new ClientLightForm()); return 0; }
            try
            {
                switch (args[0])
                {
                    // Always grants with 0 hours, meaning until revoked; maintenance is granted
                    // only if "--maintenance" appears anywhere in the arguments.
                    case "--enable-grant": Enable(0, args.Contains("--maintenance")); return 0;
                    case "--revoke": Revoke(); return 0;
                    // A missing args[1] throws IndexOutOfRangeException, which the catch logs and
                    // turns into exit code 1.
                    case "--install-agent": UnattendedAgent.InstallFromFile(args[1]); return 0;
                    case "--agent-worker": return UnattendedAgent.RunWorker();
                    case "--repair-local": UnattendedAgent.RunManual(args[1], args[2]); return 0;
                    case "--renverio-apply-update": return RenveRioUpdates.ApplyUpdate(args);
                    case "--self-test":
                        RenveRioUpdates.SelfTest();
                        // Self-test also builds the consent window and fails unless both of its
                        // conformity flags are set.
                        using (var f = new ClientLightForm()) if (!f.ConsentGateReadyForSelfTest || !f.AdminResetRemovedForSelfTest) throw new Exception("Finestra cliente non conforme.");
                        return 0;
                }
                // Reached only for an unrecognized first argument; the catch logs it and returns
                // 1.
                throw new ArgumentException("Argomento sconosciuto: " + args[0]);
            }
            catch (Exception ex) { LogActivation("ERRORE " + args[0] + ": " + ex.Message); return 1; }
        }

        /// <summary>
        /// Deleting the state file is enough to withdraw consent, since the agent rereads this
        /// state before and during each run.
        /// </summary>
        internal static AccessState LoadState()
        {
            if (!File.Exists(StateFile)) return new AccessState();
            return Json.Deserialize<AccessState>(File.ReadAllText(StateFile));
        }

        /// <summary>
        /// Hours 0 means until revoked; otherwise the expiry is saved as a round-trip UTC time.
        /// </summary>
        internal static void Enable(int hours, bool maintenance)
        {
            // Engine steps run first and any failure throws before the password and state are
            // saved, so a failed activation never writes Enabled state.
            LogActivation("Attivazione: configurazione motore per " + ServerHost);
            ConfigureOperator();
            string password = NewPassword();
            Engine("--password " + Quote(password)); LogActivation("Attivazione: nuova password impostata");
            // Incoming connections are approved by the password set just above.
            Engine("--option approve-mode password");
            Engine("--install-service"); LogActivation("Attivazione: avvio automatico del motore abilitato");
            string id = Engine("--get-id").Trim(); LogActivation("Attivazione: ID " + id);
            // Saved with machine-scope DPAPI; ReadPassword reverses it and returns an empty string
            // when no grant exists.
            File.WriteAllBytes(PasswordFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.LocalMachine));
            // With hours 24 the expiry is now plus 24 h in "o" round-trip format, ending in Z;
            // with 0 it stays empty.
            var state = new AccessState { Enabled = true, MaintenanceGranted = maintenance, DeviceId = id, ExpiresUtc = hours > 0 ? DateTime.UtcNow.AddHours(hours).ToString("o") : "" };
            File.WriteAllText(StateFile, Json.Serialize(state));
            LogActivation("Attivazione completata" + (maintenance ? " con manutenzione incustodita" : "") + (hours > 0 ? ", scade " + state.ExpiresUtc : ", fino alla revoca"));
        }

        /// <summary>
        /// The state is cleared even when the engine cannot be reached, so the grant never outlives
        /// a revocation; the engine's error is rethrown afterwards.
        /// </summary>
        internal static void Revoke()
        {
            LogActivation("Revoca richiesta");
            Exception failure = null;
            // Setting a fresh random password makes the one handed out at activation useless even
            // though it is never stored.
            try { Engine("--uninstall-service"); Engine("--password " + Quote(NewPassword())); } catch (Exception ex) { failure = ex; }
            // Runs before the state file is deleted, while StopTask can still read its own
            // enrollment to notify the relay.
            UnattendedAgent.StopTask();
            if (File.Exists(StateFile)) File.Delete(StateFile);
            if (File.Exists(PasswordFile)) File.Delete(PasswordFile);
            LogActivation(failure == null ? "Revoca completata" : "Revoca: motore non raggiungibile: " + failure.Message);
            if (failure != null) throw failure;
        }

        internal static string ReadPassword()
        {
            if (!File.Exists(PasswordFile)) return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PasswordFile), null, DataProtectionScope.LocalMachine));
        }

        internal static void LogActivation(string line)
        {
            // Timestamps use local time; write errors are swallowed so logging never breaks the
            // caller.
            try { File.AppendAllText(Path.Combine(DataDir, "attivazione.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + line + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// Wraps in double quotes and backslash-escapes inner quotes: a"b becomes "a\"b".
        /// </summary>
        internal static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Returns a clone so the caller can dispose it without touching the shared system icon.
        /// </summary>
        internal static Icon MakeIcon() { return (Icon)SystemIcons.Application.Clone(); }

        /// <summary>
        /// Points the engine at the RenveRio server without enabling incoming access; remove takes
        /// the RenveRio server settings off again.
        /// </summary>
        internal static void ConfigureOperator(bool remove = false)
        {
            // With remove set each option is given an empty string, which clears it.
            Engine("--option custom-rendezvous-server " + Quote(remove ? "" : ServerHost));
            Engine("--option relay-server " + Quote(remove ? "" : ServerHost));
            Engine("--option key " + Quote(remove ? "" : ServerKey));
        }

        /// <summary>
        /// Starts the engine without waiting or redirecting output; the caller owns the returned
        /// Process.
        /// </summary>
        internal static Process StartInteractiveEngine(string args)
        {
            string engine = EnginePath;
            return Process.Start(new ProcessStartInfo(engine, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(engine) });
        }

        /// <summary>
        /// Only the first word of args appears in error messages, so for "--password x" the
        /// password value is left out; the engine is killed if it does not exit within 30 s.
        /// </summary>
        static string Engine(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(EnginePath, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Stdout is read asynchronously while stderr is read to its end, so neither pipe
                // can fill and stall the engine.
                var output = p.StandardOutput.ReadToEndAsync(); string error = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } throw new System.TimeoutException("Motore RustDesk non risponde: " + args.Split(' ')[0]); }
                if (p.ExitCode != 0) throw new InvalidOperationException("Motore RustDesk, " + args.Split(' ')[0] + " non riuscito: " + error);
                return output.Result;
            }
        }

        /// <summary>
        /// Ten characters from a 56-symbol alphabet without l, o, I, O, 0 and 1; byte 200 gives 200
        /// % 56 = 32, which is 'J'.
        /// </summary>
        static string NewPassword()
        {
            const string chars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] bytes = new byte[10];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }
    }
}
