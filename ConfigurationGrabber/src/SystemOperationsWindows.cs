/*
 * Carries out the actions a device configuration can order. Each action hands its work to another
 * process or to the service manager and returns without waiting for it, and Program ends the pass
 * with Success right after any of them starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading.Tasks;
using NLog;

namespace ConfigurationGrabber
{
    /// <summary>
    /// Acts on the server's actions: runs the installer of a newer version, the product's
    /// uninstaller, or stops the resolver service.
    /// </summary>
    class SystemOperationsWindows : SystemOperations
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly string productFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "CalriVo Cloud OTG");

        public Task Shutdown()
        {
            _logger.Info("Stopping the unbound service.");
            // ServiceController.Stop sends the stop request and returns without waiting for the
            // Stopped state.
            new ServiceController("unbound").Stop();
            return Task.CompletedTask;
        }

        public Task Uninstall()
        {
            var uninstaller = Path.Combine(productFolder, "uninstall.exe");
            _logger.Info("Starting the uninstaller {0}", uninstaller);
            Process.Start(new ProcessStartInfo(uninstaller) { UseShellExecute = false });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false when version is not newer than this program's own; else downloads url and
        /// starts it with args.
        /// </summary>
        public async Task<bool> Upgrade(string url, string args, Version version)
        {
            _logger.Trace("+++ Upgrade()");
            var current = typeof(SystemOperationsWindows).Assembly.GetName().Version;
            // An equal version counts as not newer, so re-offering the installed version downloads
            // nothing.
            if (version <= current)
            {
                _logger.Info("Version {0} is not newer than {1}, no upgrade.", version, current);
                return false;
            }

            // The installer takes the last segment of the URL path as its file name in the temp
            // folder, replacing any earlier download of the same name.
            var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            _logger.Info("Downloading {0} to {1}", url, installer);
            using (WebClient wc = new WebClient())
            {
                await wc.DownloadFileTaskAsync(url, installer);
            }
            if (!OperatingSystem.IsWindows())
            {
                // Outside Windows the downloaded file has no execute permission, so it is given
                // one before it is started.
                File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            Process.Start(new ProcessStartInfo(installer, args ?? "") { UseShellExecute = false });
            _logger.Trace("--- Upgrade()");
            return true;
        }
    }
}
