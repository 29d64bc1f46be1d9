/*
 * Unit tests for the validation module, its helpers and its factories. The request tests run the
 * core against a local Origin listener and use its request count to tell probes apart from cache
 * hits. A null result means the request passes on, and a status code means it is answered with
 * that code. Other tests cover the hot-content analysis, the file logger's rollover, the
 * histogram, the journal and buffer, parsing values out of string dictionaries, and creating types
 * through the factories. Private methods are called through reflection when a test needs one step
 * run on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1.HotContent;
using Xunit;

namespace CacheNode.Tests
{
	public class ValidationModuleTests
	{
		public ValidationModuleTests()
		{
			// Calling any static member of TestEnvironment runs its static constructor, so the
			// registry values and the log folder exist before the module reads them.
			TestEnvironment.Ensure();
		}

		private static HttpStatusCode? Process(IDoincValidationModuleCore core, string host, string url, string queryString = null)
		{
			return core.ProcessRequest(host, "node", "http", queryString, url.ToUpperInvariant(), url, "127.0.0.1", "bytes=0-0", "GET");
		}

		[Fact]
		public void RequestsPassWhenTheOriginHasTheContentAndGetItsStatusWhenNot()
		{
			using (var origin = new Origin())
			{
				var core = DoincValidationModuleFactory.Instance.Create<IDoincValidationModuleCore>();

				// The origin answers 206 for content.bin, so that request passes. missing.bin gets
				// a 404, which is returned as is. Each needs one probe, giving 2.
				Assert.Null(Process(core, origin.Host, "/content.bin"));
				Assert.Equal(HttpStatusCode.NotFound, Process(core, origin.Host, "/missing.bin"));
				Assert.Equal(2, origin.Requests);
			}
		}

		[Fact]
		public void ARepeatedRequestIsACacheHitWithoutAProbe()
		{
			using (var origin = new Origin())
			{
				var core = new DoincValidationModuleCore();
				Process(core, origin.Host, "/content.bin");
				Process(core, origin.Host, "/missing.bin");

				Assert.Null(Process(core, origin.Host, "/content.bin"));
				Assert.Equal(HttpStatusCode.NotFound, Process(core, origin.Host, "/missing.bin"));
				// Five calls make three probes. The first two calls probe and their repeats are
				// hits. The same path with another query string probes again, so the query is part
				// of the cache key.
				Assert.Null(Process(core, origin.Host, "/content.bin", "other=1"));
				Assert.Equal(3, origin.Requests);
			}
		}

		[Fact]
		public void ExemptPathsMissingHostAndTluWithoutQueryAreDecidedWithoutAProbe()
		{
			using (var origin = new Origin())
			{
				var core = new DoincValidationModuleCore();

				Assert.Null(Process(core, origin.Host, "/"));
				Assert.Null(Process(core, origin.Host, "/summary"));
				Assert.Null(Process(core, origin.Host, "/favicon.ico"));
				Assert.Equal(HttpStatusCode.NotFound, Process(core, null, "/content.bin"));
				// The host match ignores case, and a query of only whitespace counts as no query;
				// both get 403. A count of zero shows that none of the six calls reached the
				// origin.
				Assert.Equal(HttpStatusCode.Forbidden, Process(core, "TLU.dl.delivery.mp.microsoft.com", "/content.bin"));
				Assert.Equal(HttpStatusCode.Forbidden, Process(core, "tlu.dl.delivery.mp.microsoft.com", "/content.bin", " "));
				Assert.Equal(0, origin.Requests);
			}
		}

		[Fact]
		public void HotContentIsCountedAfreshOnEachAnalysis()
		{
			var manager = new HotContentManager();
			manager.AddIncident("origin", "/content.bin", "bytes=0-1048575");
			var analyze = typeof(HotContentManager).GetMethod("AnalyzeContent", BindingFlags.NonPublic | BindingFlags.Instance);
			// Two analyses run over one recorded incident. The second is expected to count the
			// content as hot and still hot, but not as newly hot, and the totals stay at 1, so
			// counting starts from zero on each run.
			analyze.Invoke(manager, new object[] { null });
			analyze.Invoke(manager, new object[] { null });

			Assert.Equal(1, manager.Summary.NumberOfContent_Hot);
			Assert.Equal(1, manager.Summary.NumberOfContent_Still_Hot);
			Assert.Equal(0, manager.Summary.NumberOfContent_ChangedTo_Hot);
		}

		[Fact]
		public void TheFileLoggerKeepsTheFileItRollsOverFrom()
		{
			var folder = Path.Combine(TestEnvironment.Folder, Guid.NewGuid().ToString());
			var logger = new FileLogger("Rollover", folder, 100);
			for (int i = 0; i < 5; i++)
			{
				logger.Log("line " + i);
			}

			Assert.True(Directory.GetFiles(folder).Length > 1);
		}

		[Fact]
		public void ArrayHistogramBucketsByDivisionAndClampsOutOfRangeValues()
		{
			// A range of 1000 with a bucket width of 100 gives 11 buckets, 0 through 10. Values
			// outside the range are clamped into the end buckets.
			var histogram = new ArrayHistogram(1000, 100);
			histogram.AddDataPoint(0);
			histogram.AddDataPoint(99);
			histogram.AddDataPoint(100);
			histogram.AddDataPoint(5000);
			histogram.AddDataPoint(-5);
			histogram.RemoveDataPoint(99);

			var data = histogram.GetData();
			Assert.Equal(11, data.Length);
			// After 99 is removed, bucket 0 holds 0 and the clamped -5. Bucket 1 holds 100, and
			// 5000 is clamped into bucket 10.
			Assert.Equal(2, data[0]);
			Assert.Equal(1, data[1]);
			Assert.Equal(1, data[10]);
			Assert.Equal(new[] { "[0 - 100]  :  2", "[100 - 200]  :  1", "[1000 - 1100]  :  1" }, histogram.HistogramResults);

			var other = new ArrayHistogram(1000, 100);
			other.AddDataPoint(150);
			// Add merges counts bucket by bucket, so 150 raises bucket 1 from 1 to 2.
			histogram.Add(other);
			Assert.Equal(2, histogram.GetData()[1]);

			var single = new ArrayHistogram(3, 1, value => "v" + value);
			single.AddDataPoint(2);
			Assert.Equal(new[] { "[v2]  :  1" }, single.HistogramResults);
		}

		[Fact]
		public void CircularJournalKeepsTheNewestEntriesInOrder()
		{
			var journal = new CircularJournal(3);
			Assert.Empty(journal.Data);
			foreach (var message in new[] { "a", "b", "c", "d" })
			{
				journal.Add(message);
			}

			Assert.Equal(new[] { "b", "c", "d" }, Array.ConvertAll(journal.ToArrayAscending(), Message));
			Assert.Equal(new[] { "d", "c", "b" }, Array.ConvertAll(journal.Data, Message));

			var clone = journal.Clone();
			clone.Add("e");
			Assert.Equal(new[] { "c", "d", "e" }, Array.ConvertAll(clone.ToArrayAscending(), Message));
			Assert.Equal(new[] { "b", "c", "d" }, Array.ConvertAll(journal.ToArrayAscending(), Message));

			var restored = new CircularJournal(3) { Data = new[] { "z", " ", "y" } };
			// Assigning Data skips entries made only of whitespace.
			Assert.Equal(new[] { "z", "y" }, restored.Data);

			var grown = new CircularBuffer<int>(BufferOf(1, 2), 4);
			grown.Add(3);
			Assert.Equal(new[] { 0, 1, 2, 3 }, grown.GetArray());
			var wrapped = BufferOf(1, 2, 3);
			wrapped.Add(4);
			grown = new CircularBuffer<int>(wrapped, 5);
			grown.Add(5);
			// The source wrapped, because 4 pushed out 1. Copied into capacity 5, it reads back 0,
			// 2, 3, 4, 5, so the copy keeps oldest-first order, not raw slot order.
			Assert.Equal(new[] { 0, 2, 3, 4, 5 }, grown.GetArray());
			Assert.Throws<ArgumentOutOfRangeException>(() => new CircularBuffer<int>(0));
		}

		private static CircularBuffer<int> BufferOf(params int[] values)
		{
			var buffer = new CircularBuffer<int>(values.Length);
			foreach (var value in values)
			{
				buffer.Add(value);
			}
			return buffer;
		}

		private static string Message(string entry)
		{
			return entry.Substring(entry.IndexOf(" : ") + 3);
		}

		[Fact]
		public void DataCoercionParsesTypesAndFallsBackToTheDefault()
		{
			var values = new Dictionary<string, string>
			{
				{ "span", "00:00:05" }, { "number", "12" }, { "bad", "twelve" }, { "empty", "" }, { "level", "forbidden" }, { "list", "1,2,3" }
			};

			Assert.Equal(TimeSpan.FromSeconds(5), DataCoercion.ParseValue(values, "span", TimeSpan.Zero));
			Assert.Equal(12, DataCoercion.ParseValue(values, "number", 0));
			// Text that does not parse, an empty value and an absent key all fall back to the
			// given default.
			Assert.Equal(7, DataCoercion.ParseValue(values, "bad", 7));
			Assert.Equal(7, DataCoercion.ParseValue(values, "empty", 7));
			Assert.Equal(7, DataCoercion.ParseValue(values, "absent", 7));
			Assert.Equal(HttpStatusCode.Forbidden, DataCoercion.ParseValue(values, "level", HttpStatusCode.OK));
			Assert.Equal(new[] { 1, 2, 3 }, DataCoercion.ParseStringArrayRequired<int>(values, "list"));

			Assert.Equal(12, DataCoercion.ParseValueRequired<int>(values, "number"));
			// The Required form throws ArgumentException for text that does not parse and
			// ArgumentNullException for an absent key. A null dictionary or a whitespace key also
			// throws ArgumentNullException.
			Assert.Throws<ArgumentException>(() => DataCoercion.ParseValueRequired<int>(values, "bad"));
			Assert.Throws<ArgumentNullException>(() => DataCoercion.ParseValueRequired<int>(values, "absent"));
			Assert.Throws<ArgumentNullException>(() => DataCoercion.ParseValue(null, "span", 0));
			Assert.Throws<ArgumentNullException>(() => DataCoercion.ParseValue(values, " ", 0));
		}

		[Fact]
		public void FactoriesCreateMappedTypesAndRefuseUnknownOnes()
		{
			var factory = DoincValidationModuleFactory.Instance;
			// Even with the version key set to v9, the factory is expected to create
			// DoincValidationModuleCore.
			SimpleFactory.SetKVI(new Dictionary<string, string> { { "DoincValidationModuleCore_Core_Version", "v9" } });
			Assert.IsType<DoincValidationModuleCore>(factory.Create<IDoincValidationModuleCore>());
			Assert.Throws<InvalidOperationException>(() => factory.Create<IDisposable>());
			Assert.Throws<InvalidOperationException>(() => factory.CreateWithTypeName<object>("No.Such.Type"));
			Assert.Throws<MissingMethodException>(() => factory.CreateWithTypeName<IDoincValidationModuleCore>(typeof(DoincValidationModuleCore).AssemblyQualifiedName));

			var simple = new SimpleFactory(typeof(IComparable), typeof(string));
			simple.OnCreate = type => type == typeof(IComparable) ? "from handler" : null;
			Assert.Equal("from handler", simple.Create<IComparable>());
		}
	}
}
