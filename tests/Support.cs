using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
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
    }

    /// <summary>
    /// A Python 3 server on a free port of 127.0.0.1, stopped on Dispose. Arguments take the port as {0}.
    /// </summary>
    internal sealed class Server : IDisposable
    {
        private readonly Process process;
        public readonly string Address;

        public Server(string arguments)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(new ProcessStartInfo("python3", string.Format(arguments, port)) { UseShellExecute = false, RedirectStandardError = true });
            process.BeginErrorReadLine();
            Address = "http://127.0.0.1:" + port;
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { if (attempt == 100) throw; Thread.Sleep(100); }
            }
        }

        /// <summary>Serves a folder, as the mirror and the release channel are served.</summary>
        public static Server Folder(string dir)
        {
            return new Server("-m http.server {0} --bind 127.0.0.1 --directory \"" + dir + "\"");
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit();
            process.Dispose();
        }
    }
}
