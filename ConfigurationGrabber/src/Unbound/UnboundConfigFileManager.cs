/*
 * Rewrites the resolver's config file from a pristine copy kept beside it, and tracks whether a
 * rewrite is needed. CreateFiles first copies the .origin file over the live one. Serialize then
 * reads it, sets use-syslog and log-queries in its single server section, appends one forward-zone
 * block per zone and writes the result through SafeWrite; if that fails, the pristine copy is put
 * back. A temp-folder summary records the EDNS tag, two internal IPs and the config's MD5 hash,
 * and UnboundConfigChanged compares against it. The summary must therefore be written after the
 * config file it hashes.
 */
using NLog;
using OtgCommon.SystemUtil;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ConfigurationGrabber.Unbound
{
    class UnboundConfigFileManager
    {
        private static ILogger _logger = LogManager.GetCurrentClassLogger();
        private string _unboundConfigFilePath;
        private string _unboundConfigOriginalFilePath;
        private const string UNBOUND_CONFIG_SUMMARY_FILENAME = "unbound_config_summary";
        /// <summary>
        /// These initializers run before the constructor body, so the paths are built from these
        /// defaults; changing the fields after construction does not move the paths.
        /// </summary>
        public string unboundConfigurationFilename = "service.conf";
        public string unboundConfigurationOriginalFilename = "service.conf.origin";

        internal UnboundConfigFileManager(string unboundConfigFolder)
        {
            _unboundConfigFilePath = Path.Combine(unboundConfigFolder, unboundConfigurationFilename);
            _unboundConfigOriginalFilePath = Path.Combine(unboundConfigFolder, unboundConfigurationOriginalFilename);
        }

        internal async Task<bool> CreateFiles(UnboundConfig uc)
        {
            // Starting from the pristine copy keeps repeated runs from stacking forward zones onto
            // an already rewritten file.
            RestoreFiles();
            var good = false;
            try
            {
                good = await Serialize(_unboundConfigFilePath, uc);
            }
            finally
            {
                // Also runs when Serialize throws, so the live file is back to the pristine copy
                // before the exception leaves this method.
                if (!good)
                {
                    RestoreFiles();
                }
            }

            return good;
        }
        internal string GetConfigFileMD5()
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(_unboundConfigFilePath))
                {
                    // Gives the 32-character lowercase hex form of the 16-byte hash, with
                    // BitConverter's dashes removed.
                    return BitConverter.ToString(md5.ComputeHash(stream))
                        .Replace("-", "")
                        .ToLower();
                }
            }
        }

        /// <summary>
        /// Writes four lines: the tag, the first internal IP, the second internal IP (a null is
        /// written as an empty line) and the config file's hash. internalIPs needs at least two
        /// entries; fewer, or any I/O error, is logged as a warning rather than thrown.
        /// </summary>
        internal void GenerateUnboundConfigSummary(string eDnsTag, string[] internalIPs)
        {
            try
            {
                using (var stream = File.OpenWrite(Path.Join(Path.GetTempPath(), UNBOUND_CONFIG_SUMMARY_FILENAME)))
                {
                    using (var sw = new StreamWriter(stream))
                    {
                        sw.WriteLine(eDnsTag);
                        sw.WriteLine(internalIPs[0] ?? "");
                        sw.WriteLine(internalIPs[1] ?? "");
                        sw.WriteLine(this.GetConfigFileMD5());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to generate unbound config summary.");
            }
        }

        /// <summary>
        /// Returns true, meaning a rewrite is needed, when the summary is missing, when any of its
        /// four lines differs from the current values or the live file's hash, or when anything
        /// throws. A summary that stops early reads null for its missing lines, which never equals
        /// the empty string used for a null IP, so it also counts as changed.
        /// </summary>
        internal bool UnboundConfigChanged(string eDnsTag, string[] internalIPs)
        {
            try
            {
                var path = Path.Join(Path.GetTempPath(), UNBOUND_CONFIG_SUMMARY_FILENAME);
                if (!File.Exists(path))
                {
                    _logger.Info($"unbound config summary file not found.");
                    return true;
                }
                using (var stream = File.OpenRead(path))
                {
                    using (var sr = new StreamReader(stream))
                    {
                        var oldTag = sr.ReadLine();
                        var oldInternalIP1 = sr.ReadLine();
                        var oldInternalIP2 = sr.ReadLine();
                        var configFileMD5 = sr.ReadLine();
                        if (oldTag != eDnsTag)
                        {
                            return true;
                        }

                        var newInternalIP1 = internalIPs[0] == null ? "" : internalIPs[0];
                        var newInternalIP2 = internalIPs[1] == null ? "" : internalIPs[1];
                        if (newInternalIP1 != oldInternalIP1 || newInternalIP2 != oldInternalIP2)
                        {
                            return true;
                        }

                        if (GetConfigFileMD5() != configFileMD5)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Error occured during verifying unbound config");
                return true;
            }
        }

        internal void RestoreFiles()
        {
            // Overwrites the live config with the .origin copy; File.Copy throws if that copy does
            // not exist.
            File.Copy(_unboundConfigOriginalFilePath, _unboundConfigFilePath, true);
        }

        internal async Task<bool> Serialize(string configFilePath, UnboundConfig uc)
        {
            // The whole file is read before SafeWrite opens its stream, so the lines reflect the
            // file as it was before writing.
            var content = await File.ReadAllLinesAsync(configFilePath);

            var hasUseSyslogLine = false;
            var hasLogQueriesLine = false;
            var copyRestContent = false;
            var hasServerSection = false;
            var inServerSection = false;

            // A section header is a line holding only word characters and dashes followed by a
            // colon, such as forward-zone:. The field patterns need leading whitespace, so an
            // unindented use-syslog line is copied unchanged and counted as absent.
            var sectionRegex = new Regex(@"^[\w-]+:$");
            var trueFalseRegex = new Regex(@"(yes|no)", RegexOptions.IgnoreCase);
            var useSyslogRegex = new Regex(@"^\s+use-syslog: (yes|no)");
            var logQueriesRegex = new Regex(@"^\s+log-queries: (yes|no)");

            return await new SafeWrite(configFilePath).Write(async (FileStream fs) =>
            {
                var writer = new StreamWriter(fs);
                foreach (var i in content)
                {
                    _logger.Trace($"Got line: {i}");
                    var toWrite = i;

                    // Once the server section has closed, every later line goes straight to
                    // output, including any further header, so a second server: after that point
                    // is not detected.
                    if (copyRestContent)
                    {
                        //just copy lines after the server section has ended.
                        _logger.Trace($"direct copy");
                    }
                    else if (i == "server:")
                    {
                        _logger.Trace($"got server section");
                        // The exact text server: is tested before the general header pattern,
                        // which it would also match; a second one at this stage aborts the write.
                        if (hasServerSection)
                        {
                            throw new ArgumentException("only one server section is allowed in the unbound config file.");
                        }
                        hasServerSection = true;
                        inServerSection = true;
                    }
                    else if (sectionRegex.IsMatch(i))
                    {
                        _logger.Trace($"got other section");
                        if (inServerSection)
                        {
                            //in server section and got another section comes.
                            inServerSection = false;
                            // Fields absent from the server section are inserted just before the
                            // next header, so they still land inside the server section.
                            if (!hasUseSyslogLine)
                            {
                                hasUseSyslogLine = true;
                                await writer.WriteLineAsync(" use-syslog: " + (uc.UseSyslog ? "yes" : "no"));
                            }
                            if (!hasLogQueriesLine)
                            {
                                hasLogQueriesLine = true;
                                await writer.WriteLineAsync(" log-queries: " + (uc.LogQueries ? "yes" : "no"));
                            }
                            copyRestContent = true;
                        }
                    }
                    else if (inServerSection)
                    {
                        _logger.Trace($"we're in server section");
                        if (useSyslogRegex.IsMatch(i))
                        {
                            _logger.Trace($"got use-syslog field: {i}");
                            if (hasUseSyslogLine)
                            {
                                throw new ArgumentException("only one use-syslog field can exist in unbound config file.");
                            }
                            hasUseSyslogLine = true;
                            // Replaces only the first yes or no in the line, which is the value,
                            // since neither key contains those letters. For example, "
                            // use-syslog: no" with UseSyslog true becomes "  use-syslog: yes".
                            toWrite = trueFalseRegex.Replace(i, (uc.UseSyslog ? "yes" : "no"), 1);
                            _logger.Trace($"line changed to: {toWrite}");
                        }
                        else if (logQueriesRegex.IsMatch(i))
                        {
                            _logger.Trace($"got log-queries field: {i}");
                            if (hasLogQueriesLine)
                            {
                                throw new ArgumentException("only one log-queries field can exist in unbound config file.");
                            }
                            hasLogQueriesLine = true;
                            toWrite = trueFalseRegex.Replace(i, (uc.LogQueries ? "yes" : "no"), 1);
                            _logger.Trace($"line changed to: {toWrite}");
                        }
                    }

                    _logger.Trace($"write file: {toWrite}");
                    await writer.WriteLineAsync(toWrite);
                }

                // Covers a file with no server section and one whose server section runs to the
                // end: the header is added if it is missing, and any missing fields follow it.
                if (!hasServerSection)
                {
                    _logger.Trace($"didn't find server section.");
                    await writer.WriteLineAsync("server:");
                }
                if (!hasUseSyslogLine)
                {
                    _logger.Trace($"didn't find has-syslog field.");
                    await writer.WriteLineAsync(" use-syslog: " + (uc.UseSyslog ? "yes" : "no"));
                }
                if (!hasLogQueriesLine)
                {
                    _logger.Trace($"didn't find log-queries field.");
                    await writer.WriteLineAsync(" log-queries: " + (uc.LogQueries ? "yes" : "no"));
                }

                _logger.Debug($"Finished processing original content, appending forward zones.");
                //add new forward zones
                foreach (var z in uc.ForwardZones)
                {
                    var builder = new StringBuilder();
                    builder.AppendLine($"forward-zone:");
                    builder.AppendLine($"    name: {z.Domain}");
                    foreach (var r in z.Resolvers)
                    {
                        builder.AppendLine($"    forward-addr: {r}");
                    }
                    builder.AppendLine("    forward-no-cache: yes");

                    await writer.WriteLineAsync(builder.ToString());
                }

                writer.Flush();
                return true;
            });
        }
    }
}
