/*
 * Exercises BackgroundProcess through a small subclass whose body, cancel hook, progress reports
 * and stored exception the tests can drive. RunAndWait is the shared sequence: subscribe to
 * Finished, call Run, wait up to five seconds for the event, then wait separately until IsRunning
 * drops, so the tests do not rely on the flag being cleared by the time Finished is raised.
 * Together the tests pin down the thread apartment, progress estimates, rerunning after
 * completion, and how exceptions reach Finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class BackgroundProcessTests
	{
		/// <summary>
		/// Test double: Body replaces the work, CancelCalls counts OnCancel, and Report and Fail
		/// expose the protected progress call and the Exception setter.
		/// </summary>
		private class Process : BackgroundProcess
		{
			public Action<Process> Body = p => { };
			public int CancelCalls;

			public Process(bool useStaThread) : base(useStaThread) { }

			protected override void RunInternal() { Body(this); }
			protected override void OnCancel() { CancelCalls++; }
			public void Report(float percentage) { OnProgressChanged(percentage); }
			public void Fail(Exception ex) { Exception = ex; }
		}

		private static BackgroundProcessFinishedEventArgs RunAndWait(Process process)
		{
			BackgroundProcessFinishedEventArgs finished = null;
			var done = new ManualResetEventSlim();
			EventHandler<BackgroundProcessFinishedEventArgs> handler = (s, e) => { finished = e; done.Set(); };
			process.Finished += handler;
			process.Run();
			Assert.True(done.Wait(5000));
			process.Finished -= handler;
			Assert.True(SpinWait.SpinUntil(() => !process.IsRunning, 5000));
			return finished;
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void RunsReportsProgressAndRunsAgainOnceFinished(bool useStaThread)
		{
			var process = new Process(useStaThread);
			var apartments = new List<ApartmentState>();
			var progress = new List<BackgroundProcessProgressChangedEventArgs>();
			int started = 0;
			process.Started += (s, e) => started++;
			process.ProgressChanged += (s, e) => progress.Add(e);
			process.Body = p =>
			{
				// Records the thread apartment, showing whether the constructor flag produced an
				// STA thread.
				apartments.Add(Thread.CurrentThread.GetApartmentState());
				p.Report(0);
				// The pause makes the 25 percent report arrive at least 20 ms after the 0 percent
				// one, which the estimate assertions below depend on.
				Thread.Sleep(20);
				p.Report(25);
				p.Report(100);
			};

			Assert.Null(RunAndWait(process).Exception);
			Assert.Null(RunAndWait(process).Exception);

			Assert.Equal(2, started);
			Assert.Equal(useStaThread ? ApartmentState.STA : ApartmentState.MTA, apartments[0]);
			// Two runs of three reports each give six events; indices 0 to 2 come from the first
			// run.
			Assert.Equal(6, progress.Count);
			Assert.Equal(25f, progress[1].ProgressPercentage);
			Assert.Equal(TimeSpan.Zero, progress[0].EstimatedTimeLeft);
			// If the remaining time is extrapolated linearly, 20 ms for 25 percent leaves about 60
			// ms for the other 75 percent; the test only requires 45 ms.
			Assert.True(progress[1].EstimatedTimeLeft >= TimeSpan.FromMilliseconds(45));
			// At 100 percent nothing remains, so the estimate is below a millisecond.
			Assert.True(progress[2].EstimatedTimeLeft < TimeSpan.FromMilliseconds(1));
		}

		[Fact]
		public void FinishedCarriesTheStoredExceptionAndRunWhileRunningThrows()
		{
			var process = new Process(false);
			var gate = new ManualResetEventSlim();
			var failure = new InvalidOperationException();
			// The body blocks on the gate, so the process is certainly still running when Run is
			// called a second time.
			process.Body = p => { gate.Wait(5000); p.Fail(failure); };
			BackgroundProcessFinishedEventArgs finished = null;
			var done = new ManualResetEventSlim();
			process.Finished += (s, e) => { finished = e; done.Set(); };

			process.Run();
			Assert.True(process.IsRunning);
			Assert.Throws<NotSupportedException>(() => process.Run());
			gate.Set();

			Assert.True(done.Wait(5000));
			Assert.Same(failure, finished.Exception);
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ThrowingRunInternalFinishesWithItsExceptionAndTheNextRunWithNone(bool useStaThread)
		{
			var failure = new InvalidOperationException();
			var process = new Process(useStaThread) { Body = p => { throw failure; } };

			// An exception thrown by RunInternal is both reported in Finished and kept in
			// Exception.
			Assert.Same(failure, RunAndWait(process).Exception);
			Assert.Same(failure, process.Exception);
			Assert.False(process.IsRunning);

			process.Body = p => { };
			// A later run starts with no exception carried over.
			Assert.Null(RunAndWait(process).Exception);
		}

		[Fact]
		public void CancelSetsCancelledAndCallsOnCancel()
		{
			var process = new Process(false);

			// Cancel works on a process that has never run.
			process.Cancel();

			Assert.True(process.Cancelled);
			Assert.Equal(1, process.CancelCalls);
		}
	}
}
