/*
 * Drives the local resolver on Windows. Reload, EDNS tag and internal-IP changes go through its
 * command-line control tool, while start, restart and status checks go through the Windows service
 * controller for the service named unbound. DoCommand is the single path for tool calls: it blocks
 * until the process exits and turns a nonzero exit code into an ExecutableError carrying the
 * tool's error output.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.ServiceProcess;
using System.IO;
using OtgCommon.Exceptions;

namespace ConfigurationGrabber.Unbound
{
    public class UnboundControlWindows: UnboundControl
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public string unboundControlExecutablePath;
        public string unboundConfigPath;

        public UnboundControlWindows()
        {
            logger.Trace("+++ constructor");

            string unboundFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CalriVo Cloud OTG", "Unbound");
            // The two fields have no initializer, so these ?? expressions always fall to the
            // default paths under Program Files (x86); callers can assign the public fields
            // afterwards to point elsewhere.
            unboundControlExecutablePath = unboundControlExecutablePath ?? Path.Combine(unboundFolder, "unbound-control.exe");
            unboundConfigPath = unboundConfigPath ?? Path.Combine(unboundFolder, "service.conf");

            logger.Debug("unbound control executables: {unboundControlExecutablePath} and {unboundConfigPath}", unboundControlExecutablePath, unboundConfigPath);
            logger.Trace("--- constructor");
        }
        public async Task Reload()
        {
            logger.Trace("+++ Reload()");
            await DoCommand("reload");
            logger.Trace("--- Reload()");
        }

        public async Task SetEDnsTag(string eDnsTag)
        {
            logger.Trace("+++ SetEDnsTag()");
            await DoCommand("set_option", "edns_record: " + eDnsTag);
            logger.Trace("--- SetEDnsTag()");
        }

        public async Task SetInternalIP(string internalIp)
        {
            logger.Trace("+++ SetInternalIP()");
            await DoCommand("internal_ip_add", internalIp);
            logger.Trace("--- SetInternalIP()");
        }

        private async Task DoCommand(string command, string parameter = null)
        {
            logger.Trace("+++ DoCommand()");
            // The config path is quoted but the parameter is not; for SetEDnsTag("abc") the
            // arguments are -c "<config path>" set_option edns_record: abc.
            var args = $"-c \"{unboundConfigPath}\" {command}";
            if (parameter != null)
            {
                args += " " + parameter;
            }
            using var process = new Process()
            {
                StartInfo =
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    FileName = unboundControlExecutablePath,
                    Arguments = args
                }
            };
            logger.Debug("Starting unbound-control, commandline is: {exe}, {arguments}", unboundControlExecutablePath, args);
            process.Start();
            // Waits with no time limit; stderr is read only after a failed exit, to fill the
            // exception.
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                var msg = await process.StandardError.ReadToEndAsync();
                throw new ExecutableError("Failed to execute unbound-control.", process, msg);
            }

            logger.Info("unbound control {cmd} completed.", command);
            logger.Trace("--- DoCommand()");
        }

        public bool IsServiceRunning()
        {
            using var service = new ServiceController("unbound");
            // StartPending counts as running, so a service that is still coming up reports true.
            return service.Status == ServiceControllerStatus.Running ||
                service.Status == ServiceControllerStatus.StartPending;
        }

        public bool StartService()
        {
            var success = false;
            try
            {
                using var service = new ServiceController("unbound");
                // Start only sends the request and does not wait for Running; any exception, such
                // as when the service cannot be started, is logged and reported as false.
                service.Start();
                success = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "failed to start unbound service");
            }
            return success;
        }

        public bool RestartService()
        {
            var success = false;
            try
            {
                using var service = new ServiceController("unbound");
                // A stopped service is only started; a running one is stopped and waited for first,
                // since Stop returns before the service has stopped.
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    // If the service has not stopped within 30 seconds, WaitForStatus throws; the
                    // catch below handles it, so Start is skipped and false is returned.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }
                service.Start();
                success = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "failed to start unbound service");
            }
            return success;
        }
    }
}
