/*
 * Appends time-stamped lines to a log file under a folder, and starts a fresh, uniquely named file
 * whenever the current one grows past a size limit. A timer started by the constructor runs every
 * minute, the first time one minute after construction. It deletes all but the five most recently
 * created files for the component. Log and SetUpLogger share the writer under a lock on the
 * instance, while the cleanup uses its own lock object.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;


namespace Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule
{
    public class FileLogger
    {
        /// <summary>
        /// The count includes the file currently being written, since the cleanup sorts every
        /// matching file by creation time.
        /// </summary>
        static int NumberOfOldLogFilesToRetain = 5;

        string ComponentName { get; set; }

        string LogFolder { get; set; }

        StreamWriter FileWriter { get; set; }

        string currentFileName { get; set; }
        string currentFilePath { get; set; }

        long MaxFileLength { get; set; }

        Timer DeleteOldLogFilesTimer { get; set; }
        object DeleteOldLogFilesSync = new object();

        public FileLogger( string componentName, string logFolder, long maxFileLength )
        {
            ComponentName = componentName;
            LogFolder = logFolder;
            MaxFileLength = maxFileLength;


            SetUpLogger();

            DeleteOldLogFilesTimer = new Timer( DeleteOldLogs, null, 60 * 1000, 60 * 1000 );
        }

        private void DeleteOldLogs( object o )
        {
            bool lockTaken = false;
            try
            {
                // TryEnter makes a timer callback that overlaps a still-running one skip that
                // round instead of waiting.
                lockTaken = Monitor.TryEnter( DeleteOldLogFilesSync );
                if ( lockTaken )
                {

                    string fileName = string.Format( "FileLogger.{0}*.log", ComponentName );

                    var allLogFiles = Directory.GetFiles( LogFolder, fileName );
                    var allLogFilesInfo = allLogFiles.Select( fn => new FileInfo( fn ) );
                    var sortedLogFilesInfo = allLogFilesInfo.OrderByDescending( f => f.CreationTime );
                    // The five newest are kept. With 8 matching files, the 3 oldest are deleted.
                    var rejectedLogFiles = sortedLogFilesInfo.Skip( NumberOfOldLogFilesToRetain );

                    foreach ( FileInfo fileToDelete in rejectedLogFiles )
                    {
                        fileToDelete.Delete();
                    }

                    Log( string.Format( "Deleting {0} log files (out of {1})", rejectedLogFiles.Count(), allLogFiles.Length ) );
                }
                else
                {
                    Log( "Skipping delete of log files, could not obtain lock" );
                }
            }
            catch ( Exception ex )
            {
                // Failures, such as a file that is still open, are logged instead of being thrown
                // out of the timer thread.
                Log( string.Format( "Exception deleting log files {0}", ex ) );
            }
            finally
            {
                if ( lockTaken )
                {
                    Monitor.Exit( DeleteOldLogFilesSync );
                }
            }
        }

        public void Log( string message )
        {
            lock ( this )
            {
                FileWriter.WriteLine( string.Format( "{0} : {1}", DoincDateTime.PstNow, message ) );
                FileWriter.Flush();

                // The size is checked after the flush, so it includes this line. With a 1000-byte
                // limit, a 30-byte line written at 990 bytes brings the file to 1020, and the next
                // line goes to a new file.
                if ( new FileInfo( currentFilePath ).Length > MaxFileLength )
                {
                    SetUpLogger();
                }
            }
        }
        // Hopefully we won't have multiple loggers running simultaneously!
        // Otherwise, the lock ( this ) pardigm won't work for the file logger
        private void SetUpLogger()
        {
            // Clean up previous logger state.
            StreamWriter prevWriter = FileWriter;

            if ( !Directory.Exists( LogFolder ) )
            {
                Directory.CreateDirectory( LogFolder );
            }

            // A new GUID in each name keeps the files from rollovers and from separate logger
            // instances apart, and the name still matches the cleanup's wildcard.
            currentFileName = string.Format( "FileLogger.{0}.{1}.log", ComponentName, Guid.NewGuid() );
            currentFilePath = Path.Combine( LogFolder, currentFileName );
            // The new writer replaces the old one before the old one is closed, so Log, holding
            // its lock, never writes to a closed writer.
            FileWriter = new StreamWriter( currentFilePath );

            // The full file stays after rollover, for DeleteOldLogs to prune.
            if ( prevWriter != null )
            {
                prevWriter.Flush();
                prevWriter.Close();
            }
        }
    }
}
