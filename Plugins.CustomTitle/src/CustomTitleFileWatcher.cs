/*
 * Watches one rules file and raises Changed when the file may have been created, edited, deleted
 * or renamed, or when its folder was renamed. Start builds two FileSystemWatcher instances: one
 * filtered to the file's own name in its folder, and one on the folder's parent, with
 * subdirectories included, that handles only renames. Both handlers lead to OnChanged, which
 * passes no detail, so subscribers must reread the file themselves. Start and Stop share
 * lockObject, and Start first calls Stop, so calling Start again replaces the watchers instead of
 * adding more.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        /// <summary>
        /// The name of the rules file, both the local one and the common one.
        /// </summary>
        public const string FileName = "CustomTitle.txt";

        private readonly object lockObject;
        /// <summary>
        /// Starts with an empty handler so that OnChanged can invoke it without a null check when
        /// nobody has subscribed.
        /// </summary>
        public event System.EventHandler Changed = delegate { };
        private System.IO.FileSystemWatcher fileWatcher;
        private System.IO.FileSystemWatcher directoryWatcher;
        private readonly string fileName;
        private readonly string directoryName;
        private readonly string path;
        private readonly string directoryPath;

        public CustomTitleFileWatcher(string path)
        {
            lockObject = new object();
            this.path = path;
            this.fileName = Path.GetFileName(path);
            this.directoryPath = Path.GetDirectoryName(path);
            // For C:\a\b\CustomTitle.txt this gives fileName CustomTitle.txt, directoryPath C:\a\b
            // and directoryName C:\a, which is the parent watched for folder renames.
            this.directoryName = Path.GetDirectoryName(directoryPath);
        }

        public void Start()
        {
            lock (lockObject)
            {
                try
                {
                    // Stop runs inside the same lock, and C# locks are reentrant, so this does not
                    // block; it disposes any earlier watchers first.
                    Stop();

                    this.fileWatcher = new FileSystemWatcher(directoryPath, fileName);
                    this.fileWatcher.Renamed += this.fileWatcher_Action;
                    this.fileWatcher.Created += this.fileWatcher_Action;
                    this.fileWatcher.Changed += this.fileWatcher_Action;
                    this.fileWatcher.Deleted += this.fileWatcher_Action;
                    this.fileWatcher.IncludeSubdirectories = false;
                    this.fileWatcher.EnableRaisingEvents = true;

                    this.directoryWatcher = new FileSystemWatcher(directoryName);
                    this.directoryWatcher.Renamed += this.directoryWatcher_Renamed;
                    this.directoryWatcher.EnableRaisingEvents = true;
                    this.directoryWatcher.IncludeSubdirectories = true;

                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so the caller is not told that starting
                    // failed.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (lockObject)
            {
                if (fileWatcher != null)
                {
                    this.fileWatcher.EnableRaisingEvents = false;
                    this.fileWatcher.Renamed -= this.fileWatcher_Action;
                    this.fileWatcher.Created -= this.fileWatcher_Action;
                    this.fileWatcher.Changed -= this.fileWatcher_Action;
                    this.fileWatcher.Deleted -= this.fileWatcher_Action;
                    this.fileWatcher.Dispose();
                    fileWatcher = null;
                }

                if (directoryWatcher != null)
                {
                    this.directoryWatcher.EnableRaisingEvents = false;
                    this.directoryWatcher.Renamed -= this.directoryWatcher_Renamed;
                    this.directoryWatcher.Dispose();
                    directoryWatcher = null;
                }
            }
        }

        /// <summary>
        /// Covers three renames: the folder renamed away from directoryPath while the file is
        /// inside, a folder renamed to directoryPath that holds the file, or the file itself
        /// renamed away, which fileWatcher_Action does not report because its check uses the new
        /// path.
        /// </summary>
        private void directoryWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (string.Compare(e.OldFullPath, directoryPath, StringComparison.InvariantCultureIgnoreCase) == 0 &&
               System.IO.File.Exists(Path.Combine(e.FullPath, fileName)))
            {
                OnChanged();
            }
            else if (string.Compare(e.FullPath, directoryPath, StringComparison.InvariantCultureIgnoreCase) == 0 &&
               System.IO.File.Exists(Path.Combine(e.FullPath, fileName)))
            {
                OnChanged();
            }
            else if (string.Compare(e.OldFullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                OnChanged();
            }
        }

        private void fileWatcher_Action(object sender, System.IO.FileSystemEventArgs e)
        {
            lock (lockObject)
            {
                if (fileWatcher != null &&
                    string.Compare(e.FullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    OnChanged();
                }
            }
        }

        private void OnChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
