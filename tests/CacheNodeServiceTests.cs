/*
 * Exercises the cache node service and its common helpers with xUnit. One ServiceFixture prepares
 * the test environment and builds and initializes a single CacheNodeService that the tests of this
 * class share. Before each test, the constructor deletes the Module.* summary files, so a test
 * reads only the summaries it writes itself. Summary tests write module files as JSON or binary,
 * call the service's read methods directly and check GetSummary. The other tests drive
 * KeyValueCacheRefresher, the core factory, BaseService's exception record, the performance
 * counters and the registry reader without the service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ms.Jalrenor.Do.Inc.CacheNode.Common;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Interfaces;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.PerformanceCounters;
using Ms.Jalrenor.Do.Inc.CacheNode.Core;
using Ms.Jalrenor.Do.Inc.CacheNode.Core.v1;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.v1.HotContent;
using Ms.Jalrenor.Do.Inc.CacheNode.Service;
using Newtonsoft.Json;
using Xunit;

namespace CacheNode.Tests
{
	/// <summary>
	/// xUnit creates this once for the test class, so the service's state carries over from one
	/// test to the next.
	/// </summary>
	public class ServiceFixture
	{
		public readonly CacheNodeService Service;

		public ServiceFixture()
		{
			TestEnvironment.Ensure();
			Service = new CacheNodeService();
			Service.Init();
		}
	}

	public class CacheNodeServiceTests : IClassFixture<ServiceFixture>
	{
		private readonly CacheNodeService service;

		public CacheNodeServiceTests(ServiceFixture fixture)
		{
			service = fixture.Service;
			// Without this, a summary left by an earlier test could be the one that the next read
			// picks up.
			foreach (var file in Directory.GetFiles(TestEnvironment.LogFolder, "Module.*"))
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void TheDebugModulesJsonSummaryReachesTheServiceSummary()
		{
			var written = new DoincDebugModuleSummary { NumberOfRequests = 7, NumberOfRequests_Not_Gets = 2 };
			written.Exceptions.Add("boom");
			written.History_Zero_ContentLength_Missing_ContentRange.Add(new RequestInfo { Url = "/range.bin", Method = "GET" });
			File.WriteAllText(Path.Combine(TestEnvironment.LogFolder, "Module.DoincDebugModule." + Guid.NewGuid() + ".txt"), JsonConvert.SerializeObject(written));

			// The read methods take an object argument, here null; calling them directly avoids
			// waiting for the service to read on its own.
			service.ReadDoincDebugModuleSummary(null);

			// A validation summary is expected even though this test wrote only a debug file.
			Assert.NotNull(service.GetSummary().DoincValidationModuleSummary);
			var read = service.GetSummary().DoincDebugModuleSummary;
			Assert.Equal(7, read.NumberOfRequests);
			Assert.Equal(2, read.NumberOfRequests_Not_Gets);
			Assert.Equal(written.Exceptions.Data, read.Exceptions.Data);
			// The buffer lists oldest first, so Last gives the entry just added.
			Assert.Equal("/range.bin", read.History_Zero_ContentLength_Missing_ContentRange.GetArray().Last().Url);
		}

		[Fact]
		public void AValidationSummaryIsReadWithTheModulesOwnTypesOnly()
		{
			var written = new DoincValidationModuleSummary { NumberOfCachedItems = 3, HotContentSummary = new HotContentSummary() };
			written.MessagesJournal.Add("hello");
			WriteValidationSummary(written);

			service.ReadDoincValidationModuleSummary(null);

			var read = service.GetSummary().DoincValidationModuleSummary;
			Assert.Equal(3, read.NumberOfCachedItems);
			Assert.Equal(written.MessagesJournal.Data, read.MessagesJournal.Data);
			Assert.IsType<HotContentSummary>(read.HotContentSummary);

			// ArrayList is not among the types the reader allows, so this file must be rejected
			// and logged as an exception.
			WriteValidationSummary(new DoincValidationModuleSummary { HotContentSummary = new ArrayList { "other" } });
			service.ReadDoincValidationModuleSummary(null);

			Assert.Contains(BaseService.GetExceptions(), e => e != null && e.Exp.Contains("Type not allowed in a summary: System.Collections.ArrayList"));
			// The rejected object must not replace the summary that was read before it.
			Assert.IsNotType<ArrayList>(service.GetSummary().DoincValidationModuleSummary.HotContentSummary);
		}

		private static void WriteValidationSummary(DoincValidationModuleSummary summary)
		{
			// A fresh GUID gives every written summary a new file name.
			using (var file = File.Create(Path.Combine(TestEnvironment.LogFolder, "Module.DoincValidationModule." + Guid.NewGuid() + ".txt")))
			{
				new BinaryFormatter().Serialize(file, summary);
			}
		}

		[Fact]
		public void ACorruptSummaryIsCountedAndTheServiceKeepsServing()
		{
			var before = service.GetSummary().DoincValidationModuleSummary;
			var exceptions = BaseService.ExceptionCount;
			File.WriteAllText(Path.Combine(TestEnvironment.LogFolder, "Module.DoincValidationModule." + Guid.NewGuid() + ".txt"), "not a summary");

			service.ReadDoincValidationModuleSummary(null);

			Assert.Equal(exceptions + 1, BaseService.ExceptionCount);
			Assert.Contains(BaseService.GetExceptions(), e => e != null && e.Exp.Contains("[HTTP Validation Module] Exception occurred while reading summary"));
			// Same, not just equal: a failed read keeps the previous summary object.
			Assert.Same(before, service.GetSummary().DoincValidationModuleSummary);
		}

		[Fact]
		public void OnlyTheFiveNewestSummariesAndLogsOfAKindAreKept()
		{
			// Eight files of each kind; the test does not delete any itself, so it polls until the
			// count drops to five.
			for (int i = 0; i < 8; i++)
			{
				File.WriteAllText(Path.Combine(TestEnvironment.LogFolder, "Module.DoincDebugModule." + i + ".tmp"), "{}");
				File.WriteAllText(Path.Combine(TestEnvironment.LogFolder, "FileLogger.DoincValidationModule." + i + ".log"), "");
			}

			Assert.True(TestEnvironment.WaitFor(() => Directory.GetFiles(TestEnvironment.LogFolder, "Module.DoincDebugModule.*").Length == 5, 15));
			Assert.True(TestEnvironment.WaitFor(() => Directory.GetFiles(TestEnvironment.LogFolder, "FileLogger.DoincValidationModule.*.log").Length == 5, 15));
		}

		[Fact]
		public void TheRefresherPassesOnACopyOnlyWhenTheValuesChange()
		{
			var current = new Dictionary<string, string> { { "CacheNode_Core_Version", "v1" } };
			var changes = new List<Dictionary<string, string>>();
			var refresher = new KeyValueCacheRefresher();

			// Init refreshes once at once. The callback adds a key to what it receives, so if the
			// refresher compared against that dictionary instead of its own copy, the unchanged
			// refresh on the next line would differ and a second change would appear.
			refresher.Init(
				values =>
				{
					values["CacheNode_Core_CacheNodeId"] = "node-1";
					changes.Add(values);
					return Task.FromResult(true);
				},
				() => Task.FromResult(new Dictionary<string, string>(current)));
			refresher.Refresh(null);
			Assert.Single(changes);

			// A new key makes the values differ once: the first refresh below passes them on, the
			// second finds them equal, leaving two changes.
			current["DoInc_CacheNode_Perf_Collection_Periodicity_Timespan"] = "00:00:05";
			refresher.Refresh(null);
			refresher.Refresh(null);
			Assert.Equal(2, changes.Count);
			Assert.Equal("00:00:05", changes[1]["DoInc_CacheNode_Perf_Collection_Periodicity_Timespan"]);
		}

		[Fact]
		public void EveryVersionResolvesToTheV1CoreThroughTheFactory()
		{
			var factory = CacheNodeCoreFactory.Instance;
			// The version is ignored, so v7, and null below, give the v1 core as well.
			Assert.Equal(typeof(CacheNodeCore), factory.GetTypeForVersion("v1"));
			Assert.Equal(typeof(CacheNodeCore), factory.GetTypeForVersion("v7"));

			var core = factory.CreateWithTypeName<ICacheNodeCore>(factory.GetTypeForVersion(null).AssemblyQualifiedName);
			Assert.IsType<CacheNodeCore>(core);
			Assert.False(core.IsInitialized);
			// An empty dictionary and no summary delegate are enough for the v1 core to build its
			// PerformanceCollector.
			core.Init(new Dictionary<string, string>(), null);
			Assert.IsType<PerformanceCollector>(core.GetSummary().PerformanceCollector);
			core.Dispose();
		}

		[Fact]
		public void ExceptionsAreRecordedWithTheirNameTextAndRate()
		{
			// BaseService is static and shared with the other tests, so counts are measured as
			// differences from here.
			var count = BaseService.ExceptionCount;
			var rate = BaseService.ExceptionRatePerMinute;

			BaseService.LogException(new InvalidOperationException("first"));
			BaseService.LogException(new IOException("second"), null, "Deleting a log file");

			Assert.Equal(count + 2, BaseService.ExceptionCount);
			// The buffer keeps 100 entries, so the rate cannot pass 100: from 99 it goes to 100,
			// not 101.
			Assert.Equal(Math.Min(rate + 2, 100), BaseService.ExceptionRatePerMinute);
			// GetArray always returns the 100 slots with the newest last, so skipping 98 leaves
			// the two entries just logged.
			var latest = BaseService.GetExceptions().Skip(98).ToArray();
			Assert.Equal("InvalidOperationException", latest[0].FriendlyName);
			// Without a message the whole ToString of the exception is kept, which starts with the
			// full type name and message.
			Assert.StartsWith("System.InvalidOperationException: first", latest[0].Exp);
			Assert.Equal("IOException", latest[1].FriendlyName);
			Assert.Equal("Deleting a log file : second", latest[1].Exp);
		}

		[Fact]
		public void AverageCounterAveragesTheWindowAndKeepsItsFailure()
		{
			if (!PerformanceCounterCategory.Exists("CacheNodeTests"))
			{
				var counters = new CounterCreationDataCollection { new CounterCreationData("Sample", "", PerformanceCounterType.NumberOfItems64) };
				PerformanceCounterCategory.Create("CacheNodeTests", "", PerformanceCounterCategoryType.SingleInstance, counters);
			}
			var source = new PerformanceCounter("CacheNodeTests", "Sample", false);
			var log = new List<string>();
			// A window of two: after samples 10, 30 and 50 only 30 and 50 remain, so the average
			// is 40.
			var average = new AverageCounter(log.Add, "CacheNodeTests", "Sample", 2);
			var durable = new DurableCounter(log.Add, "CacheNodeTests", "Sample", string.Empty);

			foreach (var value in new[] { 10, 30, 50 })
			{
				source.RawValue = value;
				average.CollectDataCallback(null);
			}
			durable.CollectDataCallback(null);

			Assert.Equal(40, average.Average);
			Assert.Equal(50, durable.RawValue);
			Assert.Null(average.LastException);
			Assert.Empty(log);

			// A null category makes the PerformanceCounter constructor throw
			// ArgumentNullException, which Init records and logs.
			var failing = new AverageCounter(log.Add, null, "Sample", 2);
			Assert.IsType<ArgumentNullException>(failing.LastException);
			// Counter stayed null, so Collect throws NullReferenceException, logged as the second
			// line.
			failing.CollectDataCallback(null);
			Assert.IsType<NullReferenceException>(failing.LastException);
			Assert.Equal(2, log.Count);
			Assert.StartsWith("Init failed for counter ", log[0]);
		}

		[Fact]
		public void TheRegistryReaderFallsBackToTheModulesDefaults()
		{
			var logged = new List<string>();
			using (var key = Registry.LocalMachine.CreateSubKey(TestEnvironment.RegistryRoot))
			{
				key.SetValue("CustomerKey", "secret");
				// bool.TryParse does not accept "yes", so the flag must read false.
				key.SetValue("IsDoincDebugModuleEnabled", "yes");
				key.DeleteValue("LogFolderPath");
				try
				{
					DoincRegistryReader.LoadConfigSettings(logged.Add);
				}
				finally
				{
					// Restores the values that later tests rely on, even when loading throws.
					key.SetValue("LogFolderPath", TestEnvironment.LogFolder);
					key.SetValue("IsDoincDebugModuleEnabled", "True");
				}
			}

			Assert.Equal(@"c:\DOINCLogs", DoincRegistryReader.LogFolderPath);
			Assert.False(DoincRegistryReader.IsDoincDebugModuleEnabled);
			Assert.Null(DoincRegistryReader.XCid);
			Assert.Equal("secret", DoincRegistryReader.CustomerKey);
			Assert.Contains("Setting Environment: ONEBOX", logged);
			// The customer key is read but must not appear in any logged line.
			Assert.DoesNotContain(logged, line => line.Contains("secret"));
		}
	}
}
