/*
 * Forwards change notifications for one file to a caller-supplied handler, dropping any that
 * arrive within one second of the last forwarded one. The stopwatch starts in the constructor, so
 * a change in the first second after construction is dropped too.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Telmevio.Mitano.Configuration
{
    /// <summary>
    /// Watch file (e.g. user.config) for changes.
    /// </summary>
    public class UserSettingsFileWatcher
    {
        private readonly FileSystemEventHandler _eventHandler;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly TimeSpan _timeThreshold = new TimeSpan(0, 0, 1);
        private FileSystemWatcher _fileWatcher;

        /// <summary>
        /// Create new watcher.
        /// </summary>
        public UserSettingsFileWatcher(FileSystemEventHandler eventHandler)
        {
            _eventHandler = eventHandler;
            _stopwatch.Start();
        }

        /// <summary>
        /// Watch file.
        /// </summary>
        public void Watch(string filePath)
        {
            _fileWatcher = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(filePath),
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName,
                Filter = Path.GetFileName(filePath)
            };
            _fileWatcher.Changed += FileWatcherOnChanged;
            // Only Changed is subscribed, so renames, creations and deletions reach no handler.
            _fileWatcher.EnableRaisingEvents = true;
        }

        private void FileWatcherOnChanged(object sender, FileSystemEventArgs fileSystemEventArgs)
        {
            // Check threshold
            var elapsed = _stopwatch.Elapsed;
            // For example, a save that raises Changed twice, 50 ms apart, forwards only the first;
            // the stopwatch restarts after each forwarded event.
            if (elapsed < _timeThreshold)
                return;
            _eventHandler(sender, fileSystemEventArgs);
            _stopwatch.Reset();
            _stopwatch.Start();
        }
    }
}
