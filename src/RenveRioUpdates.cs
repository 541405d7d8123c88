/*
 * Checks a remote feed for a signed release, downloads the executable it names, and hands off to
 * an elevated copy of the running program that swaps the installed file. CheckAsync runs CheckNow
 * on a worker thread, which reads an optional banner setting and validates the manifest through
 * SignatureValid. After the user confirms, DownloadVerified stages the file and LaunchHelper
 * starts a helper copy with the manifest fields on its command line. ApplyUpdate, running in that
 * helper, rebuilds the manifest from those arguments and re-checks it, tests the new file, then
 * replaces the installed one behind a backup that it restores on failure.
 */
using System; using System.Diagnostics; using System.IO; using System.Net; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows.Forms;
namespace RalvaFen {
    internal static class RenveRioUpdates {
        /// <summary>
        /// MaxDownload is 350 × 1048576 = 367001600 bytes, the upper bound DownloadVerified
        /// enforces on both the declared and the counted size.
        /// </summary>
        const string Feed = "https://release-feed.example"; const string Channel = "rc"; const long MaxDownload = 367001600;
        const string DefaultBanner = "INTELLIGENZA ARTIFICIALE INSIDE";
        /// <summary>
        /// Starts as the default and is replaced only by CheckNow, with a value from the remote
        /// config that passed its length and character checks.
        /// </summary>
        static string banner = DefaultBanner;
        /// <summary>
        /// Set and cleared by CheckAsync, so a call made while a check is still pending returns at
        /// once.
        /// </summary>
        static bool busy;
        public static string BannerText { get { return banner; } }
        public static string ScrollingText { get { return "   " + BannerText + "   •   "; } }
        /// <summary>
        /// Holds only the modulus and exponent, so SignatureValid can verify signatures with it but
        /// nothing here can create one.
        /// </summary>
        const string PublicKeyXml = "<RSAKeyValue><Modulus>xJETduluc7r4NHA7n5ImHATIkm+1NTyXUpzGXKZt9E9wDafwpsknQdmChGzHKuVU8T16wCwfqo3f9DpLHF54mpOSVUE13YrwwF9mkntBhM8IrDRdKCOWMxAj8O7Sb6ql4jU3QQSMah+C1n/MxWLL1U78gVp8dixE6I55iMw7aV580PlBD3hCh9ESV1Nz3MyZntb8wqmjHjE8w9QgchCZ3DkT/EBREUe6dBapoAgipmhXkDnJWFNtdgBlkrNe+qPvQq3ZmOTjOwGv9+kVen386X3z60p62TsILOdnUS4M3XRb+MD0WNuIAv/hSIo8wKLIbZIn084tdXdrtEncbyDgN9E67HsSj8fJuSYlOatz63n0b94w7FRykvdtqJ1tsYc9NxOtoNZCMtmqtBJErb0EtX6mLLQFWlvxC+dHhSawUt5DUW0WIJyaT8Ity81ZthB9NUjT1QLH6DSNJ/9i6vasPbGRUoQ8ek6Cd3nzuZe/3IVHQKPHwh9TL6+h87D2ID4R</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Property names mirror the JSON keys, because JavaScriptSerializer maps them by name.
        /// </summary>
        internal sealed class Manifest { public int schema { get; set; } public string channel { get; set; } public bool available { get; set; } public string version { get; set; } public string downloadUrl { get; set; } public string sha256 { get; set; } public string signature { get; set; } public string releaseNotes { get; set; } }
        internal sealed class Settings { public string bannerText { get; set; } public string message { get; set; } }
        /// <summary>
        /// Throws rather than returning, so a manifest URL outside the two allowed hosts, or not
        /// plain HTTPS on port 443, never gets a request.
        /// </summary>
        static HttpWebRequest MakeRequest(string url) {
            Uri u=new Uri(url,UriKind.Absolute);
            if(u.Scheme!=Uri.UriSchemeHttps||u.Port!=443||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)) throw new InvalidOperationException("URL aggiornamento non ammesso.");
            if(u.Host!="release-feed.example"&&u.Host!="release-files.example") throw new InvalidOperationException("Dominio aggiornamento non autorizzato.");
            // This setting is process-wide and applies to every later web request in the program,
            // not just this one.
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            // Redirects are disabled, so a 3xx reply cannot move the request to a host the checks
            // above did not see, and FetchSmall and DownloadVerified reject it as a non-200
            // status.
            HttpWebRequest r=(HttpWebRequest)WebRequest.Create(u); r.Timeout=10000; r.ReadWriteTimeout=15000; r.AllowAutoRedirect=false; r.UserAgent="RenveRio-Assistenza-FIX4J-Updater/1"; return r;
        }
        /// <summary>
        /// The declared ContentLength is checked first; when it is absent (−1) or understated, the
        /// byte count caught in the loop still stops the read within one 8192-byte buffer past the
        /// limit.
        /// </summary>
        static byte[] FetchSmall(string url,int limit){ using(HttpWebResponse resp=(HttpWebResponse)MakeRequest(url).GetResponse()){ if(resp.StatusCode!=HttpStatusCode.OK) throw new InvalidOperationException("Feed aggiornamenti: HTTP "+(int)resp.StatusCode); if(resp.ContentLength>limit) throw new InvalidOperationException("Risposta troppo grande."); using(Stream s=resp.GetResponseStream()) using(MemoryStream ms=new MemoryStream()){ byte[] b=new byte[8192]; int read; while((read=s.Read(b,0,b.Length))>0){ ms.Write(b,0,read); if(ms.Length>limit) throw new InvalidOperationException("Risposta troppo grande.");} return ms.ToArray(); } } }
        /// <summary>
        /// Both config and manifest are capped at 64 KiB and decoded as UTF-8.
        /// </summary>
        static string JsonText(string url){ return Encoding.UTF8.GetString(FetchSmall(url,65536)); }
        /// <summary>
        /// Throws on the first failed check: the banner text, the feed scheme, the key format, and
        /// that AllowedDownload rejects both plain HTTP and a foreign host.
        /// </summary>
        public static void SelfTest(){ if(!ScrollingText.Contains(DefaultBanner)) throw new Exception("Banner update non valido"); Uri u; if(!Uri.TryCreate(Feed,UriKind.Absolute,out u)||u.Scheme!="https") throw new Exception("Feed non HTTPS"); if(PublicKeyXml.IndexOf("<RSAKeyValue>",StringComparison.Ordinal)<0) throw new Exception("Chiave pubblica aggiornamenti non configurata"); if(AllowedDownload("http://release-files.example/file.exe")) throw new Exception("Download HTTP permesso"); if(AllowedDownload("https://example.net/file.exe")) throw new Exception("Host non autorizzato"); }
        /// <summary>
        /// This exact string is what the signature covers, so changing the prefix, field order or
        /// separators invalidates every existing signature; uppercasing the hash lets the manifest
        /// use either hex case.
        /// </summary>
        static string Canonical(Manifest m){ return "TN-ASSISTENZA-UPDATE-V1\n"+m.channel+"\n"+m.version+"\n"+m.downloadUrl+"\n"+m.sha256.ToUpperInvariant()+"\n"; }
        /// <summary>
        /// Applies the same URL rules as MakeRequest but returns false instead of throwing, and
        /// also requires an .exe path longer than five characters: "/a.exe" (6) passes, "/.exe" (5)
        /// fails.
        /// </summary>
        static bool AllowedDownload(string url){ Uri u; if(!Uri.TryCreate(url,UriKind.Absolute,out u)) return false; if(u.Scheme!="https"||u.Port!=443||!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment)) return false; if(u.Host!="release-files.example"&&u.Host!="release-feed.example") return false; return u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase) && u.AbsolutePath.Length>5; }
        static bool SignatureValid(Manifest m){ if(m==null||m.schema!=1||m.channel!=Channel||!m.available||string.IsNullOrWhiteSpace(m.version)||string.IsNullOrWhiteSpace(m.downloadUrl)||string.IsNullOrWhiteSpace(m.sha256)||string.IsNullOrWhiteSpace(m.signature)) return false; Version v; if(!Version.TryParse(m.version,out v)||v.Build<0||v.Revision<0) return false; if(!AllowedDownload(m.downloadUrl)||m.sha256.Length!=64) return false; foreach(char c in m.sha256) if(!Uri.IsHexDigit(c)) return false; try{ using(var rsa=new RSACryptoServiceProvider(new CspParameters(24))){ rsa.PersistKeyInCsp=false; rsa.FromXmlString(PublicKeyXml); return rsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(m)), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(m.signature)); } }catch{return false;} }
        /// <summary>
        /// When error is set, the other fields may be unset; disabled means the manifest said
        /// available is false.
        /// </summary>
        sealed class CheckResult { public Manifest manifest; public string error; public bool hasUpdate; public bool disabled; }
        static CheckResult CheckNow(){ CheckResult res=new CheckResult(); try{ try{ Settings set=new JavaScriptSerializer().Deserialize<Settings>(JsonText(Feed+"/config.json")); if(set!=null && !String.IsNullOrWhiteSpace(set.bannerText)){ string t=set.bannerText.Trim(); if(t.Length>=8 && t.Length<=100 && t.IndexOfAny(new char[]{'\r','\n','\t'})<0) banner=t; } }catch{ } res.manifest=new JavaScriptSerializer().Deserialize<Manifest>(JsonText(Feed+"/manifest.json")); if(res.manifest==null) throw new InvalidOperationException("Manifesto mancante."); if(!res.manifest.available){ res.disabled=true; return res; } if(!SignatureValid(res.manifest)) throw new InvalidOperationException("Firma del rilascio assente o non valida. Nessun download consentito."); Version rv=Version.Parse(res.manifest.version); Version cv=Assembly.GetExecutingAssembly().GetName().Version; res.hasUpdate=rv.CompareTo(cv)>0; }catch(Exception e){ res.error=e.Message; } return res; }
        /// <summary>
        /// The awaits resume on the UI thread, which lets the code show MessageBox dialogs and
        /// invalidate the form so a new banner repaints. quiet hides only the informational
        /// dialogs; the update prompt and the cancellation warning still appear. Updating runs only
        /// when the executable path equals Program.AppPath. Application.Exit runs after the helper
        /// starts, so the helper can wait for this process and overwrite its file.
        /// </summary>
        public static async Task CheckAsync(Form owner,bool quiet){ if(busy) return; busy=true; try{ CheckResult result=await Task.Run(() => CheckNow()); if(owner==null||owner.IsDisposed) return; owner.Invalidate(true); if(!string.IsNullOrWhiteSpace(result.error)){ if(!quiet) MessageBox.Show(owner,"Controllo aggiornamenti non riuscito: "+result.error+"\nNessun file eseguito.","Aggiornamenti RenveRio"); return;} if(result.disabled){ if(!quiet) MessageBox.Show(owner,"Il canale RC e' temporaneamente disabilitato sul server.\nConfigurazione online letta correttamente. Nessun aggiornamento EXE pubblicato.","Aggiornamenti RenveRio"); return;} if(!result.hasUpdate){ if(!quiet) MessageBox.Show(owner,"Versione gia' aggiornata. Configurazione online acquisita.","Aggiornamenti RenveRio"); return;} Manifest m=result.manifest; if(MessageBox.Show(owner,"Nuovo aggiornamento RalvaFen "+m.version+"\n\n"+(m.releaseNotes??"")+"\n\nIl pacchetto verra' verificato con firma RSA e SHA-256 prima dell'installazione.\nScaricare e installare?","Aggiornamento disponibile",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return; if(!String.Equals(Path.GetFullPath(Application.ExecutablePath),Path.GetFullPath(Program.AppPath),StringComparison.OrdinalIgnoreCase)){ MessageBox.Show(owner,"Questo e' un EXE di collaudo / portable.\nL'aggiornamento automatico e' abilitato solo sulla versione installata in Programmi.\nIl sistema di controllo e la firma sono gia' disponibili.","Aggiornamenti RenveRio"); return;} string staged=await Task.Run(() => DownloadVerified(m)); LaunchHelper(m,staged); Application.Exit(); }catch(Exception e){ if(owner!=null&&!owner.IsDisposed) MessageBox.Show(owner,"Aggiornamento annullato: "+e.Message,"Aggiornamenti RenveRio",MessageBoxButtons.OK,MessageBoxIcon.Warning); } finally { busy=false; } }
        /// <summary>
        /// A per-user folder holding the staged file, the helper copy and the error log;
        /// ApplyUpdate rebuilds the same path to check the staged location.
        /// </summary>
        static string LocalUpdateFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenveRio","Assistenza","Updates"); } }
        /// <summary>
        /// Produces 64 uppercase hex characters without dashes, the same form the manifest hash
        /// takes, and the callers compare it ignoring case.
        /// </summary>
        static string Sha256OfFile(string path){ using(SHA256 s=SHA256.Create()) using(FileStream fs=File.OpenRead(path)) return BitConverter.ToString(s.ComputeHash(fs)).Replace("-","").ToUpperInvariant(); }
        /// <summary>
        /// The signature is rechecked because this runs apart from CheckNow. Bytes go to a .part
        /// file that is renamed only after the size and hash checks pass; anything under 1 MiB is
        /// rejected. The existing target is deleted first because File.Move fails on an existing
        /// file. The finally block removes a leftover .part on any failure.
        /// </summary>
        static string DownloadVerified(Manifest m){ if(!SignatureValid(m)) throw new InvalidOperationException("Manifesto non firmato."); Directory.CreateDirectory(LocalUpdateFolder); string final=Path.Combine(LocalUpdateFolder,"RenveRio-Assistenza-"+m.version+".exe"); string tmp=final+".part"; try{ using(HttpWebResponse r=(HttpWebResponse)MakeRequest(m.downloadUrl).GetResponse()){ if(r.StatusCode!=HttpStatusCode.OK) throw new InvalidOperationException("Download non riuscito."); if(r.ContentLength>MaxDownload) throw new InvalidOperationException("Download oltre il limite."); long tot=0; byte[] b=new byte[65536]; int read; using(Stream src=r.GetResponseStream()) using(FileStream fs=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)) while((read=src.Read(b,0,b.Length))>0){ tot+=read; if(tot>MaxDownload) throw new InvalidOperationException("Download troppo grande."); fs.Write(b,0,read); } if(tot<1048576) throw new InvalidOperationException("Pacchetto troppo piccolo."); } if(!String.Equals(Sha256OfFile(tmp),m.sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("SHA-256 non corrispondente. Nessun aggiornamento installato."); if(File.Exists(final)) File.Delete(final); File.Move(tmp,final); return final; } finally { try{ if(File.Exists(tmp)) File.Delete(tmp); }catch{} } }
        /// <summary>
        /// The running executable is copied out as the helper so the process applying the update is
        /// not the file being replaced. The arguments fill the seven slots ApplyUpdate reads by
        /// index, and the hash is left unquoted because it is pure hex. If the elevation prompt is
        /// declined, Process.Start throws into CheckAsync's catch, so Application.Exit is not
        /// reached.
        /// </summary>
        static void LaunchHelper(Manifest m,string staged){ string helper=Path.Combine(LocalUpdateFolder,"RenveRio-Update-Helper.exe"); File.Copy(Application.ExecutablePath,helper,true); string args="--renverio-apply-update "+Program.Quote(staged)+" "+m.sha256+" "+Program.Quote(m.version)+" "+Program.Quote(m.downloadUrl)+" "+Program.Quote(m.signature)+" "+System.Diagnostics.Process.GetCurrentProcess().Id; System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(helper,args){UseShellExecute=true,Verb="runas"}); }
        /// <summary>
        /// Return codes: 2 for wrong arguments, 3 for a bad parent id or signature, 4 for a staged
        /// file outside the expected path, 5 for failure after the restore attempt, 0 for success.
        /// ArgumentException from GetProcessById means the parent has already exited, so it is
        /// ignored. copied gates the restore so a backup is only copied back once it exists. The
        /// new version gets 4 seconds to stay running, and an early exit triggers the restore.
        /// </summary>
        public static int ApplyUpdate(string[] args){ if(args.Length!=7||args[0]!="--renverio-apply-update") return 2; Manifest m=new Manifest(); m.schema=1; m.channel=Channel; m.available=true; m.version=args[3]; m.downloadUrl=args[4]; m.sha256=args[2]; m.signature=args[5]; string staged=args[1]; int parent; if(!int.TryParse(args[6],out parent)||parent<=0||!SignatureValid(m)) return 3; if(!String.Equals(Path.GetFullPath(staged),Path.GetFullPath(Path.Combine(LocalUpdateFolder,"RenveRio-Assistenza-"+m.version+".exe")),StringComparison.OrdinalIgnoreCase)) return 4; string current=Program.AppPath; string previous=current+".precedente"; bool copied=false; try{ if(!File.Exists(current)) throw new Exception("Installazione principale non trovata."); try{ using(Process p=Process.GetProcessById(parent)) { if(!p.WaitForExit(60000)) throw new Exception("Chiudere RenveRio prima dell'aggiornamento."); } }catch(ArgumentException){} if(!String.Equals(Sha256OfFile(staged),m.sha256,StringComparison.OrdinalIgnoreCase)) throw new Exception("SHA-256 del file in staging non valido."); using(Process test=Process.Start(new ProcessStartInfo(staged,"--self-test"){UseShellExecute=false,CreateNoWindow=true})) { if(!test.WaitForExit(30000)) { test.Kill(); throw new Exception("Self-test aggiornamento scaduto.");} if(test.ExitCode!=0) throw new Exception("Self-test del nuovo EXE non superato.");} File.Copy(current,previous,true); copied=true; File.Copy(staged,current,true); if(!String.Equals(Sha256OfFile(current),m.sha256,StringComparison.OrdinalIgnoreCase)) throw new Exception("Hash dopo installazione differente."); using(Process started=Process.Start(new ProcessStartInfo(current){UseShellExecute=true,Verb="runas"})) { Thread.Sleep(4000); if(started==null || started.HasExited) throw new Exception("Nuova versione terminata subito. Avvio ripristino."); } return 0; }catch(Exception e){ try{ if(copied && File.Exists(previous)){ File.Copy(previous,current,true); Process.Start(new ProcessStartInfo(current){UseShellExecute=true,Verb="runas"}); } }catch{} try{ Directory.CreateDirectory(LocalUpdateFolder); File.AppendAllText(Path.Combine(LocalUpdateFolder,"update-error.log"),DateTime.Now.ToString("s")+" | "+e.Message+Environment.NewLine); }catch{} MessageBox.Show("Aggiornamento non riuscito: "+e.Message+"\nVerifica il backup .precedente nella cartella del programma.","RalvaFen",MessageBoxButtons.OK,MessageBoxIcon.Warning); return 5; } }
    }
}
