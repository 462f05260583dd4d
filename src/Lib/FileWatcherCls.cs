/*
 * Turns file-system events under one folder tree into text lines for OnChange subscribers. Calling
 * watch again disposes the earlier watcher, so only the latest folder reports.
 */
using System;
using System.IO;

namespace scriptmerger.Lib
{
    /// <summary>
    /// Watches one folder and its subfolders, and reports every file created, changed, deleted or renamed there.
    /// </summary>
    public class FileWatcherCls
    {
        FileSystemWatcher watcher;

        public event Action<string> OnChange;

        public void watch(string folderPath)
        {
            if (this.watcher != null)
            {
                this.watcher.Dispose();
            }
            this.watcher = new FileSystemWatcher(folderPath);
            this.watcher.IncludeSubdirectories = true;
            this.watcher.Created += this.report;
            this.watcher.Changed += this.report;
            this.watcher.Deleted += this.report;
            this.watcher.Renamed += this.report;
            // Set last so that no event fires before every handler is attached.
            this.watcher.EnableRaisingEvents = true;
        }

        private void report(object sender, FileSystemEventArgs e)
        {
            if (this.OnChange != null)
            {
                // A write to sub/a.ts gives "Created" or "Changed", a tab, then the full path;
                // renames report the new path.
                this.OnChange(e.ChangeType + "\t" + e.FullPath);
            }
        }
    }
}
