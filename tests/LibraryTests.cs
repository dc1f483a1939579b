/*
 * Tests for OtgCommon: the configuration request against a local Server, filling in schema
 * defaults, the external address probers and their retry chain, file replacement with rollback,
 * and adapter listing. Several tests make real network exchanges over loopback. The HTTPS test
 * changes the process-wide certificate callback and restores it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Schema;
using OtgCommon.Json;
using OtgCommon.JsonObjects;
using OtgCommon.RPC;
using OtgCommon.SystemUtil;
using Xunit;

namespace Tests
{
    public class DeviceConfigRPCTests
    {
        private static Task<DeviceConfig> Request(Server server)
        {
            // The RPC URL points at the test server's port. The key and the location name set here
            // are what the request must carry.
            var masterConfig = new MasterConfig
            {
                RpcURL = $"http://127.0.0.1:{server.Port}",
                DeviceKey = "sample-device-key",
                LocationName = "roaming"
            };
            var prober = new ExternalIpProberDnsEcho(masterConfig.RpcURL);
            return new DeviceConfigRPC(masterConfig, new SystemUtilFactoryWindows(), prober, null).DoRequest();
        }

        [Fact]
        public async Task RequestSendsTheDeviceAndFillsTheReplysDefaults()
        {
            using (var server = new Server(StandIns.SampleReply()))
            {
                var config = await Request(server);

                // NextRequest gives the JSON body the server received. The public IPv4 is the DNS
                // echo prober's answer for a loopback server, and the null UPN leaves out the user
                // entry.
                var request = server.NextRequest();
                Assert.Equal("device_configure", request["method"]);
                var parameters = request["params"];
                Assert.Equal("sample-device-key", parameters["device"]["key"]);
                Assert.Equal("1.0.0", parameters["device"]["version"]);
                Assert.Equal("roaming", parameters["location"]["name"]);
                Assert.Equal("Unix", parameters["extra"]["os"]["type"]);
                Assert.Contains(parameters["extra"]["nics"], nic => (string)nic["ipv4"] == "127.0.0.1");
                Assert.Equal("127.0.0.1", parameters["extra"]["public_ips"]["ipv4"]);
                Assert.Null(parameters["user"]);

                var otg = config.Cfg.Runtime.Otg;
                Assert.Equal(60, otg.NCSIInterval);
                Assert.Equal("debug", otg.LogLevel);
                Assert.True(otg.UnboundLogQueries);
                Assert.Equal("203.0.113.53", otg.NCSIEchoResolver);
                Assert.False(config.Actions.Uninstall);
            }
        }

        [Fact]
        public async Task AnErrorReplyRaisesServerError()
        {
            // A JSON-RPC error object instead of a result becomes ServerErrorException, keeping
            // its code and message.
            var reply = JObject.Parse("{\"jsonrpc\": \"2.0\", \"id\": 0, \"error\": {\"code\": -32001, \"message\": \"unknown device\"}}");
            using (var server = new Server(reply))
            {
                var error = await Assert.ThrowsAsync<ServerErrorException>(() => Request(server));
                Assert.Equal(-32001, error.ErrorCode);
                Assert.Equal("unknown device", error.ErrorMessage);
            }
        }

        [Fact]
        public async Task AReplyThatBreaksTheSchemaIsRejected()
        {
            var reply = StandIns.SampleReply();
            // Setting reconfigure to a string breaks the reply's schema, and DoRequest then throws
            // JSchemaValidationException.
            reply["result"]["cfg"]["runtime"]["reconfigure"] = "soon";
            using (var server = new Server(reply))
            {
                await Assert.ThrowsAsync<JSchemaValidationException>(() => Request(server));
            }
        }
    }

    public class SchemaDefaultsTests
    {
        /// <summary>
        /// Defaults sit at several levels: on plain properties, inside a property that has no
        /// default of its own, inside allOf branches, and in if/then/else branches chosen by mode.
        /// </summary>
        private const string Schema = @"{
            ""type"": ""object"",
            ""properties"": {
                ""mode"": { ""type"": ""string"", ""default"": ""auto"" },
                ""nested"": { ""properties"": { ""a"": { ""type"": ""integer"", ""default"": 1 } } },
                ""list"": { ""type"": ""array"", ""default"": [1, 2] },
                ""ratio"": { ""type"": ""number"", ""default"": 1 }
            },
            ""allOf"": [
                { ""properties"": { ""b"": { ""type"": ""integer"", ""default"": 2 } } },
                { ""if"": { ""required"": [""port""] }, ""else"": { ""properties"": { ""c"": { ""default"": 3 } } } }
            ],
            ""if"": { ""properties"": { ""mode"": { ""enum"": [""manual""] } } },
            ""then"": { ""properties"": { ""port"": { ""type"": ""integer"", ""default"": 53 } } },
            ""else"": { ""properties"": { ""port"": { ""type"": ""integer"", ""default"": 0 } } }
        }";

        private static JObject Fill(string json)
        {
            return new JsonDeserializerWithDefaults().Deserialize<JObject>(
                new JsonTextReader(new StringReader(json)), new JsonTextReader(new StringReader(Schema)));
        }

        [Fact]
        public void MissingValuesGetDefaultsAndElseAppliesToTheDefaults()
        {
            // From an empty object, nested is created just to hold a's default, and the allOf
            // branch adds b. Mode has already been defaulted to auto, so the if fails and the else
            // branch gives port 0. Conditions are therefore evaluated after the defaults are
            // filled in.
            var filled = Fill("{}");
            Assert.Equal("auto", filled["mode"]);
            Assert.Equal(1, filled["nested"]["a"]);
            Assert.Equal(new JArray(1, 2), filled["list"]);
            Assert.Equal(2, filled["b"]);
            Assert.Equal(0, filled["port"]);
        }

        [Fact]
        public void GivenValuesStayAndThenApplies()
        {
            // Given values win even when empty or fractional: list stays empty and ratio stays
            // 0.5. With mode set to manual, the then branch supplies port 53.
            var filled = Fill("{\"mode\": \"manual\", \"nested\": {\"a\": 5}, \"list\": [], \"ratio\": 0.5}");
            Assert.Equal(5, filled["nested"]["a"]);
            Assert.Empty(filled["list"]);
            Assert.Equal(0.5, filled["ratio"]);
            Assert.Equal(53, filled["port"]);

            // An explicit null is kept: it is neither replaced by a default nor expanded into an
            // object.
            filled = Fill("{\"mode\": null, \"nested\": null}");
            Assert.Equal(JTokenType.Null, filled["mode"].Type);
            Assert.Equal(JTokenType.Null, filled["nested"].Type);
        }

        [Fact]
        public void AValueOfAnotherTypeThanItsDefaultIsRejected()
        {
            // nested must be an object to take a's default; a number there raises
            // TypeDoNotMatchException.
            Assert.Throws<TypeDoNotMatchException>(() => Fill("{\"nested\": 3}"));
        }
    }

    public class ExternalIpProberTests
    {
        /// <summary>
        /// Records its name in the shared Calls list on every attempt and answers through Answer,
        /// which may throw.
        /// </summary>
        private class Prober : ExternalIpProber
        {
            public Func<string> Answer;
            public List<string> Calls;
            public string Name;

            public Task<string> GetExternalIp(int ipFamily)
            {
                Calls.Add(Name);
                return Task.FromResult(Answer());
            }
        }

        [Fact]
        public async Task TheChainRetriesEachProberInOrderUntilOneAnswers()
        {
            var calls = new List<string>();
            var chain = new ExternalIPProbersWithRetry();
            chain.Probers.Add(new Prober { Name = "throws", Calls = calls, Answer = () => throw new InvalidOperationException() });
            chain.Probers.Add(new Prober { Name = "null", Calls = calls, Answer = () => null });
            chain.Probers.Add(new Prober { Name = "answers", Calls = calls, Answer = () => "198.51.100.7" });
            chain.Probers.Add(new Prober { Name = "unused", Calls = calls, Answer = () => "198.51.100.8" });

            Assert.Equal("198.51.100.7", await chain.GetExternalIp(0));
            // The throwing prober and the null prober are each called twice. The third prober
            // answers on its first call, and the fourth is never called.
            Assert.Equal(new[] { "throws", "throws", "null", "null", "answers" }, calls);

            calls.Clear();
            chain.Probers.RemoveRange(2, 2);
            // With only the two failing probers left, four calls, two each, end in null rather
            // than an exception.
            Assert.Null(await chain.GetExternalIp(0));
            Assert.Equal(4, calls.Count);
        }

        [Fact]
        public async Task TheDnsEchoGivesTheAddressTheQueryCameFrom()
        {
            StandIns.EnsureDnsEcho();
            var prober = new ExternalIpProberDnsEcho("http://127.0.0.1:8080/path");
            // The prober answers despite the port and path in its URL. Family 1 is refused with
            // ArgumentException rather than answered with null.
            Assert.Equal("127.0.0.1", await prober.GetExternalIp(0));
            await Assert.ThrowsAsync<ArgumentException>(() => prober.GetExternalIp(1));
        }
    }

    public class ExternalIPProberIPAgentEchoTests
    {
        /// <summary>
        /// Answers one HTTPS request on 127.0.0.1:7771 with body, under a self-signed certificate
        /// that this test process accepts.
        /// </summary>
        private static async Task Answer(TcpListener listener, string body)
        {
            // A new self-signed certificate, valid from a day before to a day after now.
            var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using (var client = await listener.AcceptTcpClientAsync())
            using (var tls = new SslStream(client.GetStream()))
            {
                await tls.AuthenticateAsServerAsync(certificate);
                var reader = new StreamReader(tls);
                // Reads the request up to the blank line that ends its headers, so the reply goes
                // out only after the whole request has arrived.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }
                // Content-Length counts characters, which equals bytes for this ASCII reply.
                // Connection: close ends the exchange after one reply.
                var response = $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";
                await tls.WriteAsync(System.Text.Encoding.ASCII.GetBytes(response));
            }
        }

        [Fact]
        public async Task TheHttpsEchoGivesTheAddressOfTheWantedFamilyOnly()
        {
            // Accepts any certificate, for the whole process, so that the self-signed one gets
            // through.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            var listener = new TcpListener(IPAddress.Loopback, 7771);
            listener.Start();
            try
            {
                // The prober is given port 8080 while the listener is on 7771, so the prober
                // reaches the echo on its own port of the RPC host.
                var prober = new ExternalIPProberIPAgentEcho("http://127.0.0.1:8080");
                // A trailing newline is trimmed. An IPv4 body gives null when family 1 is asked
                // for, and a body that is not an address also gives null.
                foreach (var (body, family, expected) in new[] { ("198.51.100.7\n", 0, "198.51.100.7"), ("198.51.100.7", 1, null), ("<b>no</b>", 0, null) })
                {
                    // The server side starts before the probe and is awaited after it, so its
                    // errors fail the test and each case uses a new connection.
                    var answer = Answer(listener, body);
                    Assert.Equal(expected, await prober.GetExternalIp(family));
                    await answer;
                }
            }
            finally
            {
                listener.Stop();
                ServicePointManager.ServerCertificateValidationCallback = null;
            }
        }
    }

    public class SafeWriteTests
    {
        private readonly string _target = Path.Combine(Directory.CreateTempSubdirectory("safewrite").FullName, "file");

        private Task<bool> Write(string text, bool result)
        {
            return new SafeWrite(_target).Write(async fs =>
            {
                await fs.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text));
                return result;
            });
        }

        [Fact]
        public async Task AWriteReplacesTheFileAndAFailedOneRollsBack()
        {
            // A true result replaces the file. A false result or an exception leaves the previous
            // content, and the exception still reaches the caller. No .backup file is left behind
            // in any case.
            Assert.True(await Write("first", true));
            Assert.False(await Write("second", false));
            Assert.Equal("first", File.ReadAllText(_target));
            await Assert.ThrowsAsync<IOException>(() => new SafeWrite(_target).Write(fs => throw new IOException()));
            Assert.Equal("first", File.ReadAllText(_target));
            Assert.False(File.Exists(_target + ".backup"));
        }

        [Fact]
        public void RecoverRestoresAValidBackupAndDropsAnInvalidOne()
        {
            var backup = _target + ".backup";
            File.WriteAllText(_target, "half");
            File.WriteAllText(backup, "whole");
            // With both the target and a .backup present, a predicate answering true restores the
            // backup over the target, and one answering false discards the backup and keeps the
            // target. Either way the backup is gone afterwards.
            new SafeWrite(_target).Recover(path => true);
            Assert.Equal("whole", File.ReadAllText(_target));
            Assert.False(File.Exists(backup));

            File.WriteAllText(backup, "broken");
            new SafeWrite(_target).Recover(path => false);
            Assert.Equal("whole", File.ReadAllText(_target));
            Assert.False(File.Exists(backup));
        }
    }

    public class NetworkUtilWindowsTests
    {
        [Fact]
        public void AdaptersAreListedFromIpconfig()
        {
            _ = StandIns.Stubs; // puts the ipconfig.exe stand-in on the PATH
            var adapters = new NetworkUtilWindows().GetNetworkAdapterInformation();
            // Exactly one adapter with this description must come from ipconfig's output, enabled
            // and with the loopback IPv4 address.
            var loopback = Assert.Single(adapters, adapter => adapter.Description == "Ethernet adapter lo");
            Assert.True(loopback.Enabled);
            Assert.Equal("127.0.0.1", loopback.IPv4);
        }
    }
}
