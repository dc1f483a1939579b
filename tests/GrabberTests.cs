/*
 * Unit tests for the grabber's pieces: the settings extracted from a device configuration, the
 * forward zones, the resolver config files and change summary, the DNS tag, rule matching, the
 * resolver control and the upgrade check. They pin exact output strings, so a change in the
 * ordering, formatting or filtering of those classes shows up here. Tests that set TMPDIR change a
 * variable shared by the whole process and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ConfigurationGrabber;
using ConfigurationGrabber.OTG;
using ConfigurationGrabber.Unbound;
using OtgCommon.Exceptions;
using OtgCommon.JsonObjects;
using Xunit;
using Filter = OtgCommon.JsonObjects.DeviceConfig.Filter;
using Runtime = OtgCommon.JsonObjects.DeviceConfig.CfgType.RuntimeConfig;

namespace Tests
{
    public class OtgConfigurationExtractTests
    {
        [Fact]
        public void StaticDomainsAreKeptByRuleAndCollapsedByHost()
        {
            // The filter without a domain supplies the echo resolver. A static entry is kept when
            // its rule contains the external address passed to Extract, and dropped when the rule
            // misses. The three dup.example filters, one written as a URL with a path, collapse
            // into one entry for that host, carrying the IPv4 answer of the URL form. localhost
            // gets the loopback address despite having no answers. The domain with only an IPv6
            // answer yields no entry.
            var config = new DeviceConfig
            {
                Cfg = new DeviceConfig.CfgType { Runtime = new Runtime { Otg = new Runtime.OTGConfig(), User = "uuid" } },
                Filters = new[]
                {
                    new Filter { Resolvers = new[] { "203.0.113.53" } },
                    new Filter { Domain = "match.example", Rule = "198.51.100.0/24", ResolveAs = new[] { "192.0.2.1" } },
                    new Filter { Domain = "miss.example", Rule = "203.0.113.0/24", ResolveAs = new[] { "192.0.2.2" } },
                    new Filter { Domain = "dup.example", ResolveAs = new string[0] },
                    new Filter { Domain = "http://dup.example/path", ResolveAs = new[] { "2001:db8::3", "192.0.2.3" } },
                    new Filter { Domain = "dup.example", ResolveAs = new string[0] },
                    new Filter { Domain = "localhost", ResolveAs = new string[0] },
                    new Filter { Domain = "v6.example", ResolveAs = new[] { "2001:db8::4" } },
                }
            };
            var location = new Runtime.Location { Name = "office", Tag = "tag" };

            var settings = new OtgConfigurationExtract().Extract(config, location, "198.51.100.7");

            Assert.Equal("203.0.113.53", settings.NCSIEchoResolver);
            Assert.Equal(("office", "tag", "uuid"), (settings.LocationName, settings.LocationTag, settings.UUID));
            Assert.Equal(new[] { "match.example=192.0.2.1", "dup.example=192.0.2.3", "localhost=127.0.0.1" },
                settings.StaticDomains.Select(d => d.Domain + "=" + d.IP));
        }
    }

    public class ForwardZoneBuilderTests
    {
        /// <summary>
        /// All rules are checked against the external address set in Build. Beside the default
        /// filter, corp.example has three filters that all match: no rule, its /24 and its exact
        /// address. other.example's rule misses, bad.example's rule is invalid and static.example
        /// has fixed answers. The last two filters have an empty and a null resolver list.
        /// </summary>
        private static readonly DeviceConfig Config = new DeviceConfig
        {
            Filters = new[]
            {
                new Filter { Resolvers = new[] { "203.0.113.53", "2001:db8::53" } },
                new Filter { Domain = "corp.example", Resolvers = new[] { "203.0.113.1" } },
                new Filter { Domain = "corp.example", Rule = "198.51.100.0/24", Resolvers = new[] { "203.0.113.2" } },
                new Filter { Domain = "corp.example", Rule = "198.51.100.7", Resolvers = new[] { "203.0.113.3" } },
                new Filter { Domain = "other.example", Rule = "203.0.113.0/24", Resolvers = new[] { "203.0.113.4" } },
                new Filter { Domain = "bad.example", Rule = "not a rule", Resolvers = new[] { "203.0.113.5" } },
                new Filter { Domain = "static.example", Resolvers = new string[0], ResolveAs = new[] { "192.0.2.9" } },
                new Filter { Domain = "system.example", Resolvers = new string[0] },
                new Filter { Domain = "unlisted.example" },
            }
        };

        private static string[] Build(List<IPAddress> systemDns, bool ipv4, bool ipv6)
        {
            return new ForwardZoneBuilder("tag", systemDns, IPAddress.Parse("198.51.100.7"))
                .BuildForwardZones(Config, ipv4, ipv6)
                .Select(zone => zone.Domain + "=" + string.Join(',', zone.Resolvers))
                .ToArray();
        }

        [Fact]
        public void ZonesFollowTheMatchingFiltersOnePerDomain()
        {
            var systemDns = new List<IPAddress> { IPAddress.Parse("192.0.2.53"), IPAddress.Parse("2001:db8::1") };
            // One zone per domain: corp.example takes the /24 filter's resolver, not the rule-less
            // or the exact-address one. A missed or invalid rule, or fixed answers, give no zone,
            // and an empty or null resolver list falls back to the system servers. With ipv6 off,
            // the root zone and the fallbacks keep only IPv4 servers, yet ip6.arpa still appears,
            // since the reverse zones follow the system servers' families.
            Assert.Equal(new[]
            {
                "in-addr.arpa=192.0.2.53", "ip6.arpa=2001:db8::1",
                ".=203.0.113.53", "corp.example=203.0.113.2", "system.example=192.0.2.53",
                "unlisted.example=192.0.2.53"
            }, Build(systemDns, true, false));
        }

        [Fact]
        public void ReverseZonesOnlyForTheSystemServersFamilies()
        {
            var zones = Build(new List<IPAddress> { IPAddress.Parse("2001:db8::1") }, false, true);
            // With only an IPv6 system server there is no in-addr.arpa zone. corp.example, whose
            // only resolver is IPv4, is still emitted with an empty resolver list.
            Assert.Equal(new[] { "ip6.arpa=2001:db8::1", ".=2001:db8::53", "corp.example=", "system.example=2001:db8::1",
                "unlisted.example=2001:db8::1" }, zones);
        }
    }

    public class UnboundConfigFileManagerTests
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("unbound").FullName;

        private static readonly UnboundConfig Config = new UnboundConfig
        {
            ForwardZones = new[] { new ForwardZone { Domain = "corp.example", Resolvers = new[] { "203.0.113.1", "203.0.113.2" } } },
            UseSyslog = false,
            LogQueries = true
        };

        /// <summary>
        /// CreateFiles builds service.conf from service.conf.origin in the same folder.
        /// </summary>
        private async Task<string> Create(string origin)
        {
            File.WriteAllText(Path.Combine(_folder, "service.conf.origin"), origin);
            Assert.True(await new UnboundConfigFileManager(_folder).CreateFiles(Config));
            return File.ReadAllText(Path.Combine(_folder, "service.conf"));
        }

        [Fact]
        public async Task SettingsGoIntoTheServerSectionAndZonesAreAppended()
        {
            // Existing use-syslog and log-queries lines in the server section are rewritten in
            // place and keep their indentation. Missing ones are added at the end of that section,
            // and a server section is appended when there is none. Commented-out lines don't count
            // as present. Forward zones always go at the end of the file, one block per zone with
            // one forward-addr line per resolver.
            var zone = "forward-zone:\n    name: corp.example\n    forward-addr: 203.0.113.1\n    forward-addr: 203.0.113.2\n    forward-no-cache: yes\n\n";
            Assert.Equal("server:\n  use-syslog: no\n verbosity: 1\n log-queries: yes\nremote-control:\n enable: yes\n" + zone,
                await Create("server:\n  use-syslog: yes\n verbosity: 1\nremote-control:\n enable: yes\n"));
            Assert.Equal("server:\n log-queries: yes\n use-syslog: no\n" + zone, await Create("server:\n log-queries: no\n"));
            Assert.Equal("remote-control:\n enable: yes\nserver:\n use-syslog: no\n log-queries: yes\n" + zone,
                await Create("remote-control:\n enable: yes\n"));
            Assert.Equal("server:\n # use-syslog: yes\n # log-queries: no\n use-syslog: no\n log-queries: yes\n" + zone,
                await Create("server:\n # use-syslog: yes\n # log-queries: no\n"));
        }

        [Fact]
        public async Task ASecondServerSectionIsRejectedAndThePristineCopyPutBack()
        {
            // A second server section makes CreateFiles throw, and service.conf is left equal to
            // the origin content.
            var origin = "server:\n verbosity: 1\nserver:\n verbosity: 2\n";
            await Assert.ThrowsAsync<ArgumentException>(() => Create(origin));
            Assert.Equal(origin, File.ReadAllText(Path.Combine(_folder, "service.conf")));
        }

        [Fact]
        public async Task TheSummaryTellsWhetherTagAddressesOrFileChanged()
        {
            var tmp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("TMPDIR", _folder);
            try
            {
                await Create("server:\n");
                var manager = new UnboundConfigFileManager(_folder);
                // The later checks compare by content. An equal new array counts as unchanged.
                // Another tag, an address in place of the null, or any edit to service.conf counts
                // as changed. Before any summary is written, the config counts as changed.
                var addresses = new[] { "192.0.2.2", null };
                Assert.True(manager.UnboundConfigChanged("tag", addresses));
                manager.GenerateUnboundConfigSummary("tag", addresses);

                Assert.False(manager.UnboundConfigChanged("tag", new[] { "192.0.2.2", null }));
                Assert.True(manager.UnboundConfigChanged("other", addresses));
                Assert.True(manager.UnboundConfigChanged("tag", new[] { "192.0.2.2", "2001:db8::2" }));
                File.AppendAllText(Path.Combine(_folder, "service.conf"), "# changed\n");
                Assert.True(manager.UnboundConfigChanged("tag", addresses));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", tmp);
            }
        }
    }

    public class UnboundUtilTests
    {
        [Fact]
        public void TheTagIsMagicUuidAndHexLocationPaddedTo168()
        {
            var util = new UnboundUtil();
            // The tag is a fixed prefix, then the UUID without dashes, zero-padded to 32 hex
            // digits, then the location as two hex digits per character ("Ok" gives 4f6b),
            // zero-padded to 128. That is 168 characters in all. The third case shows the cut: a
            // 40-digit UUID keeps its first 32 digits, and a 70-character location keeps its first
            // 64 characters.
            Assert.Equal("54485110" + "6f1c2b3a5d4e4f608a9b0c1d2e3f4a5b" + "4f6b" + new string('0', 124),
                util.BuildDNSTag("6f1c2b3a-5d4e-4f60-8a9b-0c1d2e3f4a5b", "Ok"));
            Assert.Equal("54485110" + "abcd" + new string('0', 28 + 128), util.BuildDNSTag("ab-cd", ""));
            var cut = util.BuildDNSTag(new string('1', 40), new string('A', 70));
            Assert.Equal("54485110" + new string('1', 32) + string.Concat(Enumerable.Repeat("41", 64)), cut);
        }
    }

    public class RuleUtilTests
    {
        [Fact]
        public void RulesMatchAddressRanges()
        {
            var rules = new RuleUtil();
            var address = IPAddress.Parse("198.51.100.7");
            // A rule is a CIDR range or a single address, and an address never matches a rule of
            // the other family.
            Assert.True(rules.IsRuleMatch(address, "198.51.100.0/24"));
            Assert.True(rules.IsRuleMatch(address, "198.51.100.7"));
            Assert.True(rules.IsRuleMatch(IPAddress.Parse("2001:db8::1"), "2001:db8::/32"));
            Assert.False(rules.IsRuleMatch(address, "198.51.101.0/24"));
            Assert.False(rules.IsRuleMatch(address, "198.51.100.8"));
            Assert.False(rules.IsRuleMatch(address, "2001:db8::/32"));
        }

        [Fact]
        public void NullEmptyAndInvalidRules()
        {
            var rules = new RuleUtil();
            // A null rule checked against a null address is a match, and so is an empty rule. A
            // null address fails a real rule. An out-of-range prefix or a rule that is not an
            // address gives false, not an error. ValidateFilterRules keeps the filters with null
            // or valid rules, in their order.
            Assert.True(rules.IsRuleMatch(null, null));
            Assert.True(rules.IsRuleMatch(IPAddress.Loopback, ""));
            Assert.False(rules.IsRuleMatch(null, "127.0.0.0/8"));
            Assert.False(rules.IsRuleMatch(IPAddress.Loopback, "127.0.0.0/33"));
            Assert.False(rules.IsRuleMatch(IPAddress.Loopback, "loopback"));
            var filters = new[] { new Filter { Rule = null }, new Filter { Rule = "127.0.0.0/8" }, new Filter { Rule = "x/8" } };
            Assert.Equal(filters.Take(2), rules.ValidateFilterRules(filters));
        }
    }

    public class UnboundControlWindowsTests
    {
        [Fact]
        public async Task AFailingUnboundControlRaisesExecutableError()
        {
            // The false command exits with a failure status, which Reload turns into
            // ExecutableError.
            var control = new UnboundControlWindows { unboundControlExecutablePath = "false" };
            await Assert.ThrowsAsync<ExecutableError>(() => control.Reload());
        }

        [Fact]
        public void TheServiceStartsOnceAndRestarts()
        {
            var tmp = Environment.GetEnvironmentVariable("TMPDIR");
            // A fresh TMPDIR gives a state in which the service is not running. StartService then
            // reports false when the service already runs, and RestartService succeeds whether or
            // not the service was running.
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("service").FullName);
            try
            {
                var control = new UnboundControlWindows();
                Assert.False(control.IsServiceRunning());
                Assert.True(control.StartService());
                Assert.True(control.IsServiceRunning());
                Assert.False(control.StartService());
                Assert.True(control.RestartService());
                Assert.True(control.IsServiceRunning());

                Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory("service").FullName);
                Assert.True(control.RestartService());
                Assert.True(control.IsServiceRunning());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", tmp);
            }
        }
    }

    public class SystemOperationsWindowsTests
    {
        [Fact]
        public async Task UpgradeRefusesAVersionThatIsNotNewer()
        {
            var operations = new SystemOperationsWindows();
            // Both calls must return at the version check, before any download is tried: an equal
            // version and an older two-part one are both refused.
            Assert.False(await operations.Upgrade("http://127.0.0.1:9/setup.exe", "", new Version(1, 0, 0, 0)));
            Assert.False(await operations.Upgrade("http://127.0.0.1:9/setup.exe", "", new Version(0, 9)));
        }
    }
}
