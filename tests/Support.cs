using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The tests share one HOME (tests/run sets it; Mono reads it once), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quadatec.Setup.Tests
{
    /// <summary>
    /// The checkout's folders, the scratch HOME, the form's private members, and a scratch folder for
    /// a test's input files.
    /// </summary>
    internal static class Support
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public static readonly string ConfigDir = Path.Combine(Home, ".config", "opencode");
        public static readonly string ConfigFile = Path.Combine(ConfigDir, "opencode.jsonc");
        public static readonly string Baseline = Path.Combine(LocalData, "Quadatec", "Profile");
        public static readonly string Tools = Path.Combine(LocalData, "OpenCode", "tools");
        public static readonly string DesktopExe = Path.Combine(LocalData, "Programs", "ai.opencode.desktop", "OpenCode.exe");

        /// <summary>
        /// Removes what the installer, the engine and earlier tests wrote, so a test starts as a new
        /// user, and returns an empty folder for the test's own files.
        /// </summary>
        public static string ResetHome()
        {
            foreach (string dir in new[] { ".config", ".local", "Desktop", "Documents", "input" })
                if (Directory.Exists(Path.Combine(Home, dir))) Directory.Delete(Path.Combine(Home, dir), true);
            return Directory.CreateDirectory(Path.Combine(Home, "input")).FullName;
        }

        /// <summary>An OpenCode.exe at the per-user install path: the wizard and the engine find OpenCode installed.</summary>
        public static void InstallDesktop()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DesktopExe));
            File.WriteAllText(DesktopExe, "#!/bin/sh\n");
        }

        /// <summary>Calls a private method of the form (or a static one, given the type).</summary>
        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>A shown form, as the engine's progress lines need its handle.</summary>
        public static SetupWizardForm ShownForm()
        {
            var form = new SetupWizardForm();
            form.Show();
            return form;
        }

        /// <summary>Runs the engine as StartExecution does and returns the progress history.</summary>
        public static List<string> RunEngine(SetupWizardForm form, string key, string config, string mode)
        {
            Call(form, "RunEngine", key, config, mode);
            return History(form);
        }

        /// <summary>The progress history without its times.</summary>
        public static List<string> History(SetupWizardForm form)
        {
            var history = new List<string>();
            foreach (string item in Field<ListBox>(form, "progressHistory").Items) history.Add(item.Substring("HH:mm:ss  ".Length));
            return history;
        }

        public static Dictionary<string, object> Json(string path)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        public static object Setting(Dictionary<string, object> config, params string[] path)
        {
            object node = config;
            foreach (string name in path) node = ((Dictionary<string, object>)node)[name];
            return node;
        }
    }

    /// <summary>
    /// A Python 3 server on 127.0.0.1, on a free port unless one is given, stopped on Dispose. Arguments
    /// take the port as {0}.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        private readonly Process process;
        public readonly string Address;

        public Server(string arguments, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            process = Process.Start(new ProcessStartInfo("python3", string.Format(arguments, port)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Address = "http://127.0.0.1:" + port;
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { if (attempt == 100) throw; Thread.Sleep(100); }
            }
        }

        /// <summary>Serves a folder, as the mirror and the release channel are served.</summary>
        public static Server Folder(string dir, int port = 0)
        {
            return new Server("-m http.server {0} --bind 127.0.0.1 --directory \"" + dir + "\"", port);
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// The vendor-download mirror that stubs/vendor/make-mirror makes, served as QUADATEC_MIRROR.
    /// </summary>
    public sealed class Mirror : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "quadatec-mirror-" + Guid.NewGuid().ToString("N"));
        private readonly Server server;

        public Mirror()
        {
            Make();
            server = Server.Folder(Folder);
            Environment.SetEnvironmentVariable("QUADATEC_MIRROR", server.Address);
        }

        public void Make()
        {
            using (var make = Process.Start(new ProcessStartInfo(Path.Combine(Support.Root, "stubs", "vendor", "make-mirror"), "\"" + Folder + "\"") { UseShellExecute = false }))
                make.WaitForExit();
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
