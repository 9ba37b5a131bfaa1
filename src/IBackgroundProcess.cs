/*
 * A disposable background job that is run and cancelled, raises start, progress and finish events,
 * and exposes an Exception.
 */
using System;

namespace Rendario.Applications.Common
{
	public interface IBackgroundProcess : IDisposable
	{
		void Run();
		bool IsRunning { get; }
		void Cancel();
		bool Cancelled { get; }

		Exception Exception { get; }

		event EventHandler Started;
		event EventHandler<BackgroundProcessFinishedEventArgs> Finished;
		event EventHandler<BackgroundProcessProgressChangedEventArgs> ProgressChanged;
	}
}
