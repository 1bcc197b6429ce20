/*
 * Watches the chain of directories above a file's folder and reports when a directory on that
 * chain is created, deleted, renamed or changed. WatchAllFolders disposes the previous watchers,
 * then walks upward from the folder and gives each existing ancestor a FileSystemWatcher filtered
 * to the name of the next directory down the path. All watchers feed one handler, which
 * republishes the affected full path through SubFolderChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorleTo.DataProcessing
{
  internal class FolderMonitor : IDisposable
  {
    /// <summary>
    /// Holds the watchers made by the latest WatchAllFolders call; they are disposed either by the
    /// next call or by Dispose.
    /// </summary>
    private List<FileSystemWatcher> folderWatchers_ = new List<FileSystemWatcher>();

    private EventHandler<PropertyChangedEventArgs<string>> SubFolderChanged_;
    public event EventHandler<PropertyChangedEventArgs<string>> SubFolderChanged
    {
      add { SubFolderChanged_ += value; }
      remove { SubFolderChanged_ -= value; }
    }

    public FolderMonitor()
    {
    }

    public void WatchAllFolders(string fullPathToWatch)
    {
      foreach (FileSystemWatcher fw in folderWatchers_)
      {
        fw.Dispose();
      }
      folderWatchers_.Clear();

      // Example: for C:\a\b\file.txt the parent is C:\a\b, so the loop watches C:\a for "b" and
      // then C:\ for "a"; the folder C:\a\b itself gets no watcher of its own.
      DirectoryInfo parentDirectory = new DirectoryInfo(Path.GetDirectoryName(fullPathToWatch));

      string subFolderName = parentDirectory.Name;
      for (DirectoryInfo grandParent = parentDirectory.Parent;
        grandParent != null;
        grandParent = grandParent.Parent)
      {
        // A missing ancestor is skipped, but subFolderName still moves past it, so that ancestor's
        // own parent watches for its name and reports when it is created.
        if (Directory.Exists(grandParent.FullName))
        {
          WatchFolder(grandParent.FullName, subFolderName);
        }
        subFolderName = grandParent.Name;
      }
    }

    public void Dispose()
    {
      foreach (FileSystemWatcher watcher in folderWatchers_)
      {
        watcher.EnableRaisingEvents = false;
        watcher.Deleted -= new FileSystemEventHandler(OnChanged);
        watcher.Renamed -= new RenamedEventHandler(OnChanged);
        watcher.Created -= new FileSystemEventHandler(OnChanged);
        watcher.Changed -= new FileSystemEventHandler(OnChanged);
        watcher.Dispose();
      }
    }

    private void WatchFolder(string parentFolder, string subFolder)
    {
      FileSystemWatcher folderWatch = new FileSystemWatcher();
      folderWatch.Path = parentFolder;
      folderWatch.Filter = subFolder;

      // Watch for changes of directory names.
      folderWatch.NotifyFilter = NotifyFilters.DirectoryName;

      // Add event handlers.
      folderWatch.Deleted += new FileSystemEventHandler(OnChanged);
      folderWatch.Renamed += new RenamedEventHandler(OnChanged);
      folderWatch.Created += new FileSystemEventHandler(OnChanged);
      folderWatch.Changed += new FileSystemEventHandler(OnChanged);
      folderWatch.EnableRaisingEvents = true;

      folderWatchers_.Add(folderWatch);
    }

    // Define the event handlers.
    private void OnChanged(object source, FileSystemEventArgs e)
    {
      EventHandler<PropertyChangedEventArgs<string>> temp = SubFolderChanged_;
      if (temp != null)
        temp(source, new PropertyChangedEventArgs<string>(e.FullPath));
    }
  }
}
