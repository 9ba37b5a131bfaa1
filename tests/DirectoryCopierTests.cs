/*
 * Tests DirectoryCopier against a fresh three-level tree under a unique temp folder that Dispose
 * deletes after each test. Run copies synchronously, records failures in Exception rather than
 * throwing, and raises Started, ProgressChanged and Finished; a Started handler can cancel through
 * the CancelHandler it receives. The cases cover a full copy with progress, cancelling, a second
 * run after a cancel, a trailing separator, an existing target file and the background variant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace Rendario.Applications.Common.Tests
{
	public class DirectoryCopierTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, and the GUID gives each one its own folder, so
		/// runs never share files.
		/// </summary>
		private readonly string root = Path.Combine(Path.GetTempPath(), "copier-" + Guid.NewGuid());
		private readonly string source;
		private readonly string destination;

		public DirectoryCopierTests()
		{
			source = Path.Combine(root, "source");
			destination = Path.Combine(root, "destination");
			// Creating the deepest folder creates sub along the way.
			Directory.CreateDirectory(Path.Combine(source, "sub", "deeper"));
			File.WriteAllText(Path.Combine(source, "a.txt"), "a");
			File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
			File.WriteAllText(Path.Combine(source, "sub", "deeper", "c.txt"), "c");
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		private DirectoryCopier NewCopier()
		{
			return new DirectoryCopier { SrcPath = source, DestPath = destination };
		}

		[Fact]
		public void RunCopiesTheTreeAndReportsProgressUpTo100()
		{
			var copier = NewCopier();
			var progress = new List<int>();
			copier.ProgressChanged += (s, e) => progress.Add(e.ProgressPercentage);

			copier.Run();

			Assert.Null(copier.Exception);
			Assert.False(copier.IsRunning);
			Assert.Equal("c", File.ReadAllText(Path.Combine(destination, "sub", "deeper", "c.txt")));
			Assert.Equal("b", File.ReadAllText(Path.Combine(destination, "sub", "b.txt")));
			Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
			// Three files give five progress events, the last at 100; the values before it are not
			// fixed by the test.
			Assert.Equal(5, progress.Count);
			Assert.Equal(100, progress[4]);
		}

		[Fact]
		public void CancelFromStartedStopsTheCopyWithTheExceptionSet()
		{
			var copier = NewCopier();
			// Cancelling from Started stops the copy before any file is written.
			copier.Started += (s, e) => e.CancelHandler(s, EventArgs.Empty);
			Exception finishedWith = null;
			copier.Finished += (s, e) => finishedWith = e.Exception;

			copier.Run();

			Assert.NotNull(copier.Exception);
			Assert.Same(copier.Exception, finishedWith);
			Assert.False(File.Exists(Path.Combine(destination, "a.txt")));
		}

		[Fact]
		public void CopyAfterACancelledOneFinishesWithNoException()
		{
			var copier = NewCopier();
			EventHandler<DirectoryCopyStartedEventArgs> cancel = (s, e) => e.CancelHandler(s, EventArgs.Empty);
			copier.Started += cancel;
			copier.Run();
			copier.Started -= cancel;
			// Starts non-null, so the assertion proves Finished actually ran and passed null.
			Exception finishedWith = new Exception();
			copier.Finished += (s, e) => finishedWith = e.Exception;

			copier.Run();

			Assert.Null(finishedWith);
			// The earlier cancellation does not carry over to this run.
			Assert.Null(copier.Exception);
		}

		[Fact]
		public void SourceWithATrailingSeparatorKeepsTheRelativeNames()
		{
			// Relative names come out the same with or without the trailing separator.
			var copier = new DirectoryCopier { SrcPath = source + Path.DirectorySeparatorChar, DestPath = destination };

			copier.Run();

			Assert.Null(copier.Exception);
			Assert.Equal("a", File.ReadAllText(Path.Combine(destination, "a.txt")));
			Assert.Equal("c", File.ReadAllText(Path.Combine(destination, "sub", "deeper", "c.txt")));
		}

		[Fact]
		public void ExistingDestinationFileSetsTheException()
		{
			Directory.CreateDirectory(destination);
			File.WriteAllText(Path.Combine(destination, "a.txt"), "old");
			var copier = NewCopier();

			copier.Run();

			// An existing target file is not overwritten: the IOException is stored and the old
			// content stays.
			Assert.IsAssignableFrom<IOException>(copier.Exception);
			Assert.Equal("old", File.ReadAllText(Path.Combine(destination, "a.txt")));
		}

		[Fact]
		public void RunInBackgroundCopiesAndRaisesFinished()
		{
			var copier = NewCopier();
			var finished = new ManualResetEventSlim();
			copier.Finished += (s, e) => finished.Set();

			copier.RunInBackground();

			Assert.True(finished.Wait(5000));
			// Waits separately for IsRunning to drop rather than assuming it is cleared before
			// Finished.
			Assert.True(SpinWait.SpinUntil(() => !copier.IsRunning, 5000));
			Assert.Null(copier.Exception);
			Assert.True(File.Exists(Path.Combine(destination, "sub", "deeper", "c.txt")));
		}
	}
}
