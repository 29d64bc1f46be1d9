/*
 * Appends time-stamped lines to a log file in a folder, switching to a fresh GUID-named file once
 * the current one grows past a size limit. Log swaps the writer inside a lock on the logger. A
 * separate one-minute timer prunes the folder down to the newest few files of this component.
 */
namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public class FileLogger
    {
        /// <summary>
        /// Counts every file matching the component pattern, including the one being written, so
        /// the five newest by creation time are kept.
        /// </summary>
        private static int NumberOfOldLogFilesToRetain = 5;

        private string ComponentName { get; set; }

        private string LogFolder { get; set; }

        private StreamWriter FileWriter { get; set; }

        private string currentFileName { get; set; }

        private string currentFilePath { get; set; }

        private long MaxFileLength { get; set; }

        private Timer DeleteOldLogFilesTimer { get; set; }

        /// <summary>
        /// Guards DeleteOldLogs only; Log takes a different lock.
        /// </summary>
        private object DeleteOldLogFilesSync = new object();

        public FileLogger(string componentName, string logFolder, long maxFileLength)
        {
            this.ComponentName = componentName;
            this.LogFolder = logFolder;
            this.MaxFileLength = maxFileLength;
            SetUpLogger();
            this.DeleteOldLogFilesTimer = new Timer(this.DeleteOldLogs, null, 1000 * 60, 1000 * 60);
        }

        private void DeleteOldLogs(object o)
        {
            try
            {
                // Uses TryEnter rather than waiting, so a callback that overlaps a slow earlier
                // one logs and returns.
                if (Monitor.TryEnter(this.DeleteOldLogFilesSync))
                {
                    var searchPattern = string.Format("FileLogger.{0}*.log", this.ComponentName);
                    var logFiles = Directory.GetFiles(this.LogFolder, searchPattern);
                    var logFileInfos = logFiles.Select(fn => new FileInfo(fn));
                    var orderedLogFileInfos = logFileInfos.OrderByDescending(f => f.CreationTime);
                    // Ordered newest first, so Skip passes over the five most recent and leaves
                    // the rest for deletion. For example, with eight matching files the three
                    // oldest go.
                    var logFilesToDelete = orderedLogFileInfos.Skip(NumberOfOldLogFilesToRetain);

                    foreach (var oldLogFile in logFilesToDelete)
                    {
                        oldLogFile.Delete();
                    }

                    this.Log($"Deleting {logFilesToDelete.Count()} log files (out of {logFiles.Length})");
                }
                else
                {
                    this.Log($"Skipping delete of log files, could not obtain lock");
                }
            }
            catch (Exception ex)
            {
                this.Log($"Exception deleting log files {ex}");
            }
            finally
            {
                // Released only by the run that took it.
                if (Monitor.IsEntered(this.DeleteOldLogFilesSync))
                {
                    Monitor.Exit(this.DeleteOldLogFilesSync);
                }
            }
        }

        public void Log(string message)
        {
            lock (this)
            {
                FileWriter.WriteLine($"{DoincDateTime.PstNow} : {message}");
                // Flushed before the size check so FileInfo sees the bytes just written.
                FileWriter.Flush();

                var fileInfo = new FileInfo(this.currentFilePath);
                // Checked after the write, so a file can end slightly over the limit. With a
                // 2097152 limit, a line that takes the file to 2097200 bytes stays there, and the
                // next line starts a new file.
                if (fileInfo.Length > this.MaxFileLength)
                {
                    SetUpLogger();
                }
            }
        }

        private void SetUpLogger()
        {
            var oldFileWriter = this.FileWriter;

            if (!Directory.Exists(this.LogFolder))
            {
                Directory.CreateDirectory(this.LogFolder);
            }

            this.currentFileName = string.Format("FileLogger.{0}.{1}.log", this.ComponentName, Guid.NewGuid());
            this.currentFilePath = Path.Combine(this.LogFolder, this.currentFileName);

            // The new writer is opened before the old one is closed, so the logger always has a
            // file to write to.
            this.FileWriter = new StreamWriter(this.currentFilePath);

            // The file it rolled over from stays, for DeleteOldLogs to prune.
            if (oldFileWriter != null)
            {
                oldFileWriter.Flush();
                oldFileWriter.Close();
            }
        }
    }
}
