using System;
using System.Linq;
using System.ComponentModel;
using System.Threading;

namespace Rendario.Applications.Common
{
    public class BackgroundProcessProgressChangedEventArgs : EventArgs
    {
        public float ProgressPercentage { get; private set; }
        public TimeSpan EstimatedTimeLeft { get; private set; }

        public BackgroundProcessProgressChangedEventArgs(float percentage, TimeSpan timeLeft)
        {
            this.ProgressPercentage = percentage;
            this.EstimatedTimeLeft = timeLeft;
        }
    }

    public class BackgroundProcessFinishedEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }

        public BackgroundProcessFinishedEventArgs(Exception ex)
        {
            this.Exception = ex;
        }
    }

    /// <summary>
    /// Runs RunInternal once per Run call, either on a BackgroundWorker or on a dedicated STA
    /// background thread. Started and Finished are raised on that thread, not on the caller's.
    /// </summary>
    public abstract class BackgroundProcess : IBackgroundProcess, IDisposable
    {
        #region IDisposable Members

        private bool disposed;
        
        #endregion IDisposable Members

        private BackgroundWorker workerThread;
        private Thread staThread;
        private bool useStaThread;
        private object isRunningLock = new object();
        private bool isRunning;
        private DateTime startTime;

        private bool cancel;
        private object syncCancel = new object();

        /// <summary>
        /// Shared by all instances so each STA thread gets a distinct number in its name.
        /// </summary>
        private static int threadId = 0;
        private static object syncThreadId = new object();        

        #region Abstract Methods

        protected abstract void RunInternal();

        #endregion Abstract Methods

        #region IBackgroundProcess Members

        public bool IsRunning
        {
            get
            {
                bool aquired = false;
                bool running = false;
                try
                {
                    Monitor.Enter(isRunningLock, ref aquired);
                    running = isRunning;
                }
                finally
                {
                    if (aquired)
                    {
                        Monitor.Exit(isRunningLock);
                    }
                }

                return running;
            }
            set
            {
                bool aquired = false;
                try
                {
                    Monitor.Enter(isRunningLock, ref aquired);
                    if (isRunning != value)
                    {
                        isRunning = value;
                    }
                }
                finally
                {
                    if (aquired)
                    {
                        Monitor.Exit(isRunningLock);
                    }
                }
            }
        }

        public event EventHandler Started;
        protected virtual void OnStarted()
        {
            // The start time is recorded here because OnProgressChanged measures elapsed time from
            // it; an override that skips the base call leaves it unset and makes estimates wrong.
            this.startTime = DateTime.Now;

            EventHandler handler = Started;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler<BackgroundProcessFinishedEventArgs> Finished;
        protected virtual void OnFinished()
        {
            EventHandler<BackgroundProcessFinishedEventArgs> handler = Finished;
            if (handler != null)
            {
                // Exception is whatever a subclass stored, or the exception thrown out of
                // RunInternal.
                handler(this, new BackgroundProcessFinishedEventArgs(Exception));
            }
        }

        public bool Cancelled
        {
            get
            {
                bool aquired = false;
                bool cancelled = false;
                try
                {
                    Monitor.Enter(syncCancel, ref aquired);
                    cancelled = cancel;
                }
                finally
                {
                    if (aquired)
                    {
                        Monitor.Exit(syncCancel);
                    }
                }

                return cancelled;
            }
        }

        /// <summary>
        /// Requests a cancel of the process. THe process isn't actually required to support cancel,
        /// therefore don't rely on this function to come back immediately or at all. 
        /// </summary>
        public void Cancel()
        {
            bool aquired = false;
            try
            {
                Monitor.Enter(syncCancel, ref aquired);
                cancel = true;
            }
            finally
            {
                if (aquired)
                {
                    Monitor.Exit(syncCancel);
                }
            }

            // The flag is set before OnCancel so an override already sees Cancelled as true.
            OnCancel();
        }

        protected virtual void OnCancel()
        {

        }

        public Exception Exception { get; protected set; }

        #region IBackgroundProcess Members

        public event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
        protected virtual void OnProgressChanged(float percentage)
        {
            TimeSpan timespan = DateTime.Now - this.startTime;
            TimeSpan timeLeft = TimeSpan.Zero;
            // At zero percent no rate is known, so the time left stays zero. Example: 25 percent
            // after 10 s gives (100 / 25) * 10 s - 10 s = 30 s left.
            if (percentage > 0)
            {
                double totalmilliseconds = timespan.TotalMilliseconds;
                double estimatedTime = ((100.0 / (double)percentage) * totalmilliseconds) - totalmilliseconds;                
                timeLeft = TimeSpan.FromMilliseconds(estimatedTime);
            }

            EventHandler<BackgroundProcessProgressChangedEventArgs> handler = ProgressChanged;
            if (handler != null)
            {
                handler(this, new BackgroundProcessProgressChangedEventArgs(percentage, timeLeft));
            }
        }
        
        #endregion
        
        #endregion

        #region Constructors

        public BackgroundProcess()
        {
            this.Exception = null;
        }

        public BackgroundProcess(bool useStaThread)
        {
            this.Exception = null;
            this.useStaThread = useStaThread;
        }

        #endregion Constructors

        #region Public Methods

        public void Run()
        {
            // The check and the set are two separate lock acquisitions, so two threads calling Run
            // together can both pass. IsRunning goes back to false once Finished has been raised,
            // so a finished process can be run again.
            if (IsRunning)
            {
                throw new System.NotSupportedException();
            }
            IsRunning = true;
            this.Exception = null;

            if (useStaThread)
            {
                int tid;

                bool aquired = false;
                try
                {
                    // The id is taken under a lock so concurrent Run calls on different instances
                    // never share a number.
                    Monitor.Enter(syncThreadId, ref aquired);
                    tid = threadId;
                    ++threadId;
                }
                finally
                {
                    if (aquired)
                    {
                        Monitor.Exit(syncThreadId);
                    }
                }
                

                staThread = new Thread(PrivateRunInternal);
                staThread.Name = String.Format("{0}_thread_{1}", this.GetType().ToString(), tid);
                // A background thread does not keep the process alive when the application exits.
                staThread.IsBackground = true;
                // The apartment state must be set before Start; setting it afterwards throws.
                staThread.SetApartmentState(ApartmentState.STA);
                staThread.Start();
            }
            else
            {
                workerThread = new BackgroundWorker();
                workerThread.DoWork += PrivateRunInternal;
                workerThread.RunWorkerAsync();
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Finished is raised even if RunInternal throws, so listeners always get an end notice
        /// that carries the exception.
        /// </summary>
        private void PrivateRunInternal()
        {
            try
            {
                OnStarted();
                RunInternal();
            }
            catch (Exception ex)
            {
                this.Exception = ex;
            }
            finally
            {
                OnFinished();
                IsRunning = false;
            }
        }       

        /// <summary>
        /// Same sequence for the BackgroundWorker path.
        /// </summary>
        private void PrivateRunInternal(object sender, DoWorkEventArgs e)
        {
            try
            {
                OnStarted();
                RunInternal();
            }
            catch (Exception ex)
            {
                this.Exception = ex;
            }
            finally
            {
                OnFinished();
                IsRunning = false;
            }
        }      

        #endregion Private Methods

        #region IDisposable Members

        /// <summary>
        /// Called when managed objects need to be cleaned up.
        /// </summary>
        protected virtual void OnDisposeManaged()
        {
            // The STA thread is not joined or stopped here; only the worker object is released.
            if (this.workerThread != null)
            {
                this.workerThread.Dispose();
                this.workerThread = null;
            }
        }

        /// <summary>
        /// Called when unmanaged objects need to be cleaned up.
        /// </summary>
        protected virtual void OnDisposeUnmanaged()
        {

        }

        /// <summary>
        /// Handles dispsoing of the object.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls, or the finalizer after Dispose, do nothing.
            if (!this.disposed)
            {
                // Note disposing has been done.
                disposed = true;

                // If disposing equals true, dispose all managed 
                // and unmanaged resources. 
                if (disposing)
                {
                    // Dispose managed resources.
                    this.OnDisposeManaged();
                }

                // Call the appropriate methods to clean up 
                // unmanaged resources here.
                // If disposing is false, 
                // only the following code is executed.

                this.OnDisposeUnmanaged();
            }
        }

        /// <summary>
        /// Implement IDisposable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the 
        /// runtime from inside the finalizer and you should not reference 
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        ~BackgroundProcess()
        {
            Dispose(false);
        }
        #endregion IDisposable Members
    }

}
