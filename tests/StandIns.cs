using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Starts the stand-ins of stubs/ and the built program. ipconfig.exe and the other stand-in
    /// programs are put on the PATH of this process and the program's.
    /// </summary>
    static class StandIns
    {
        public static readonly string Stubs = FindStubs();
        private static Process dnsEcho;

        static StandIns()
        {
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        private static string FindStubs()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return Path.Combine(dir, "stubs");
        }

        private static ProcessStartInfo Info(string file, string[] args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return info;
        }

        public static Process Start(string file, params string[] args)
        {
            var info = Info(file, args);
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        /// <summary>
        /// The DNS echo on 127.0.0.1:53, once for all tests; one already there serves as well.
        /// </summary>
        public static void EnsureDnsEcho()
        {
            if (dnsEcho == null)
            {
                dnsEcho = Start("python3", Path.Combine(Stubs, "dns_echo.py"));
                dnsEcho.StandardOutput.ReadLine();
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => dnsEcho.Kill();
            }
        }

        /// <summary>
        /// A fresh working folder as the start prepares it: the product folder with the
        /// uninstaller, unbound-control and the pristine service.conf, tmp/, and the master config.
        /// </summary>
        public static string NewWork(int port)
        {
            var work = Directory.CreateTempSubdirectory("grabber").FullName;
            var unbound = Path.Combine(work, "CalriVo Cloud OTG", "Unbound");
            Directory.CreateDirectory(unbound);
            Directory.CreateDirectory(Path.Combine(work, "tmp"));
            File.Copy(Path.Combine(Stubs, "uninstall.exe"), Path.Combine(work, "CalriVo Cloud OTG", "uninstall.exe"));
            File.Copy(Path.Combine(Stubs, "unbound-control.exe"), Path.Combine(unbound, "unbound-control.exe"));
            File.Copy(Path.Combine(Stubs, "sample", "service.conf.origin"), Path.Combine(unbound, "service.conf.origin"));
            File.WriteAllText(Path.Combine(work, "master_config.json"),
                $"{{\"rpc_url\": \"http://127.0.0.1:{port}\", \"device_key\": \"sample-device-key\", \"location_name\": \"roaming\"}}");
            return work;
        }

        public static JObject SampleReply()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Stubs, "sample", "reply.json")));
        }

        /// <summary>
        /// Runs the built program in work, with its own TMPDIR; gives its exit code and output.
        /// </summary>
        public static (int, string) RunProgram(string work, params string[] args)
        {
            var info = Info("dotnet", args);
            info.ArgumentList.Insert(0, Path.Combine(AppContext.BaseDirectory, "ConfigurationGrabber.dll"));
            info.WorkingDirectory = work;
            info.Environment["TMPDIR"] = Path.Combine(work, "tmp");
            using (var program = Process.Start(info))
            {
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return (program.ExitCode, output);
            }
        }
    }

    /// <summary>
    /// The management server's stand-in, answering with reply; NextRequest reads what it was sent.
    /// </summary>
    sealed class Server : IDisposable
    {
        private readonly Process _process;
        private readonly string _replyFile = Path.GetTempFileName();

        public Server(JToken reply, string folder = ".")
        {
            StandIns.EnsureDnsEcho();
            Reply(reply);
            _process = StandIns.Start("python3", Path.Combine(StandIns.Stubs, "management_server.py"), "0", _replyFile, folder);
            Port = int.Parse(_process.StandardOutput.ReadLine());
        }

        public int Port { get; }

        /// <summary>
        /// The stand-in reads its reply file at each request.
        /// </summary>
        public void Reply(JToken reply)
        {
            File.WriteAllText(_replyFile, reply.ToString());
        }

        public JObject NextRequest()
        {
            return JObject.Parse(_process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }
}
