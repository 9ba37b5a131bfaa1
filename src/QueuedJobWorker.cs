/*
 * Runs queued jobs one at a time, in insertion order, on a single BackgroundWorker thread. A list
 * of jobs is shared by callers and the worker and guarded by locking the list itself, which also
 * guards the Running/Sleeping/Terminating state and the suspended flag. EnqueueJobs starts the
 * worker on first use or wakes it through an auto-reset event; the worker takes the head job,
 * calls the subclass's DoWork, and removes the job when DoWork returns true or throws. Suspend and
 * Resume pause and restart processing between jobs. Stop or Dispose moves to Terminating, after
 * which new jobs are ignored.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using Rendario.Logging;
using System.Windows;

namespace Rendario.Applications.Common
{

	public abstract class QueuedJobWorker<TJob> : IDisposable
		where TJob : JobBase
	{
		private enum WorkerThreadState
		{
			Running=0,
			Sleeping=1,
			Terminating=2
		}

		/// <summary>
		/// Serves both as the FIFO queue and as the lock object for all the state below; the head
		/// at index 0 is the job in progress.
		/// </summary>
		private readonly List<TJob> workerQueue;
		private BackgroundWorker workerThread;
		private readonly ManualResetEvent workerThreadFinishedEvent;
		private readonly AutoResetEvent workerThreadWakeupEvent;
		private WorkerThreadState workerThreadState;
		private bool suspended;

		/// <summary>
		/// Return true when the job is complete and should leave the queue; false keeps it at the
		/// head, to be retried on the next pass.
		/// </summary>
		protected abstract bool DoWork(TJob job);

		public QueuedJobWorker()
		{
			// Starts as Running even though no worker exists yet.
			workerThreadState=WorkerThreadState.Running;
			workerQueue=new List<TJob>();
			workerThread=null;
			workerThreadFinishedEvent=new ManualResetEvent(false);
			workerThreadWakeupEvent=new AutoResetEvent(false);
		}

		public void EnqueueJob(TJob job)
		{
			EnqueueJobs(new TJob[] { job });
		}

		public void EnqueueJobs(IEnumerable<TJob> jobs)
		{
			lock(workerQueue)
			{
				if(workerThreadState==WorkerThreadState.Terminating)
				{
					return;
				}
				// Duplicates, by List.Contains equality, are skipped and raise no event;
				// JobEnqueued handlers run while the lock is held.
				foreach(TJob job in jobs)
				{
					if(!workerQueue.Contains(job))
					{
						workerQueue.Add(job);
						OnJobEnqueuedPrivate(job);
					}
				}
				// While suspended, jobs are queued but the worker is neither started nor woken;
				// Resume does that.
				if(!suspended)
				{
					if(workerThread==null)
					{
						workerThreadState=WorkerThreadState.Running;
						workerThread=new BackgroundWorker();
						workerThread.DoWork+=new DoWorkEventHandler(workerThread_DoWork);
						workerThread.RunWorkerAsync();
					}
					else
					{
						// A Running worker picks up new jobs on its next pass, so only a Sleeping
						// one needs the event.
						if(workerThreadState==WorkerThreadState.Sleeping)
						{
							workerThreadState=WorkerThreadState.Running;
							workerThreadWakeupEvent.Set();
						}
					}
				}
			}
		}

		public void DequeueJob(TJob job)
		{
			DequeueJobs(new TJob[] { job });
		}

		public void DequeueJobs(IEnumerable<TJob> jobs)
		{
			lock(workerQueue)
			{
				foreach(TJob job in jobs)
				{
					if(workerQueue.Remove(job))
					{
						OnJobDequeuedPrivate(job);
					}
				}
			}
		}

		public void DequeueJobsByCondition(Func<TJob, bool> condition)
		{
			List<TJob> jobsToDequeue;
			lock (workerQueue)
			{
				jobsToDequeue = new List<TJob>();
				// Matches are collected first because removing from a List while enumerating it
				// throws.
				foreach (TJob job in workerQueue)
				{
					if (condition(job))
					{
						jobsToDequeue.Add(job);
					}
				}
				foreach (TJob job in jobsToDequeue)
				{
					if (workerQueue.Remove(job))
					{
						OnJobDequeuedPrivate(job);
					}
				}
			}
		}

		protected virtual void OnJobEnqueued(TJob job)
		{
		}

		protected virtual void OnJobDequeued(TJob job)
		{
		}

		private void OnJobEnqueuedPrivate(TJob job)
		{
			EventHandler<EventArgs<TJob>> localJobEnqueued=JobEnqueued;
			if(localJobEnqueued!=null)
			{
				localJobEnqueued(this, new EventArgs<TJob>(job));
			}
			OnJobEnqueued(job);
		}

		private void OnJobDequeuedPrivate(TJob job)
		{
			EventHandler<EventArgs<TJob>> localJobDequeued=JobDequeued;
			if(localJobDequeued!=null)
			{
				localJobDequeued(this, new EventArgs<TJob>(job));
			}
			OnJobDequeued(job);
		}

		public event EventHandler<EventArgs<TJob>> JobEnqueued;
		public event EventHandler<EventArgs<TJob>> JobDequeued;

		public delegate void JobVisitorDelegate(TJob job);

		/// <summary>
		/// This method is used to enumerate all the jobs currently on the worker queue in order.
		/// </summary>
		public void EnumerateJobs(JobVisitorDelegate delegateMethod)
		{
			// The visitor runs under the queue lock, so it sees a stable queue but blocks
			// enqueueing, dequeueing and the worker until it returns.
			lock (workerQueue)
			{
				foreach (TJob job in workerQueue)
				{
					delegateMethod(job);
				}
			}
		}

		public bool IsBusy()
		{
			lock(workerQueue)
			{
				// True while Running, which includes the state before any worker has started;
				// Sleeping and Terminating give false.
				return workerThreadState==WorkerThreadState.Running;
			}
		}

		private void workerThread_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			BackgroundWorker localWorkerThread=sender as BackgroundWorker;
			try
			{
				while(true)
				{
					TJob currJob;
					lock(workerQueue)
					{
						if(workerThreadState==WorkerThreadState.Running)
						{
							if(workerQueue.Count>0)
							{
								// The job stays in the queue while it runs, so PeekFirst and
								// EnumerateJobs still see it.
								currJob=workerQueue[0];
								currJob.Running=true;
							}
							else
							{
								currJob=null;
								workerThreadState=WorkerThreadState.Sleeping;
								// Clears any stale signal before sleeping; a later enqueue sets
								// Running and signals under this same lock, so that wakeup is not
								// lost.
								workerThreadWakeupEvent.Reset();
							}
						}
						else if(workerThreadState==WorkerThreadState.Terminating)
						{
							currJob=null;
							break;
						}
						else if(workerThreadState!=WorkerThreadState.Sleeping)
						{
							// An unknown state ends the loop through the outer catch, which logs
							// it, and the finally block still sets the finished event.
							throw new InvalidOperationException();
						}
						else
						{
							currJob=null;
						}

					}

					if(currJob!=null)
					{
						// A false result leaves the job at the head, so the next pass picks it
						// again. True signals Finished before the job is removed and JobDequeued
						// fires. A job that throws is logged and removed the same way, so the jobs
						// behind it still run.
						bool done;
						try
						{
							done=DoWork(currJob);
						}
						catch(Exception err)
						{
							Log.WriteException("Exception in QueuedJobWorker<> job", "InternalError", "QueuedJobWorker", err);
							done=true;
						}
						if(done==true)
						{
							currJob.Running=false;
							currJob.Finished.Set();
							// If a caller already dequeued the job while it ran, this removal
							// finds nothing and raises no second JobDequeued event.
							DequeueJob(currJob);
						}
						else
						{
							currJob.Running=false;
						}
					}
					else
					{
						workerThreadWakeupEvent.WaitOne();
					}
				}
			}
			catch(Exception err)
			{
				Log.WriteException("Exception in QueuedJobWorker<>", "InternalError", "QueuedJobWorker", err);
			}
			finally
			{
				workerThreadFinishedEvent.Set();
			}
			// Keeps the BackgroundWorker reachable until the loop has returned.
			GC.KeepAlive(localWorkerThread);
		}

		public void Stop()
		{
			bool wakeupWorker;
			lock(workerQueue)
			{
				if(workerThreadState==WorkerThreadState.Terminating)
				{
					// A second Stop throws, so Dispose checks the state before calling it.
					throw new InvalidOperationException();
				}
				wakeupWorker=workerThreadState==WorkerThreadState.Sleeping;
				workerThreadState=WorkerThreadState.Terminating;
				if(wakeupWorker==true)
				{
					workerThreadWakeupEvent.Set();
				}
			}

			if(workerThread!=null)
			{
				// Waits only if a worker was started; after 15 seconds Stop returns even if a long
				// DoWork call is still running.
				workerThreadFinishedEvent.WaitOne(TimeSpan.FromSeconds(15));
			}
		}

		protected void Suspend()
		{
			lock(workerQueue)
			{
				if(workerThreadState==WorkerThreadState.Terminating)
				{
					return;
				}
				suspended=true;
				// A job already inside DoWork runs to its end; the Sleeping state then makes the
				// loop wait on the event instead of taking the next job.
				if(workerThreadState==WorkerThreadState.Running)
				{
					workerThreadState=WorkerThreadState.Sleeping;
					workerThreadWakeupEvent.Reset();
					if(workerQueue.Count>0)
					{
						TJob currJob=workerQueue[0];
						currJob.Running=false;
					}
				}
			}
		}

		protected void Resume()
		{
			lock(workerQueue)
			{
				if(workerThreadState==WorkerThreadState.Terminating)
				{
					throw new InvalidOperationException();
				}
				if(suspended==false)
				{
					throw new InvalidOperationException();
				}
				suspended=false;
				// Jobs enqueued while suspended never started the worker; an empty enqueue starts
				// it, as EnqueueJobs would have.
				if(workerThread==null)
				{
					EnqueueJobs(new TJob[0]);
				}
				// Wakes a worker that was put to sleep by Suspend or that ran out of jobs.
				if(workerThreadState==WorkerThreadState.Sleeping)
				{
					workerThreadState=WorkerThreadState.Running;
					workerThreadWakeupEvent.Set();
				}
			}
		}

		/* IDisposable support */
		public void Dispose()
		{
			bool stopped;
			lock(workerQueue)
			{
				stopped=workerThreadState==WorkerThreadState.Terminating;
			}
			if(!stopped)
			{
				Stop();
			}
			if(workerThread!=null)
			{
				// Unhooks the loop handler before the BackgroundWorker is disposed and dropped.
				workerThread.DoWork-=new DoWorkEventHandler(workerThread_DoWork);
				workerThread.Dispose();
				workerThread=null;
			}
			workerThreadFinishedEvent.Dispose();
			workerThreadWakeupEvent.Dispose();
		}

		protected TJob PeekFirst()
		{
			TJob job=default(TJob);
			lock(workerQueue)
			{
				if(workerQueue.Count>0)
				{
					job=workerQueue[0];
				}
			}
			return job;
		}
		protected TJob PeekNext(TJob currJob)
		{
			TJob job=default(TJob);
			lock(workerQueue)
			{
				// Compares by reference rather than by Equals; returns default when currJob is not
				// queued or is the last job.
				int index=workerQueue.FindIndex(j=> (object)j==(object)currJob);
				if(index<0)
				{
					return default(TJob);
				}
				if(workerQueue.Count>(index + 1))
				{
					job=workerQueue[index + 1];
				}
			}
			return job;
		}

		public bool HasTerminated
		{
			// A zero timeout tests the event without blocking; it is set once the worker loop has
			// exited.
			get { return workerThreadFinishedEvent.WaitOne(0); }
		}

	}
}
