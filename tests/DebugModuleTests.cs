/*
 * Unit tests for the debug module's ring buffer and journal, for its log pruning while the pruning
 * lock is held, and for a stream filter that counts the bytes it forwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule;
using Xunit;

namespace CacheNode.Tests
{
	public class DebugModuleTests
	{
		[Fact]
		public void CircularBufferAndJournalKeepTheNewestInOrder()
		{
			var buffer = new CircularBuffer<int>(3);
			foreach (var value in new[] { 1, 2, 3, 4 })
			{
				buffer.Add(value);
			}
			// With capacity 3, four adds drop the 1, so the oldest-first array is 2, 3, 4.
			Assert.Equal(new[] { 2, 3, 4 }, buffer.GetArray());

			var clone = buffer.Clone();
			clone.Add(5);
			Assert.Equal(new[] { 3, 4, 5 }, clone.GetArray());
			Assert.Equal(new[] { 2, 3, 4 }, buffer.GetArray());

			var journal = new CircularJournal(2);
			journal.Add("a");
			journal.Add("b");
			journal.Add("c");
			var copy = journal.CloneJournal();
			copy.Add("d");
			// Each entry has a prefix that ends in " : ". With capacity 2, only b and c remain,
			// and the copy's d pushes out b in the copy alone.
			Assert.Equal(new[] { "c", "b" }, journal.ToArrayDecending().Select(e => e.Substring(e.IndexOf(" : ") + 3)));
			Assert.Equal(new[] { "c", "d" }, copy.ToArrayAscending().Select(e => e.Substring(e.IndexOf(" : ") + 3)));
		}

		[Fact]
		public void APruningRunThatFindsTheLockTakenSkipsWithoutThrowing()
		{
			var logger = new FileLogger("Pruning", Path.Combine(TestEnvironment.Folder, Guid.NewGuid().ToString()), 1024);
			var sync = typeof(FileLogger).GetField("DeleteOldLogFilesSync", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(logger);
			var prune = typeof(FileLogger).GetMethod("DeleteOldLogs", BindingFlags.NonPublic | BindingFlags.Instance);

			lock (sync)
			{
				// A lock lets its holder enter again, so pruning runs on another thread. The test
				// passes if the Wait returns without an exception.
				Task.Run(() => prune.Invoke(logger, new object[] { null })).Wait();
			}
		}

		[Fact]
		public void ContentLengthFilterCountsTheBodyItPassesOn()
		{
			var response = new MemoryStream();
			var filter = new ContentLengthFilter(response);
			filter.Write(new byte[10], 2, 5);
			filter.Write(new byte[3], 0, 3);

			Assert.Equal(8, filter.BytesWritten);
			Assert.Equal(8, response.Length);
		}
	}
}
