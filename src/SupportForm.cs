/*
 * Builds a PowerShell diagnostic script from a shared system section plus one named profile, runs
 * it in a hidden process and returns its output as text. Every outcome, including a bad profile, a
 * timeout or an exception, comes back as a message string rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalvaFen {
public sealed partial class SupportForm : Form {
 private readonly AuthorizedDiagnosticSession diagnosticSession;
 private CheckBox consent; private ComboBox duration; private Button activate,revoke,connect; private ListBox recentList; private Label status,id,spoken; private TextBox password,target; private bool busy;
 public bool ActivationEnabled { get { return activate.Enabled; } }
 /// <summary>
 /// The profile must exactly match "pc", "server" or "printer", because the dictionary uses the
 /// default case-sensitive comparer, so "PC" gets the invalid-profile message.
 /// </summary>
 internal static string RunAgentDiagnostics(string profile){
  string common="$ErrorActionPreference='Continue'; '=== SISTEMA ==='; Get-CimInstance Win32_OperatingSystem | Select-Object Caption,Version,LastBootUpTime | Format-List | Out-String; '=== CPU E RAM ==='; Get-CimInstance Win32_ComputerSystem | Select-Object TotalPhysicalMemory,Domain | Format-List | Out-String; Get-CimInstance Win32_Processor | Select-Object Name,NumberOfCores,NumberOfLogicalProcessors | Format-List | Out-String; '=== DISCHI ==='; Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | Select-Object DeviceID,Size,FreeSpace | Format-Table | Out-String;";
  var profiles=new Dictionary<string,string>{
   {"pc","'=== RETE ==='; Get-NetIPConfiguration | Format-List | Out-String; '=== DNS ==='; Get-DnsClientServerAddress | Format-Table | Out-String; '=== ERRORI SISTEMA ==='; Get-WinEvent -FilterHashtable @{LogName='System';Level=1,2;StartTime=(Get-Date).AddDays(-2)} -MaxEvents 15 -ErrorAction SilentlyContinue | Select-Object TimeCreated,Id,ProviderName,Message | Format-List | Out-String;"},
   {"server","'=== DOMINIO ==='; Get-CimInstance Win32_ComputerSystem | Select-Object Domain,PartOfDomain,DomainRole | Format-List | Out-String; '=== CONDIVISIONI ==='; Get-SmbShare -ErrorAction SilentlyContinue | Select-Object Name,Path | Format-Table | Out-String; '=== SERVIZI ==='; Get-Service LanmanServer,LanmanWorkstation,Dnscache,Spooler -ErrorAction SilentlyContinue | Format-Table | Out-String;"},
   {"printer","'=== STAMPANTI ==='; Get-Printer -ErrorAction SilentlyContinue | Select-Object Name,PrinterStatus,DriverName,PortName | Format-Table | Out-String; '=== PORTE ==='; Get-PrinterPort -ErrorAction SilentlyContinue | Select-Object Name,PrinterHostAddress,PortNumber | Format-Table | Out-String; '=== SPOOLER ==='; Get-Service Spooler -ErrorAction SilentlyContinue | Format-List | Out-String;"}
  }; if(!profiles.ContainsKey(profile)) return "Profilo diagnostico non valido.";
  try{
   // EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces, so
   // the quotes and semicolons in the script need no escaping on the command line.
   string encoded=Convert.ToBase64String(Encoding.Unicode.GetBytes(common+profiles[profile]));
   var psi=new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -EncodedCommand "+encoded){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
   // Both pipes start draining before the wait, so a child that fills a pipe buffer cannot block
   // and stall until the timeout.
   using(var p=Process.Start(psi)){var stdout=p.StandardOutput.ReadToEndAsync();var stderr=p.StandardError.ReadToEndAsync();
    // 90000 ms is 90 seconds; a Kill failure, for example when the process has just exited, is
    // ignored.
    if(!p.WaitForExit(90000)){try{p.Kill();}catch{}return "Diagnostica interrotta per timeout (90 secondi).";}
    Task.WaitAll(new Task[]{stdout,stderr},5000);
    string report=stdout.Result+"\r\n"+stderr.Result;
    // A 50,000-character report keeps its first 45,000 characters plus the truncation marker.
    return report.Length>45000?report.Substring(0,45000)+"\r\n[Report troncato]":report;
   }
  }catch(Exception ex){return "Errore diagnostica: "+ex.Message;}
 }
}
}
