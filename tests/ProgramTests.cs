/*
 * Runs the program end to end against a local Server that returns a set JSON-RPC reply, and checks
 * exit codes, output and the files it writes. Each case builds a fresh work folder through
 * StandIns.NewWork with the server's port, so runs never share state. Server.Reply changes the
 * reply for the runs after it.
 */
using System.IO;
using ConfigurationGrabber;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The master config path followed by the settings path; RunProgram is given the work
        /// folder along with these names.
        /// </summary>
        private static readonly string[] Arguments = { "master_config.json", "settings.json" };

        /// <summary>
        /// Reads a file from the Unbound folder inside the work folder, where the program writes
        /// its service config and its unbound-control log.
        /// </summary>
        private static string Unbound(string work, string file)
        {
            return File.ReadAllText(Path.Combine(work, "CalriVo Cloud OTG", "Unbound", file));
        }

        [Fact]
        public void ARunAppliesTheConfigurationAndASecondOneFindsNothingChanged()
        {
            using (var server = new Server(StandIns.SampleReply()))
            {
                var work = StandIns.NewWork(server.Port);

                Assert.Equal((int)ExitCode.Success, StandIns.RunProgram(work, Arguments).Item1);

                var settings = JObject.Parse(File.ReadAllText(Path.Combine(work, "settings.json")));
                Assert.Equal("roaming", settings["location_name"]);
                Assert.Equal("127.0.0.1", settings["external_ip"]);
                Assert.Equal("203.0.113.53", settings["ncsi_echo_resolver"]);
                Assert.Contains("\n log-queries: yes\n", Unbound(work, "service.conf"));
                Assert.Contains("name: corp.example\n", Unbound(work, "service.conf"));
                var log = Unbound(work, "unbound-control.log");
                // The log must begin with this exact option line, so the edns_record value is
                // checked byte for byte.
                Assert.StartsWith("set_option edns_record: 54485110" + "6f1c2b3a5d4e4f608a9b0c1d2e3f4a5b" + "726f616d696e67", log);
                Assert.Contains("internal_ip_add ", log);

                // The second run uses the same work folder; the log staying identical shows that
                // an unchanged configuration sends no further control commands.
                Assert.Equal((int)ExitCode.Success, StandIns.RunProgram(work, Arguments).Item1);
                Assert.Equal(log, Unbound(work, "unbound-control.log"));
            }
        }

        [Fact]
        public void FailuresGiveTheirExitCodes()
        {
            using (var server = new Server(JObject.Parse("{\"jsonrpc\": \"2.0\", \"id\": 0, \"error\": {\"code\": 1, \"message\": \"no\"}}")))
            {
                Assert.Equal((int)ExitCode.ServerError, StandIns.RunProgram(StandIns.NewWork(server.Port), Arguments).Item1);

                var reply = StandIns.SampleReply();
                // Replaces the first filter's resolvers with a plain string, a shape the program's
                // validation rejects.
                reply["result"]["filters"][0]["resolvers"] = "203.0.113.53";
                server.Reply(reply);
                Assert.Equal((int)ExitCode.DeviceConfigValidationError, StandIns.RunProgram(StandIns.NewWork(server.Port), Arguments).Item1);

                server.Reply(StandIns.SampleReply());
                var work = StandIns.NewWork(server.Port);
                // Without the .origin copy of service.conf, the distribution step fails.
                File.Delete(Path.Combine(work, "CalriVo Cloud OTG", "Unbound", "service.conf.origin"));
                Assert.Equal((int)ExitCode.DistributionFailed, StandIns.RunProgram(work, Arguments).Item1);
            }
            // Runs after the server is disposed, against a port that no Server in this test
            // listens on.
            Assert.Equal((int)ExitCode.NetworkFailed, StandIns.RunProgram(StandIns.NewWork(9), Arguments).Item1);
        }

        [Fact]
        public void ActionsRunAndEndTheRun()
        {
            var installers = Directory.CreateTempSubdirectory("installers").FullName;
            // The script echoes its own arguments, so the expected output shows that the upgrade's
            // args reached the installer.
            File.WriteAllText(Path.Combine(installers, "setup.exe"), "#!/bin/sh\necho setup.exe ran with $@\n");
            // The second argument gives the server a folder of files to serve, which the upgrade
            // url downloads from.
            using (var server = new Server(new JObject(), installers))
            {
                var upgrade = new { url = $"http://127.0.0.1:{server.Port}/setup.exe", args = "--quiet", version = "99.0" };
                var cases = new[]
                {
                    (JObject.FromObject(new { upgrade }), ExitCode.Success, "setup.exe ran with --quiet"),
                    (new JObject { ["uninstall"] = true }, ExitCode.Success, "uninstall.exe ran"),
                    (new JObject { ["shutdown"] = true }, ExitCode.ActionFailed, "unbound is Stopped, not Running")
                };
                foreach (var (actions, expected, said) in cases)
                {
                    var reply = StandIns.SampleReply();
                    reply["result"]["actions"] = actions;
                    server.Reply(reply);
                    var work = StandIns.NewWork(server.Port);
                    var (exitCode, output) = StandIns.RunProgram(work, Arguments);
                    Assert.Equal((int)expected, exitCode);
                    Assert.Contains(said, output);
                    // For every action, including a failing one, settings.json is never written,
                    // so an action ends the run before the settings are applied.
                    Assert.False(File.Exists(Path.Combine(work, "settings.json")));
                }
            }
        }

        [Fact]
        public void WrongArgumentsAndAMissingMasterConfigFail()
        {
            var work = StandIns.NewWork(9);
            // One argument where two are needed.
            Assert.Equal((int)ExitCode.InvalidParameter, StandIns.RunProgram(work, "master_config.json").Item1);
            Assert.Equal((int)ExitCode.FailedToLoadMasterConfig, StandIns.RunProgram(work, "missing.json", "settings.json").Item1);
        }
    }
}
