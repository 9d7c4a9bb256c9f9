using System.Collections.Generic;
using System.IO;
using Messaging;
using Messaging.Messages;

namespace Logging
{
    /// <summary>
    /// Rotates a size-limited log file into numbered backups (name.1, name.2, ...) in the same
    /// directory, with .1 always the newest.
    /// </summary>
    public class LogFileManager
    {
        private int _checkPeriod;

        private string LogFilePath
        {
            get { return string.Format("{0}\\{1}", LogFileDirectory, LogFileName); }
        }  

        public string LogFileName { get; set; }
        public string LogFileDirectory { get; set; }
        public int MaxLogFileSize { get; set; }
        public int MaxBackupFileCount { get; set; }

        public LogFileManager(string logFileName, string logFileDirectory)
        {
            LogFileName = logFileName;
            LogFileDirectory = logFileDirectory;
            MaxLogFileSize = 2000000;  // 2 MB
            MaxBackupFileCount = 60;   // 60 logs
        }

        public bool IsOverMaxLogSize()
        {
            // FileInfo.Length throws FileNotFoundException if the log file does not exist yet.
            var logFile = new FileInfo(LogFilePath);
            return logFile.Length > MaxLogFileSize;
        }

        public void RollLogFile()
        {
            try
            {
                if (!IsOverMaxLogSize())
                {
                    return;
                }

                // Descending order matters: moving .3 to .4 before .2 to .3 keeps each rename from
                // landing on a file that still exists.
                var sortedLogNumbers = GetSortedLogNumbers();   // get the backup numbers
                for (int i = sortedLogNumbers.Count - 1; i >= 0; i--)   // start with highest backup number
                {
                    int backupFileNumber = sortedLogNumbers[i];
                    if (File.Exists(string.Format("{0}.{1}", LogFilePath, backupFileNumber)))     // if the backup file exists
                    {
                        // The test uses the suffix, so with 60 backups .60 is deleted and the others
                        // shift up to .2 to .60, which leaves room for the log itself as .1.
                        if (backupFileNumber >= MaxBackupFileCount)     // is the number of the backup too big, get rid of it
                        {
                            File.Delete(string.Format("{0}.{1}", LogFilePath, backupFileNumber));
                        }
                        else    // rename the backup by increasing the file number suffix
                        {
                            File.Move(string.Format("{0}.{1}", LogFilePath, backupFileNumber), string.Format("{0}.{1}", LogFilePath, backupFileNumber + 1));
                        }
                    }
                }

                if (File.Exists(LogFilePath))        // if log file exists
                {
                    // The slot for .1 is free here because the loop above already shifted the old
                    // .1 up to .2.
                    File.Move(LogFilePath, string.Format("{0}.1", LogFilePath));       // move file
                }

                //create new log file so logging doesn't break
                File.Create(LogFilePath).Dispose();
            }
            catch (System.Exception ex)
            {
                // Any IO failure is reported on the bus instead of thrown, which may leave the
                // backups partly renamed.
                MessageBus.Send(new LogMessage { Text = string.Format("Error rolling log file {0}. Error Message: {1}", LogFileName, ex.Message) });
            }
        }
        
        private List<int> GetSortedLogNumbers()
        {
            var directory = new DirectoryInfo(LogFileDirectory);
            // The wildcard also matches unrelated files starting with the same name, such as
            // "app.log.tmp" for "app.log".
            var logFiles = directory.GetFiles(string.Format("{0}*", LogFileName));
            var backupNumbers = new List<int>();
            foreach (var fileInfo in logFiles)
            {
                if (fileInfo.Name.Length > LogFileName.Length)     // don't care about the base log file
                {
                    int backupNumber;
                    // Skips the name plus its dot separator. A suffix that does not parse is not
                    // a backup and stays out of the list.
                    if (int.TryParse(fileInfo.Name.Remove(0, LogFileName.Length + 1), out backupNumber))
                        backupNumbers.Add(backupNumber);
                }
            }

            backupNumbers.Sort();
            return backupNumbers;
        }
    }
}
