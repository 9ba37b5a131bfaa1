/*
 * Tests the job queue worker, the serializable job base, AsyncValue and ProgressStream. Worker
 * runs each job in DoWork and records the order of runs, queue events and the highest concurrency
 * seen; the first test shows a false return makes the job run again. Pause and Continue expose the
 * protected Suspend and Resume.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class ThreadingTests
	{
		private class Job : JobBase
		{
			public int Id;
			public int FailuresLeft;
			public bool Throws;
		}

		private class Worker : QueuedJobWorker<Job>
		{
			public readonly List<int> Runs = new List<int>();
			public readonly List<int> Enqueued = new List<int>();
			public readonly List<int> Dequeued = new List<int>();
			public int Running;
			public int MostRunningAtOnce;

			public Worker()
			{
				JobEnqueued += (s, e) => Enqueued.Add(e.Value.Id);
				JobDequeued += (s, e) => Dequeued.Add(e.Value.Id);
			}

			protected override bool DoWork(Job job)
			{
				// Interlocked counters measure how many DoWork calls overlap; the maximum stays 1
				// while jobs run one at a time.
				MostRunningAtOnce = Math.Max(MostRunningAtOnce, Interlocked.Increment(ref Running));
				lock (Runs)
				{
					Runs.Add(job.Id);
				}
				Thread.Sleep(5);
				Interlocked.Decrement(ref Running);
				if (job.Throws)
				{
					throw new InvalidOperationException();
				}
				// Returns false while FailuresLeft is positive, decrementing it each time: with 1
				// left, the first call returns false and the second true.
				return job.FailuresLeft-- <= 0;
			}

			public void Pause() { Suspend(); }
			public void Continue() { Resume(); }
		}

		private static Job[] Jobs(params int[] ids)
		{
			return ids.Select(id => new Job { Id = id }).ToArray();
		}

		[Fact]
		public void JobsQueuedWhileSuspendedRunInOrderOneAtATimeAndRetryUntilDone()
		{
			var worker = new Worker();
			var jobs = Jobs(1, 2);
			jobs[0].FailuresLeft = 1;

			worker.Pause();
			// Job 1 is queued three times but enqueued once, so duplicates of a queued job are
			// ignored; its single entry runs twice because the first attempt fails.
			worker.EnqueueJobs(new[] { jobs[0], jobs[0], jobs[1] });
			worker.EnqueueJob(jobs[0]);
			worker.Continue();

			Assert.True(jobs[1].Finished.WaitOne(5000));
			// Job 1 finished before job 2, so a zero wait succeeds.
			Assert.True(jobs[0].Finished.WaitOne(0));
			Assert.Equal(new[] { 1, 1, 2 }, worker.Runs);
			Assert.Equal(new[] { 1, 2 }, worker.Enqueued);
			// Waits for the Dequeued events rather than assuming they are complete when Finished
			// is set.
			Assert.True(SpinWait.SpinUntil(() => worker.Dequeued.Count == 2, 5000));
			Assert.Equal(new[] { 1, 2 }, worker.Dequeued);
			Assert.Equal(1, worker.MostRunningAtOnce);
			Assert.False(jobs[0].Running);
			worker.Stop();
		}

		[Fact]
		public void AThrowingJobIsDroppedAndTheJobsBehindItRun()
		{
			var worker = new Worker();
			var jobs = Jobs(1, 2);
			jobs[0].Throws = true;

			worker.EnqueueJobs(jobs);

			// The exception drops job 1 without stopping the worker thread.
			Assert.True(jobs[1].Finished.WaitOne(5000));
			Assert.Equal(new[] { 1, 2 }, worker.Runs);
			Assert.True(SpinWait.SpinUntil(() => !worker.IsBusy(), 5000));
			worker.Stop();
		}

		[Fact]
		public void DequeueJobsByConditionTakesOnlyTheMatchingJobs()
		{
			var worker = new Worker();
			var jobs = Jobs(1, 2, 3, 4);
			worker.Pause();
			worker.EnqueueJobs(jobs);

			// Removes jobs 2 and 4 while the worker is paused, raising JobDequeued for each; 1 and
			// 3 stay in order.
			worker.DequeueJobsByCondition(j => j.Id % 2 == 0);

			var left = new List<int>();
			worker.EnumerateJobs(j => left.Add(j.Id));
			Assert.Equal(new[] { 1, 3 }, left);
			Assert.Equal(new[] { 2, 4 }, worker.Dequeued);
			worker.Continue();
			Assert.True(jobs[2].Finished.WaitOne(5000));
			Assert.Equal(new[] { 1, 3 }, worker.Runs);
			worker.Stop();
		}

		[Fact]
		public void StopDropsLaterJobsAndMayBeCalledOnlyOnce()
		{
			var worker = new Worker();
			var jobs = Jobs(1, 2);
			worker.EnqueueJob(jobs[0]);
			Assert.True(jobs[0].Finished.WaitOne(5000));

			worker.Stop();
			// After Stop a new job is refused without error: no enqueue event and no run.
			worker.EnqueueJob(jobs[1]);

			Assert.True(worker.HasTerminated);
			Assert.Equal(new[] { 1 }, worker.Enqueued);
			// Stop and Resume both throw once the worker has terminated.
			Assert.Throws<InvalidOperationException>(() => worker.Stop());
			Assert.Throws<InvalidOperationException>(() => worker.Continue());
		}

		[Fact]
		public void ResumeWithoutSuspendThrows()
		{
			var worker = new Worker();

			// Resume without a matching Suspend throws.
			Assert.Throws<InvalidOperationException>(() => worker.Continue());
		}

		[DataContract]
		public class JobPair
		{
			[DataMember] public JobBase First;
			[DataMember] public JobBase Second;
		}

		[Fact]
		public void SerializedJobKeepsSharedReferencesAndGetsAFreshFinishedEvent()
		{
			var job = new JobBase { Running = true };
			job.Finished.Set();
			var serializer = new DataContractSerializer(typeof(JobPair));
			var stream = new MemoryStream();
			// The same job sits in both members, and the reader gives back one shared object.
			serializer.WriteObject(stream, new JobPair { First = job, Second = job });
			stream.Position = 0;

			var copy = (JobPair)serializer.ReadObject(stream);

			Assert.Same(copy.First, copy.Second);
			Assert.True(copy.First.Running);
			// Running survives, but Finished comes back unset although it was set before writing.
			Assert.False(copy.First.Finished.WaitOne(0));
		}

		[Fact]
		public void AsyncValueIsAwaitedFromAnotherThread()
		{
			var value = new AsyncValue<int>();
			int got = 0;
			int changes = 0;
			value.ValueChanged += (s, e) => changes++;

			// Before a value is set, GetValue throws and TryGetValue returns false.
			Assert.Throws<Exception>(() => value.GetValue());
			Assert.False(value.TryGetValue(ref got));

			new Thread(() => value.SetValue(42)).Start();

			// WaitForValue blocks until the other thread calls SetValue.
			Assert.Equal(42, value.WaitForValue());
			Assert.True(value.TryGetValue(ref got));
			Assert.Equal(42, got);
			Assert.Equal(42, value.GetValue());
			// Spins for the ValueChanged count rather than expecting it to be 1 already.
			Assert.True(SpinWait.SpinUntil(() => changes == 1, 5000));
		}

		[Fact]
		public void ProgressStreamReportsEachWholePercentOnceUpTo100()
		{
			var stream = new ProgressStream(new MemoryStream(new byte[1000]));
			var percents = new List<int>();
			stream.ProgressChanged += (s, e) => percents.Add(e.ProgressPercentage);

			// 1000 bytes read three at a time cross every 10-byte step, and each whole percent
			// from 1 to 100 is reported exactly once.
			var buffer = new byte[3];
			while (stream.Read(buffer, 0, buffer.Length) > 0)
			{
			}

			Assert.Equal(Enumerable.Range(1, 100), percents);
		}

		[Fact]
		public void CancelledProgressStreamThrowsOnTheNextRead()
		{
			var stream = new ProgressStream(new MemoryStream(new byte[10]));
			stream.Read(new byte[2], 0, 2);

			stream.Cancel();

			// Cancel takes effect on the following Read, which throws a plain Exception.
			Assert.Throws<Exception>(() => stream.Read(new byte[2], 0, 2));
		}
	}
}
