/*
 * End-to-end tests that start the whole program through its start script, with every port set by
 * an environment variable to a value only the tests use. The fixture starts the script once per
 * test class, waits up to 120 seconds for /summary to answer, and kills the process on disposal.
 * Each test sends plain HTTP requests and then reads counters back from the /summary JSON. The
 * summary is filled in after the requests return, so tests poll it with a condition instead of
 * reading it once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CacheNode.Tests
{
	/// <summary>
	/// The program as the README starts it, on ports of the tests' own.
	/// </summary>
	public sealed class HostFixture : IDisposable
	{
		/// <summary>
		/// Each run gets a fresh folder, passed to the script as RUN_FOLDER. The tests later look
		/// for log files in its logs subfolder.
		/// </summary>
		public readonly string RunFolder = Path.Combine(Path.GetTempPath(), "cachenode-host-" + Guid.NewGuid());
		private readonly Process start;

		public HostFixture()
		{
			var info = new ProcessStartInfo("bash", "\"" + Path.Combine(TestEnvironment.RepoRoot, "start.sh") + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			info.EnvironmentVariables["RUN_FOLDER"] = RunFolder;
			info.EnvironmentVariables["SERVICE_PORT"] = "28080";
			info.EnvironmentVariables["VALIDATION_PORT"] = "28081";
			info.EnvironmentVariables["DEBUG_PORT"] = "28082";
			info.EnvironmentVariables["ORIGIN_PORT"] = "28083";
			info.EnvironmentVariables["FASTCGI_PORT"] = "29081";
			start = Process.Start(info);
			// Reading standard output asynchronously keeps the redirected pipe drained, so a full
			// pipe cannot stall the script.
			start.BeginOutputReadLine();
			// The host counts as ready at the first 200 from /summary. Connection failures come
			// back from Send as 503, so they only mean not ready yet.
			TestEnvironment.WaitFor(() => Send(HttpMethod.Get, 28080, "/summary").StatusCode == HttpStatusCode.OK, 120);
		}

		public HttpResponseMessage Send(HttpMethod method, int port, string path, string host = null, string range = null)
		{
			using (var client = new HttpClient())
			{
				var request = new HttpRequestMessage(method, "http://localhost:" + port + path);
				request.Headers.Host = host;
				if (range != null)
				{
					request.Headers.Add("Range", range);
				}
				try
				{
					var response = client.SendAsync(request).Result;
					response.Content.LoadIntoBufferAsync().Wait();
					return response;
				}
				catch (AggregateException)
				{
					// A refused or failed connection surfaces from .Result as an
					// AggregateException. It becomes a 503 so that polling callers can simply try
					// again.
					return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
				}
			}
		}

		/// <summary>
		/// Waits for /summary to satisfy condition, and gives the last one read.
		/// </summary>
		public JObject Summary(Func<JObject, bool> condition)
		{
			JObject summary = null;
			// The lambda assigns summary as a side effect. The caller gets the document that met
			// the condition, or the last one fetched once 30 seconds pass.
			TestEnvironment.WaitFor(() => condition(summary = JObject.Parse(Send(HttpMethod.Get, 28080, "/summary").Content.ReadAsStringAsync().Result)), 30);
			return summary;
		}

		public void Dispose()
		{
			// Sends a plain kill to the script's process id, then waits up to 30 seconds for it to
			// exit.
			Process.Start("kill", start.Id.ToString()).WaitForExit();
			start.WaitForExit(30000);
		}
	}

	public class HostTests : IClassFixture<HostFixture>
	{
		/// <summary>
		/// These ports match the environment variables the fixture passes to the script.
		/// </summary>
		private const int Service = 28080, Validation = 28081, Debug = 28082;
		private const string Origin = "localhost:28083";
		private readonly HostFixture host;

		public HostTests(HostFixture host)
		{
			this.host = host;
		}

		[Fact]
		public void SummaryShowsTheJournalNewestFirstAndTheV1CoresCounters()
		{
			var response = host.Send(HttpMethod.Get, Service, "/summary");
			Assert.True(response.Headers.CacheControl.NoCache && response.Headers.CacheControl.NoStore && response.Headers.CacheControl.MustRevalidate);
			Assert.Equal("no-cache", response.Headers.Pragma.ToString());
			Assert.Equal("0", response.Content.Headers.GetValues("Expires").Single());

			var summary = host.Summary(s => (bool?)(s["PerformanceCollector"] as JObject)?["IsInitialized"] == true);
			var journal = summary["ServiceJournal"].Select(e => (string)e).ToList();
			Assert.Contains(journal, e => e.EndsWith("Created core version type: Ms.Jalrenor.Do.Inc.CacheNode.Core.v1.CacheNodeCore"));
			Assert.DoesNotContain(journal, e => e.Contains("Exception"));
			// The journal is newest first, so a smaller index means a later entry: the refresh
			// must complete after the environment is set.
			Assert.True(journal.FindIndex(e => e.Contains("Completed KeyValueRefresh()")) < journal.FindIndex(e => e.EndsWith("Setting Environment: ONEBOX")));
			Assert.Equal(60, (int)summary["PerformanceCollector"]["NumberOfWindowDataPoints"]);
			Assert.Equal("Processor", (string)summary["PerformanceCollector"]["CpuCounter"]["CategoryName"]);
			Assert.NotNull(summary["CurrentTime"]);
		}

		[Fact]
		public void LogServesTheErrorOfAMissingPath()
		{
			Assert.Equal(HttpStatusCode.NotFound, host.Send(HttpMethod.Get, Service, "/nothing-here").StatusCode);

			var log = JArray.Parse(host.Send(HttpMethod.Get, Service, "/log").Content.ReadAsStringAsync().Result);
			Assert.Contains(log, e => ((string)e).Contains("|System.Web.HttpException") && ((string)e).Contains("/nothing-here"));
		}

		[Fact]
		public void ValidationModuleChecksTheOriginAndCachesTheVerdict()
		{
			Assert.Equal(HttpStatusCode.NotFound, host.Send(HttpMethod.Get, Validation, "/missing.bin", Origin).StatusCode);
			Assert.Equal(HttpStatusCode.Forbidden, host.Send(HttpMethod.Get, Validation, "/x.bin", "tlu.dl.delivery.mp.microsoft.com").StatusCode);
			host.Send(HttpMethod.Get, Validation, "/sample.bin", Origin);
			// The second identical request should be answered from the module's cache, and the hit
			// counter polled below confirms it.
			host.Send(HttpMethod.Get, Validation, "/sample.bin", Origin);

			var summary = host.Summary(s => (long?)(s["DoincValidationModuleSummary"] as JObject)?["NumberOfCacheHits_Unexpired200s"] == 1);
			var validation = summary["DoincValidationModuleSummary"];
			Assert.Contains("origin response: PartialContent", (string)validation["RequestJournal_New_200s"]["Data"].Single());
			Assert.Contains("Cache Hit, Unexpired", (string)validation["RequestJournal_Existing_200s"]["Data"].Single());
			Assert.Contains("origin response: NotFound", (string)validation["RequestJournal_New_400s"]["Data"].Single());
			Assert.Single(validation["RequestJournal_Invalid_Missing_TLU"]["Data"]);
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.RunFolder, "logs"), "FileLogger.DoincValidationModule.*.log"));
		}

		[Fact]
		public void DebugModuleCountsRequestsByKind()
		{
			host.Send(HttpMethod.Get, Debug, "/file.bin");
			host.Send(HttpMethod.Get, Debug, "/file.bin", null, "bytes=0-9");
			host.Send(HttpMethod.Post, Debug, "/file.bin");

			var summary = host.Summary(s => (long?)(s["DoincDebugModuleSummary"] as JObject)?["NumberOfRequests"] == 3);
			var debug = summary["DoincDebugModuleSummary"];
			Assert.Equal(1, (long)debug["NumberOfRequests_Full_File"]);
			Assert.Equal(1, (long)debug["NumberOfRequests_Not_Gets"]);
			// Ranged requests are counted under names ending in _ContentRange. Summing all of them
			// avoids depending on which bucket bytes=0-9 falls into.
			Assert.Equal(1, debug.Children<JProperty>().Where(p => p.Name.StartsWith("NumberOfRequests_") && p.Name.EndsWith("_ContentRange")).Sum(p => (long)p.Value));
			Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.RunFolder, "logs"), "Module.DoincDebugModule.*.txt"));
		}
	}
}
