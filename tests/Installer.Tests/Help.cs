using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OrbiterOMPInstaller;
using Xunit;

// The tests share Engine's static Paused and LimitBps, the stand-in server and the windows.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    static class Help
    {
        public const string Server = "http://127.0.0.1:1517/";
        public static readonly string Root = FindRoot();
        static bool started;

        static string FindRoot()
        {
            // Starts at the test binary's folder and walks up. TrimEnd matters because
            // GetDirectoryName("/a/b/") returns "/a/b", which would otherwise never climb.
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "stubs", "server.sh"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        // the stand-in download server of stubs/, started once a test run
        public static void StartServer()
        {
            // A plain flag is enough because the assembly attribute turns off parallel tests.
            if (started) return;
            Process p = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs", "server.sh") + "\" start") { UseShellExecute = false });
            p.WaitForExit();
            // A failed start script fails the test that asked for the server.
            Assert.Equal(0, p.ExitCode);
            started = true;
        }

        public static string Temp()
        {
            // A fresh folder under the temp path, named with the first 8 hex digits of a GUID.
            string d = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        // writes a file below dir, making its folders
        public static void Put(string dir, string rel, byte[] bytes)
        {
            string full = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes);
        }

        public static object Call(object target, string name, params object[] args)
        {
            // A Type as target calls a static method with a null instance; anything else calls an
            // instance method.
            Type t = target as Type ?? target.GetType();
            MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
            try { return m.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static Manifest Parse(string text) { return (Manifest)Call(typeof(Engine), "Parse", Encoding.UTF8.GetBytes(text)); }

        public static Manifest StandIn() { return (Manifest)Call(typeof(Engine), "Parse", File.ReadAllBytes(Path.Combine(Root, "stubs", "data", "manifest.txt"))); }

        // Program.Main with the arguments a user types, on its own STA thread
        public static Thread Start(Action<int> exit, params string[] args)
        {
            // The args array is passed as the entry point's single string[] parameter, and the
            // return value is taken as the exit code.
            Thread t = new Thread(() => exit((int)typeof(Engine).Assembly.EntryPoint.Invoke(null, new object[] { args })));
            // Windows Forms needs a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        public static int Main(params string[] args)
        {
            int rc = -1;
            // The program gets two minutes to return; otherwise the assertion fails.
            Assert.True(Start(c => rc = c, args).Join(120000), "the program did not end");
            return rc;
        }

        // answers every message box that opens with r, until the returned timer is disposed
        public static System.Threading.Timer Answer(DialogResult r)
        {
            // First looks after 500 ms, then every 500 ms; setting DialogResult on a modal form
            // closes it.
            return new System.Threading.Timer(delegate
            {
                try
                {
                    foreach (Form f in Application.OpenForms)
                        if (f.Modal) f.BeginInvoke((MethodInvoker)delegate { f.DialogResult = r; });
                }
                catch (InvalidOperationException) { }   // a form opened or closed meanwhile: the next tick looks again
            }, null, 500, 500);
        }

        public static void WaitFor(Func<bool> cond, string what)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Polls every 200 ms and fails after 90 seconds.
            while (!cond()) { Assert.True(sw.Elapsed.TotalSeconds < 90, "timed out waiting for " + what); Thread.Sleep(200); }
        }
    }
}
