/*
 * Copies a directory tree to a destination path, either on the calling thread or on a
 * BackgroundWorker, and reports progress through the Started, ProgressChanged and Finished events.
 * A run first walks the source recursively into a flat list of file and subdirectory items. It
 * then creates the destination root and processes that list in order, raising progress after each
 * item. A cancel handler, handed out in the Started and Finished event arguments, sets a flag that
 * the loop checks before each item. Any error, including cancellation, is logged and stored in
 * Exception before Finished is raised and IsRunning is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using Rendario.Logging;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Carries the percentage computed by the copy loop. Because it is raised only after an item is
    /// processed, values from a run range from 1 to 100.
    /// </summary>
    public class DirectoryCopyProgressChangedEventArgs : EventArgs
    {
        public int ProgressPercentage
        {
            get;
            private set;
        }

        public DirectoryCopyProgressChangedEventArgs(int percentage)
        {
            ProgressPercentage = percentage;
        }
    }

    /// <summary>
    /// Invoking CancelHandler, with any sender and arguments, sets the copier's cancel flag, so the
    /// loop stops before its next item.
    /// </summary>
    public class DirectoryCopyStartedEventArgs : EventArgs
    {
        public EventHandler CancelHandler
        {
            get;
            private set;
        }

        public DirectoryCopyStartedEventArgs(EventHandler cancelHandler)
        {
            CancelHandler = cancelHandler;
        }
    }

    /// <summary>
    /// Exception is null after a completed copy; otherwise it holds the caught error, including the
    /// cancellation exception.
    /// </summary>
    public class DirectoryCopyFinishedEventArgs : EventArgs
    {
        public EventHandler CancelHandler
        {
            get;
            private set;
        }

        public Exception Exception
        {
            get;
            private set;
        }

        public DirectoryCopyFinishedEventArgs(EventHandler cancelHandler, Exception ex)
        {
            CancelHandler = cancelHandler;
            Exception = ex;
        }
    }

    /// <summary>
    /// Runs at most one copy at a time: Run and RunInBackground throw NotSupportedException while
    /// IsRunning is true. The item list, cancel flag and Exception are reset at the start of each
    /// run, so an instance can be reused once a run has ended.
    /// </summary>
    public class DirectoryCopier : IDisposable
    {
        /// <summary>
        /// Name holds a full source path; the subclass type alone tells the copy loop whether to
        /// copy a file or create a directory.
        /// </summary>
        private class DirectoryItem
        {
            public string Name
            {
                get;
                private set;
            }

            public DirectoryItem(string name)
            {
                Name = name;
            }
        }

        private class DirectoryItem_File : DirectoryItem
        {
            public DirectoryItem_File(string name) : base(name) { }
        }

        private class DirectoryItem_Subdir : DirectoryItem
        {
            public DirectoryItem_Subdir(string name) : base(name) { }
        }

        private List<DirectoryItem> copyItems = new List<DirectoryItem>();

        private object isRunningLock = new object();

        private BackgroundWorker workerThread;
      
        private bool isRunning;

        private string srcPath;
        
        private string fullSrcPath;

        private bool cancelled;

        private string destPath;

        private string fullDestPath;

        /// <summary>
        /// Guards cancelled, which OnCancel may set from another thread while the worker reads it.
        /// </summary>
        private object syncObject = new object();

        public string SrcPath
        {
            get
            {
                return srcPath;
            }
            
            set
            {
                if (srcPath != value)
                {
                    srcPath = value;
                    // GetFullPath is computed once here, without a trailing separator. The
                    // relative-path slicing in the copy loop depends on this value matching the
                    // full paths that ReadDirectory collects.
                    fullSrcPath = Path.GetFullPath(srcPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
            }
        }

        public string FullSrcPath
        {
            get
            {
                return fullSrcPath;
            }
        }

        public string DestPath
        {
            get
            {
                return destPath;
            }
            
            set
            {
                if (destPath != value)
                {
                    destPath = value;
                    fullDestPath = Path.GetFullPath(destPath);
                }
            }
        }

        public string FullDestPath
        {
            get
            {
                return fullDestPath;
            }
        }

        /// <summary>
        /// Set true before the work starts and false only after Finished is raised, so Finished
        /// handlers still see true and cannot start a new run from inside the handler.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                lock (isRunningLock)
                {
                    return isRunning;
                }
            }

            set
            {
                lock (isRunningLock)
                {
                    if (isRunning != value)
                    {
                        isRunning = value;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the error from a failed or cancelled copy, cleared when the next copy starts. It is
        /// passed along in DirectoryCopyFinishedEventArgs.
        /// </summary>
        public Exception Exception
        {
            get;
            private set;
        }
        
        public event EventHandler<DirectoryCopyStartedEventArgs> Started;

        private void OnStarted()
        {
            EventHandler<DirectoryCopyStartedEventArgs> handler = Started;
            if (handler != null)
            {
                handler(this, new DirectoryCopyStartedEventArgs(new EventHandler(OnCancel)));
            }
        }

        public event EventHandler<DirectoryCopyFinishedEventArgs> Finished;

        private void OnFinished()
        {
            EventHandler<DirectoryCopyFinishedEventArgs> handler = Finished;
            if (handler != null)
            {
                handler(this, new DirectoryCopyFinishedEventArgs(new EventHandler(OnCancel), Exception));
            }
        }



        public event EventHandler<DirectoryCopyProgressChangedEventArgs> ProgressChanged;

        private void OnProgressChanged(int percentage)
        {
            EventHandler<DirectoryCopyProgressChangedEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new DirectoryCopyProgressChangedEventArgs(percentage));
            }
        }

        public DirectoryCopier()
        {
            Exception = null;
            cancelled = false;
        }

        /// <summary>
        /// Appends the files of srcDirectory, then its subdirectories, then recurses into each
        /// subdirectory. A subdirectory's item is therefore always listed before anything inside
        /// it, so the loop creates each destination directory before copying into it. For example,
        /// source C:\data\src yields C:\data\src\a.txt, then C:\data\src\sub, then
        /// C:\data\src\sub\b.txt.
        /// </summary>
        private void ReadDirectory(string srcDirectory)
        {
            string[] fileEntries = Directory.GetFiles(srcDirectory);

            foreach (string fileName in fileEntries)
            {
                copyItems.Add(new DirectoryItem_File(Path.GetFullPath(fileName)));
            }

            string[] subdirEntries = Directory.GetDirectories(srcDirectory);

            foreach (string subDirName in subdirEntries)
            {
                copyItems.Add(new DirectoryItem_Subdir(Path.GetFullPath(subDirName)));
            }

            foreach (string subDirName in subdirEntries)
            {
                ReadDirectory(subDirName);
            }
        }

        /// <summary>
        /// Raises Started on the caller's thread, then returns at once. ProgressChanged and
        /// Finished are later raised on the worker's thread.
        /// </summary>
        public void RunInBackground()
        {
            if (IsRunning)
            {
                throw new NotSupportedException();
            }

            // Reset before the run starts, so a cancel from an earlier run does not stop this one.
            cancelled = false;
            Exception = null;
            IsRunning = true;
            copyItems.Clear();

            OnStarted();
            
            workerThread = new BackgroundWorker();
            workerThread.DoWork += new DoWorkEventHandler(RunInternal);
            workerThread.RunWorkerAsync();
        }

        private void RunInternal(object sender, DoWorkEventArgs e)
        {
            try
            {
                // srcPath may be relative; ReadDirectory stores each entry through GetFullPath, so
                // every entry begins with fullSrcPath, which the slicing below needs.
                ReadDirectory(srcPath);

                Directory.CreateDirectory(fullDestPath);

                int count = 0;
                foreach (DirectoryItem item in copyItems)
                {
                    lock (syncObject)
                    {
                        // Checked once per item, so a file already being copied finishes before
                        // the cancel takes effect.
                        if (cancelled)
                        {
                            throw new Exception("Cancelled by user");
                        }
                    }

                    if (item is DirectoryItem_File)
                    {
                        // Skips fullSrcPath plus one separator: C:\data\src\sub\b.txt becomes
                        // sub\b.txt, which is then placed under the destination root.
                        string tmpFilePathName = item.Name.Substring(fullSrcPath.Length + 1);
                        string destFilePath = Path.Combine(fullDestPath, tmpFilePathName);
                        // Called without overwrite, so an existing destination file throws
                        // IOException and ends the run with that error.
                        File.Copy(item.Name, destFilePath);
                    }
                    else if (item is DirectoryItem_Subdir)
                    {
                        string tmpDirPathName = item.Name.Substring(fullSrcPath.Length + 1);
                        string destDirPathName = Path.Combine(fullDestPath, tmpDirPathName);
                        Directory.CreateDirectory(destDirPathName);
                    }

                    // With 3 items, this reports 33, 66 and 100. An empty source skips the loop,
                    // so no division happens and only Finished is raised.
                    OnProgressChanged(100 * (++count) / copyItems.Count);
                }
            }
            catch (Exception ex)
            {
                // Failures are stored rather than rethrown; callers see them through Exception and
                // the Finished arguments.
                Log.WriteException("Error copying pyramid files", "InternalError", "PyramidFilesCopier", ex);
                Exception = ex;
            }
            finally
            {
                OnFinished();

                IsRunning = false;
            }
        }

        /// <summary>
        /// Does the same steps as RunInternal, but on the caller's thread, returning after Finished
        /// has been raised. Errors inside the try end up in Exception instead of being thrown.
        /// </summary>
        public void Run()
        {
            if (IsRunning)
            {
                throw new NotSupportedException();
            }

            cancelled = false;
            Exception = null;
            IsRunning = true;
            copyItems.Clear();

            OnStarted();

            try
            {
                ReadDirectory(srcPath);

                Directory.CreateDirectory(fullDestPath);

                int count = 0;
                foreach (DirectoryItem item in copyItems)
                {
                    lock (syncObject)
                    {
                        if (cancelled)
                        {
                            throw new Exception("Cancelled by user");
                        }
                    }

                    if (item is DirectoryItem_File)
                    {
                        string tmpFilePathName = item.Name.Substring(fullSrcPath.Length + 1);
                        string destFilePath = Path.Combine(fullDestPath, tmpFilePathName);
                        File.Copy(item.Name, destFilePath);
                    }
                    else if (item is DirectoryItem_Subdir)
                    {
                        string tmpDirPathName = item.Name.Substring(fullSrcPath.Length + 1);
                        string destDirPathName = Path.Combine(fullDestPath, tmpDirPathName);
                        Directory.CreateDirectory(destDirPathName);
                    }

                    OnProgressChanged(100 * (++count) / copyItems.Count);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Error copying pyramid files", "InternalError", "PyramidFilesCopier", ex);
                Exception = ex;
            }
            finally
            {
                OnFinished();

                IsRunning = false;
            }
        }

        /// <summary>
        /// Only sets the flag, which the loop notices before its next item. A cancel made outside a
        /// run is cleared when the next run starts.
        /// </summary>
        private void OnCancel(object sender, EventArgs e)
        {
            lock (syncObject)
            {
                cancelled = true;
            }
        }

        /// <summary>
        /// Releases the worker created by the last RunInBackground; instances used only with Run
        /// hold none.
        /// </summary>
        public void Dispose()
        {
            if (workerThread != null)
            {
                workerThread.Dispose();
                workerThread = null;
            }
        }
    }
}
