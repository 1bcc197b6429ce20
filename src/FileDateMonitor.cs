/*
 * Reports the last-write time of one file to subscribers. It raises FileDateChanged with the
 * file's timestamp, or null when the file does not exist. Setting FileToMonitor points a
 * FileSystemWatcher at the file's directory and name, and asks a FolderMonitor to watch its
 * folders. When that monitor reports a sub-folder change, the watcher is set up again, so a
 * directory that appears later can be picked up.
 */
namespace TorleTo.DataProcessing
{
    using System ;
    using System.IO ;

    internal class FileDateMonitor : IDisposable
    {
        /// <summary>
        /// Guards fileToWatch_ and watcher setup; listeners are always called after it is released.
        /// </summary>
        private object lock_ = new object() ;

        public event EventHandler<PropertyChangedEventArgs<DateTimeOffset?>> FileDateChanged ;

        public FileDateMonitor()
        {
            fileWatcher_ = new FileSystemWatcher() ;
            folderMonitor_ = new FolderMonitor() ;

            folderMonitor_.SubFolderChanged += new System.EventHandler<PropertyChangedEventArgs<string>>(
                    SubFolderChanged 
                ) ;
        }

        public void Dispose()
        {
            // Passing null turns raising off and detaches the handlers before the watcher is
            // disposed.
            ConfigureWatcher(null) ;

            fileWatcher_.Dispose() ;
            folderMonitor_.Dispose() ;
        }

        private void SubFolderChanged(object sender, PropertyChangedEventArgs<string> e)
        {
            string updateFile = null ;
            lock (lock_)
            {
                updateFile = fileToWatch_ ;
                // The same path is set up again because its directory may have appeared or
                // vanished since the last setup.
                ConfigureWatcher(updateFile) ;
            }

            UpdateListeners(updateFile) ;
        }

        public string FileToMonitor
        {
            get
            {
                lock (lock_)
                {
                    return fileToWatch_ ;
                }
            }

            set
            {
                bool rise = false ;
                lock (lock_)
                {
                    // When PathsMatch reports the same path, nothing is set up and no event is
                    // raised.
                    if (!SupportServices.Validation.PathValidator.PathsMatch(value, fileToWatch_))
                    {
                        fileToWatch_ = value ;
                        ConfigureWatcher(value) ;
                        rise = true ;
                    }
                }

                if (rise)
                {
                    UpdateListeners(value) ;
                }
            }
        }

        private void ConfigureWatcher(string fileToWatch)
        {
            // Handlers are attached only together with enabling raising, so detaching only when
            // enabled keeps each handler attached at most once.
            if (fileWatcher_.EnableRaisingEvents)
            {
                fileWatcher_.EnableRaisingEvents = false ;
                fileWatcher_.Changed -= new FileSystemEventHandler(OnChanged) ;
                fileWatcher_.Created -= new FileSystemEventHandler(OnChanged) ;
                fileWatcher_.Deleted -= new FileSystemEventHandler(OnChanged) ;
                fileWatcher_.Renamed -= new RenamedEventHandler(OnChanged) ;
            }

            // A null or empty path leaves the watcher off and skips folderMonitor_.
            if (string.IsNullOrEmpty(fileToWatch))
            {
                return ;
            }

            folderMonitor_.WatchAllFolders(fileToWatch) ;

            // For a path such as C:\data\report.csv, Path becomes C:\data and Filter becomes
            // report.csv. If the folder is missing, the watcher stays off until SubFolderChanged
            // sets it up again.
            if (Directory.Exists(Path.GetDirectoryName(fileToWatch)))
            {
                fileWatcher_.Path         = Path.GetDirectoryName(fileToWatch) ;
                fileWatcher_.Filter       = Path.GetFileName(fileToWatch) ;
                fileWatcher_.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite ;

                fileWatcher_.Changed += new FileSystemEventHandler(OnChanged) ;
                fileWatcher_.Created += new FileSystemEventHandler(OnChanged) ;
                fileWatcher_.Deleted += new FileSystemEventHandler(OnChanged) ;
                fileWatcher_.Renamed += new RenamedEventHandler(OnChanged) ;
                fileWatcher_.EnableRaisingEvents = true ;
            }
        }

        /// <summary>
        /// Renamed also arrives here. The event arguments are ignored, and the current path is
        /// re-read under the lock.
        /// </summary>
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            string updateFile = null ;
            lock (lock_)
            {
                updateFile = fileToWatch_ ;
            }

            UpdateListeners(updateFile) ;
        }

        private void UpdateListeners(string fileToWatch)
        {
            DateTimeOffset? currentTime = null ;
            // File.Exists is false for null or missing files, giving a null date. A local write
            // time takes the local offset.
            if (File.Exists(fileToWatch))
            {
                currentTime = new DateTimeOffset(File.GetLastWriteTime(fileToWatch)) ;
            }

            // The local copy keeps a concurrent unsubscribe from nulling the delegate between the
            // check and the call.
            EventHandler<PropertyChangedEventArgs<DateTimeOffset?>> listeners = FileDateChanged ;
            if (listeners != null)
            {
                listeners(this, new PropertyChangedEventArgs<DateTimeOffset?>(currentTime)) ;
            }
        }

        private FileSystemWatcher fileWatcher_ ;
        private FolderMonitor folderMonitor_ ;
        private string fileToWatch_ ;
    }
}
