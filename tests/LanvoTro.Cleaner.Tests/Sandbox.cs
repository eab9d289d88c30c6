using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace LanvoTro.Cleaner.Tests
{
    /// <summary>
    /// A folder of its own for one run of the built cleaner under mono: the working directory
    /// (where its C:\ paths land), windir for the Windows stand-ins, Mono's registry and TMPDIR.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public const string FontsKey = "registry/LocalMachine/software/microsoft/windows nt/currentversion/fonts/values.xml";
        public const string ServicesFile = "Windows/system32/services.xml";
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Repository = FindRepository(BaseDirectory);
        private Process sqlServer;

        static Sandbox()
        {
            // Mono runs the cleaner's C:\Windows\system32\sc.exe as /Windows/system32/sc.exe.
            Directory.CreateDirectory("/Windows/system32/sc");
            File.Copy(Path.Combine(BuildOutput("stubs/sc"), "sc.exe"), "/Windows/system32/sc/sc.exe", true);
            File.Copy(Path.Combine(Repository, "stubs/sc/sc.sh"), "/Windows/system32/sc.exe", true);
            Exec("chmod", "+x /Windows/system32/sc.exe");
        }

        public Sandbox()
        {
            foreach (var folder in new[] { "Windows", "registry", "tmp" })
                Directory.CreateDirectory(PathOf(folder));
        }

        public string Root { get; } = Path.Combine(Path.GetTempPath(), "ksw-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// What the cleaner printed, without the console theme's colours.
        /// </summary>
        public string Output { get; private set; }

        public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

        public void Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relativePath)));
            File.WriteAllText(PathOf(relativePath), text);
        }

        public XDocument Xml(string relativePath) => XDocument.Parse(File.ReadAllText(PathOf(relativePath)));

        /// <summary>
        /// The daily log file c:\ksw&lt;date&gt;.log.
        /// </summary>
        public string LogFile() => File.ReadAllText(Directory.GetFiles(Root, "c:*ksw*.log").Single());

        public void Chattr(string flag, string relativePath) => Exec("chattr", flag + " \"" + PathOf(relativePath) + "\"");

        /// <summary>
        /// Runs the cleaner as root, or as nobody from a world-readable copy. Output is read to its
        /// end, so the sc.exe it starts has finished too.
        /// </summary>
        public int Run(bool administrator = true)
        {
            var exe = Path.Combine(BuildOutput("src"), "LanvoTro.Cleaner.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"");
            if (!administrator)
            {
                Exec("cp", $"-r \"{BuildOutput("src")}\" \"{PathOf("bin")}\"");
                Exec("chmod", $"-R a+rwX \"{Root}\"");
                start = new ProcessStartInfo("setpriv", $"--reuid=65534 --regid=65534 --clear-groups mono \"{PathOf("bin/LanvoTro.Cleaner.exe")}\"");
            }
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardInput = true;
            start.WorkingDirectory = Root;
            start.EnvironmentVariables["windir"] = PathOf("Windows");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = PathOf("registry");
            start.EnvironmentVariables["TMPDIR"] = PathOf("tmp");
            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                Output = Regex.Replace(process.StandardOutput.ReadToEnd(), @"\x1b\[[0-9;]*m", "");
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the SQL Server stand-in on a free port of 127.0.0.1 with its data under sql/.
        /// </summary>
        public int StartSqlServer()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            sqlServer = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(BuildOutput("stubs/SqlServer"), "SqlServer.exe")}\" \"{PathOf("sql")}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true });
            sqlServer.StandardOutput.ReadLine();
            return port;
        }

        public void Dispose()
        {
            if (sqlServer != null)
            {
                sqlServer.Kill();
                sqlServer.WaitForExit();
            }
            Exec("chattr", $"-R -i \"{Root}\"");
            Directory.Delete(Root, true);
        }

        private static string BuildOutput(string project)
        {
            // The tests run from tests/<project>/bin/<configuration>/net48.
            var configuration = new DirectoryInfo(BaseDirectory).Parent.Name;
            return Path.Combine(Repository, project, "bin", configuration, "net48");
        }

        private static string FindRepository(string folder)
        {
            return File.Exists(Path.Combine(folder, "src", "LanvoTro.Cleaner.csproj")) ? folder : FindRepository(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        private static void Exec(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
