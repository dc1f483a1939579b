/*
 * Replaces a file's contents through a caller-supplied writer and keeps a ".backup" copy of the
 * old contents until the write is known to have worked. Write copies the target aside and lets the
 * delegate write into the truncated file. It then either keeps the result or copies the backup
 * back, and deletes the backup in both cases. Recover handles a backup left behind when Write did
 * not reach that cleanup: it restores the backup only if the backup differs from the target and
 * passes the caller's check.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace OtgCommon.SystemUtil
{
    public class SafeWrite
    {

        public delegate bool IsFileValid(string path);

        /// <summary>
        /// The writer gets the already truncated target stream; returning false counts as a failure
        /// just as throwing does, and the backup is restored.
        /// </summary>
        public delegate Task<bool> WriteFile(FileStream fs);

        private string _targetPath;
        private string _backupPath;

        private static ILogger _logger = LogManager.GetCurrentClassLogger();

        public SafeWrite(string targetPath) 
        {
            _targetPath = targetPath;
            _backupPath = targetPath + ".backup";
        }

        public async Task<bool> Write(WriteFile writeFile)
        {
            _logger.Info("Writing to file {0}", _targetPath);
            
            if (File.Exists(_targetPath))
            {
                _logger.Debug("Creating a backup file \"{0}\"", _backupPath);
                // The copy must be made before File.Open with FileMode.Create below empties the
                // target.
                File.Copy(_targetPath, _backupPath, true);
                _logger.Debug("File copied.");
            }

            _logger.Debug("Writing to file.");
            bool writeSuccessful = false;
            try
            {
                using (FileStream fs = File.Open(_targetPath, FileMode.Create, FileAccess.ReadWrite))
                {
                    writeSuccessful = await writeFile(fs);
                    _logger.Debug("Finished writing file.");

                    // Flush(true) pushes the data to disk before the backup is deleted in the
                    // finally block.
                    fs.Flush(true);
                }
            }
            catch(Exception e)
            {
                writeSuccessful = false;
                _logger.Error(e, "Failed to write to target file.");
                // The finally block restores and deletes the backup before the exception is
                // rethrown, so Write returns false only when the delegate itself returned false.
                throw;
            }
            finally
            {
                // When no backup was made because the target did not exist, a failed write leaves
                // whatever the writer produced.
                if(false == writeSuccessful && File.Exists(_backupPath))
                {
                    _logger.Warn("Write to target file failed. Revert back to original.");
                    File.Copy(_backupPath, _targetPath, true);
                    _logger.Debug("File restored.");
                }

                _logger.Debug("Delete backup file.");
                File.Delete(_backupPath);
                _logger.Debug("File deleted.");
            }

            _logger.Info("Write to file completed. successful = {0}", writeSuccessful);
            return writeSuccessful;
        }

        public void Recover(IsFileValid isFileValid)
        {
            // check if a valid backup file exists
            _logger.Info("Trying to recover file {0}", _targetPath);

            if(false == File.Exists(_backupPath))
            {
                _logger.Info("Backup file \"{0}\" doesn't exist. stop", _backupPath);
                return;
            }

            // A backup identical to the target carries nothing new, so it is simply dropped.
            if(IsFileSame(_targetPath, _backupPath))
            {
                _logger.Info("Backup file and target file has same content. stop.");
                File.Delete(_backupPath);
                return;
            }

            // A backup that fails the check is dropped and the target is kept.
            if(isFileValid(_backupPath))
            {
                _logger.Info("Backup file is valid. Restore");
                File.Copy(_backupPath, _targetPath, true);
                File.Delete(_backupPath);
                return;
            }
            else
            {
                File.Delete(_backupPath);
                return;
            }
        }

        private bool IsFileSame(string targetPath, string backupPath)
        {
            if(false == File.Exists(targetPath))
            {
                return false;
            }

            // Both files are read whole into memory; a missing target counts as different, which
            // leaves the decision to isFileValid.
            byte[] targetBytes = File.ReadAllBytes(targetPath);
            byte[] backupBytes = File.ReadAllBytes(backupPath);

            if(targetBytes.Length != backupBytes.Length)
            {
                return false;
            }

            var targetSpan = new ReadOnlySpan<byte>(targetBytes);
            var backupSpan = new ReadOnlySpan<byte>(backupBytes);

            return targetSpan.SequenceEqual(backupSpan);
        }
    } // end of class
}
