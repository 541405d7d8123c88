using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RalvaFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalvaFen.Tests
{
    [CollectionDefinition("env")] public class EnvCollection : ICollectionFixture<Env> { }

    /// <summary>Engine and Windows-command stand-ins, the relay/sign-in/AI server, and the shared
    /// DataDir put back as it was found.</summary>
    public sealed class Env : IDisposable
    {
        public const string Relay = "http://127.0.0.1:8790";
        public static readonly string Root = FindRoot(), Temp = Path.Combine(Path.GetTempPath(), "renverio-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Engine = Path.Combine(Temp, "engine");
        static readonly string[] Grant = { "stato-accesso.json", "accesso.bin", "agent-config.bin", "agent-ultima-richiesta.bin" };
        readonly Dictionary<string, byte[]> found;
        readonly Process server;

        public Env()
        {
            Directory.CreateDirectory(Engine);
            Environment.SetEnvironmentVariable("RUSTDESK_STANDIN_HOME", Engine);
            Environment.SetEnvironmentVariable("SCHTASKS_STANDIN_HOME", Path.Combine(Temp, "tasks"));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "win") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Run("chmod", "+x " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RustDesk", "rustdesk.exe"));
            // attivazione.log is left alone: it is append-only and a running GUI may write to it.
            found = Directory.GetFiles(Program.DataDir).Where(f => Path.GetFileName(f) != "attivazione.log").ToDictionary(f => f, File.ReadAllBytes);
            foreach (string f in Grant) File.Delete(Path.Combine(Program.DataDir, f));
            if (!PortOpen(8790))
            {
                server = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root, "stubs", "server.py") + " --user tecnico --password renverio --ai-token token-collaudo") { UseShellExecute = false, RedirectStandardError = true });
                server.ErrorDataReceived += delegate { }; server.BeginErrorReadLine();
                for (int i = 0; i < 100 && !PortOpen(8790); i++) Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            foreach (string f in Directory.GetFiles(Program.DataDir).Where(f => Path.GetFileName(f) != "attivazione.log" && !found.ContainsKey(f))) File.Delete(f);
            foreach (var f in found) File.WriteAllBytes(f.Key, f.Value);
            if (server != null) { server.Kill(); server.WaitForExit(5000); }
            try { Directory.Delete(Temp, true); } catch (IOException) { } // an engine stand-in may still be writing
        }

        public static string Read(string engineFile) { string p = Path.Combine(Engine, engineFile); return File.Exists(p) ? File.ReadAllText(p).Trim() : ""; }

        public static int Run(string file, string args, int ms = 60000)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            {
                if (!p.WaitForExit(ms)) { p.Kill(); throw new TimeoutException(file + " " + args); }
                return p.ExitCode;
            }
        }

        static bool PortOpen(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } } catch (SocketException) { return false; }
        }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "server.py"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }
    }

    static class Priv
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public static T Get<T>(object o, string name) { var t = o as Type ?? o.GetType(); return (T)t.GetField(name, All).GetValue(o is Type ? null : o); }
        public static void Set(object o, string name, object value) { o.GetType().GetField(name, All).SetValue(o, value); }
        public static object Call(object o, string name, params object[] args)
        {
            var t = o as Type ?? o.GetType();
            try { return t.GetMethod(name, All).Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }
        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }
    }

    /// <summary>One STA thread with a WinForms synchronization context for every console test.</summary>
    static class Ui
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        static Ui()
        {
            var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA); t.Start();
        }
        public static void Run(Action<SupportForm> test)
        {
            ExceptionDispatchInfo error = null; var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); using (var f = new SupportForm()) test(f); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                finally { done.Set(); }
            });
            Assert.True(done.Wait(120000), "UI thread blocked");
            error?.Throw();
        }
        public static bool Pump(Func<bool> until, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }
    }

    /// <summary>An in-test JSON server on 127.0.0.1; it records each request and answers with reply(path, body).</summary>
    sealed class StubServer : IDisposable
    {
        public readonly string Url;
        public readonly ConcurrentQueue<(string Path, Dictionary<string, object> Body, string Token)> Seen = new ConcurrentQueue<(string, Dictionary<string, object>, string)>();
        readonly HttpListener listener = new HttpListener();
        public StubServer(Func<string, Dictionary<string, object>, object> reply, string host = "127.0.0.1")
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Url = "http://" + host + ":" + port; listener.Prefixes.Add(Url + "/"); listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    string text; using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
                    var body = Program.Json.Deserialize<Dictionary<string, object>>(text);
                    Seen.Enqueue((c.Request.Url.AbsolutePath, body, c.Request.Headers["X-RenveRio-Token"]));
                    byte[] answer = Encoding.UTF8.GetBytes(Program.Json.Serialize(reply(c.Request.Url.AbsolutePath, body)));
                    c.Response.ContentType = "application/json"; c.Response.ContentLength64 = answer.Length;
                    c.Response.OutputStream.Write(answer, 0, answer.Length); c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }
        public void Dispose() { listener.Close(); }
    }
}
