using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rendario.Applications.Common.Utils
{
	/// <summary>
	/// Runs its tasks one at a time, in order, on one dedicated STA background thread, as WPF
	/// objects need. Dispose lets the queued tasks finish, then stops and joins the thread.
	/// </summary>
	public sealed class StaDedicatedThreadTaskScheduler : TaskScheduler, IDisposable
	{
		private readonly BlockingCollection<Task> tasks = new BlockingCollection<Task>();
		private readonly Thread thread;

		public StaDedicatedThreadTaskScheduler()
		{
			thread = new Thread(() =>
			{
				foreach (Task task in tasks.GetConsumingEnumerable())
				{
					TryExecuteTask(task);
				}
			});
			thread.Name = "StaDedicatedThreadTaskScheduler";
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		public override int MaximumConcurrencyLevel
		{
			get { return 1; }
		}

		protected override void QueueTask(Task task)
		{
			tasks.Add(task);
		}

		/// <summary>
		/// Inlines only on the scheduler's own thread, so every task runs there.
		/// </summary>
		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			return Thread.CurrentThread == thread && TryExecuteTask(task);
		}

		protected override IEnumerable<Task> GetScheduledTasks()
		{
			return tasks.ToArray();
		}

		public void Dispose()
		{
			tasks.CompleteAdding();
			thread.Join();
			tasks.Dispose();
		}
	}
}
