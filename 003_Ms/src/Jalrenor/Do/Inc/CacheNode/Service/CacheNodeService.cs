/*
 * Runs the cache node service: the constructor reads identity settings from the registry, then
 * Init starts a file logger, three 5-second timers and a key-value refresher whose callbacks build
 * a settings dictionary and swap in a new core. Two timers poll the log folder for the newest
 * summary file from the validation and debug modules and keep the last one read; the third prunes
 * old summary and log files. GetSummary merges the core's summary with those module summaries and
 * the service journal, under the same lock used for the core swap, and the summary and log routes
 * serve the results over OWIN.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Routing;
using System.Collections.Generic;
using DoincLog = Ms.Jalrenor.Do.Inc.CacheNode.Common.Log;
using NewtonsoftJson = Newtonsoft.Json;
using CircularJournal = Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.CircularJournal;
using FileLogger = Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule.FileLogger;

using Ms.Jalrenor.Do.Inc.CacheNode.Common;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Interfaces;
using Ms.Jalrenor.Do.Inc.CacheNode.Common.Types;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincValidationModule;
using Ms.Jalrenor.Do.Inc.CacheNode.Service.Handlers;
using Ms.Jalrenor.Do.Inc.CacheNode.Core;
using Ms.Jalrenor.Do.Inc.CacheNode.DoincDebugModule;
using Owin;

namespace Ms.Jalrenor.Do.Inc.CacheNode.Service
{
	/// <summary>
	/// Middleware that marks each response passing through it as not cacheable, so clients and
	/// proxies fetch it anew on each request.
	/// </summary>
	internal class OwinUse : Microsoft.Owin.OwinMiddleware
	{
		public OwinUse(Microsoft.Owin.OwinMiddleware next)
			: base(next)
		{ }

		/// <summary>
		/// Headers are set before calling the next component, because once that component starts
		/// writing the body the headers have gone out and can no longer change.
		/// </summary>
		public async override Task Invoke(Microsoft.Owin.IOwinContext context)
		{
			context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
			context.Response.Headers["Pragma"] = "no-cache";
			context.Response.Headers["Expires"] = "0";

			await Next.Invoke(context);
		}
	}

	/// <summary>
	/// Binds only the validation module's own types, which are all that its summary holds, so a
	/// summary file cannot have any other type created.
	/// </summary>
	internal class DoincValidationModuleSummaryBinder : System.Runtime.Serialization.SerializationBinder
	{
		/// <summary>
		/// Resolves the name only within the summary type's assembly; assemblyName appears only in
		/// the error message. An unknown name throws, which aborts the BinaryFormatter call in
		/// StreamLogs.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = typeof(DoincValidationModuleSummary).Assembly.GetType(typeName);
			if (type == null)
			{
				throw new System.Runtime.Serialization.SerializationException(String.Format("Type not allowed in a summary: {0}, {1}", typeName, assemblyName));
			}
			return type;
		}
	}

	public class CacheNodeService : BaseService
	{
		/// <summary>
		/// Each read semaphore lets one timer callback do its read at a time; a tick that arrives
		/// while the previous read still holds it gives up after one second.
		/// </summary>
		private SemaphoreSlim ReadDoincValidationModuleSummarySemaphore { get; set; }
		private SemaphoreSlim ReadDoincDebugModuleSummarySemaphore { get; set; }
		private SemaphoreSlim DeleteOldLogFilesSemaphore { get; set; }

		private static Timer ReadDoincValidationModuleSummaryTimer { get; set; }
		private static Timer ReadDoincDebugModuleSummaryTimer { get; set; }
		private static Timer DeleteOldLogFilesTimer { get; set; }

		/// <summary>
		/// Each cleanup pattern keeps this many newest files by creation time; for example, with 8
		/// matching files the 3 oldest are deleted.
		/// </summary>
		private static int NumberOfOldHttpModuleSummariesToRetain = 5;		// The number of summaries to retain, after old are deleted

		/// <summary>
		/// Static, so one core is shared by all service instances; KeyValueCacheChanged replaces it
		/// and GetSummary reads it, both under lock(this).
		/// </summary>
		public static ICacheNodeCore CoreInstance { get; set; }

		private string CacheNodeId { get; set; }
		private string CustomerId { get; set; }
		private string CustomerKey { get; set; }
		private string Environment { get; set; }
		private string XCid { get; set; }
		private string LogFolderPath { get; set; }

		private CircularJournal ServiceJournal { get; set; }
		private SummaryHandler SummaryHandler { get; set; }
		private RollingLogHandler RollingLogHandler { get; set; }
		/// <summary>
		/// Rebuilt as a new dictionary on each KeyValueRefresh and returned to the refresher.
		/// </summary>
		private Dictionary<string, string> Values { get; set; }
		private KeyValueCacheRefresher KeyValueCacheRefresher { get; set; }
		private int InitializedCount { get; set; }
		private FileLogger FileLogger { get; set; }
		private bool IsDoincDebugModuleEnabled { get; set; }
		/// <summary>
		/// Replaced by the validation timer with the content of the newest fresh summary file; Init
		/// sets an empty one first.
		/// </summary>
		private DoincValidationModuleSummary DoincValidationModuleSummary { get; set; }
		/// <summary>
		/// Stays null until the debug timer reads a fresh debug summary file.
		/// </summary>
		private DoincDebugModuleSummary DoincDebugModuleSummary { get; set; }

		public CacheNodeService()
		{
			// The journal is created first because LoadConfigSettings logs through Log, which
			// writes to it; FileLogger is still null here, so these early messages reach only the
			// journal.
			ServiceJournal = new CircularJournal(100);
			LoadConfigSettings(Log);
		}

		private static Newtonsoft.Json.JsonSerializerSettings jsonSettings = new Newtonsoft.Json.JsonSerializerSettings();

		public void Init()
		{
			// Created before anything else in Init so later Log calls also reach a file; (1024 *
			// 1024) * 2 = 2,097,152 is passed as its size argument.
			FileLogger = new FileLogger(
			  "CacheNodeService"
			  , LogFolderPath
			  , (1024 * 1024) * 2L);

			// Each semaphore is assigned before its timer is built, so a callback never finds it
			// null; every timer first fires after 5 seconds and then every 5 seconds.
			DeleteOldLogFilesSemaphore = new SemaphoreSlim(1);
			DeleteOldLogFilesTimer = new Timer(DeleteOldFiles, null, 5000, 5000);

			ReadDoincValidationModuleSummarySemaphore = new SemaphoreSlim(1);
			ReadDoincValidationModuleSummaryTimer = new Timer(ReadDoincValidationModuleSummary, null, 5000, 5000);
			ReadDoincDebugModuleSummarySemaphore = new SemaphoreSlim(1);
			ReadDoincDebugModuleSummaryTimer = new Timer(ReadDoincDebugModuleSummary, null, 5000, 5000);

			Log(String.Format("Started initializing service: {0}", GetType().FullName));

			// Gives GetSummary an empty validation summary to attach until the timer reads a fresh
			// file.
			DoincValidationModuleSummary = new DoincValidationModuleSummary();

			KeyValueCacheRefresher = new KeyValueCacheRefresher();
			// The refresher gets both callbacks: KeyValueRefresh builds the settings dictionary
			// and KeyValueCacheChanged acts on it by replacing the core.
			KeyValueCacheRefresher.Init(KeyValueCacheChanged, KeyValueRefresh);

			Log(String.Format("Completed initializing service: {0}", GetType().FullName));
		}

		/// <summary>
		/// Callback for changed key-value settings: it adds the registry identity values, then
		/// disposes the current core and builds a new one from the same dictionary. It returns
		/// false when that fails.
		/// </summary>
		protected async Task<bool> KeyValueCacheChanged(Dictionary<string, string> newCache)
		{
			await Task.Delay(0);
			Log("Started KeyValueCacheChanged()");

			// Forcibly add these settings so they are processed by the various cache nodes
			try
			{
				newCache["CacheNode_Core_CacheNodeId"] = CacheNodeId;
				newCache["CacheNode_Core_CustomerId"] = CustomerId;
				newCache["CacheNode_Core_CustomerKey"] = CustomerKey;
				newCache["CacheNode_Core_Environment"] = Environment;
				newCache["CacheNode_Core_XCid"] = XCid;

				SimpleFactory.SetKVI(newCache);

				// GetSummary takes the same lock, so it never sees the core half replaced.
				lock (this)
				{
					if (CoreInstance != null)
					{
						// The old core is disposed and cleared before the new one is built, so if
						// GetCacheNodeCore throws, CoreInstance stays null and GetSummary falls
						// back to an empty summary until a later change succeeds.
						CoreInstance.Dispose();
						CoreInstance = null;
					}

					CoreInstance = GetCacheNodeCore(newCache);
					// Init receives GetSummary as a callback into this service.
					CoreInstance.Init(newCache, GetSummary);
				}
			}
			catch (Exception exception)
			{
				var exceptionMsg = String.Format(
				  "Exception processing KeyValueCacheChanged: {0} : {1}"
				  , exception.Message
				  , exception.StackTrace);

				BaseService.LogException(new InvalidOperationException(exceptionMsg));
				Log(exceptionMsg);
				return false;
			}

			Log("Completed KeyValueCacheChanged()");
			return true;
		}

		public void Log(string message)
		{
			ServiceJournal.Add(message);
			if (FileLogger != null)
			{
				FileLogger.Log(message);
			}
		}

		protected async Task<Dictionary<string, string>> KeyValueRefresh()
		{
			Log("Started KeyValueCacheRefresh()");
			// A new dictionary each call, so keys from an earlier refresh never carry over.
			Values = new Dictionary<string, string> { };

			try
			{
				// Tracks the key being read so the inner catch can name it; it is still empty when
				// GeoHelper fails before any key is read.
				string key = string.Empty;
				// Entries added before a failure stay in Values and later keys are not read; for
				// example, if the first key read throws, DOINC_NOMATCH_POPULATION is missing from
				// the result.
				try
				{
					// Now populate stuff the cache nodes need
					new GeoHelper().PopulateNames(Values);

					key = "RALLETOR_LIVEOPSCFG:ServiceEndpoints:AppendedHosts:DOINC_Prod";
					// FileLogger.Log is passed directly, so this relies on Init having created
					// FileLogger.
					string valueOfKey = new KeyValueHelper(FileLogger.Log).Read(key);
					Values["CacheNode_CommandProcessor_AppendedHosts"] = valueOfKey;

					key = "DOINC_NOMATCH_POPULATION";
					valueOfKey = new KeyValueHelper(FileLogger.Log).Read(key);
					Values[key] = valueOfKey;
				}
				catch (Exception exception)
				{
					string exceptionMsg = String.Format(
					  "Exception reading key: {0} : {1} : {2}"
					  , key
					  , exception.Message
					  , exception.StackTrace);

					Log(exceptionMsg);
				}

				// Outside the inner try, so the debug flag is still added when key reads fail.
				if (IsDoincDebugModuleEnabled)
				{
					Values["DoincDebugModuleEnabled"] = true.ToString();
				}
			}
			catch (Exception exception)
			{
				string exceptionMsg = string.Format(
				  "Exception occurred during KeyValueRefresh(): {0} : {1}"
				  , exception.Message
				  , exception.StackTrace);

				Log(exceptionMsg);
			}

			Log("Completed KeyValueRefresh()");

			// Returned even after failures, holding whatever entries were added.
			return Values;
		}

		private ICacheNodeCore GetCacheNodeCore(Dictionary<string, string> values)
		{
			Log("GetCacheNodeCore(): Creating new core");
			// CacheNode_Core_Version selects the core; "v1" is passed as the fallback when the key
			// is absent.
			string requestedCacheNodeVersionString = DataCoercion.ParseValue<string>(values, "CacheNode_Core_Version", "v1");
			Log(String.Format("GetCacheNodeCore(): Requested core version string: {0}", requestedCacheNodeVersionString));

			Type type = CacheNodeCoreFactory.Instance.GetTypeForVersion(requestedCacheNodeVersionString);
			Log(String.Format("GetCacheNodeCore(): Factory resolved core version type: {0}", type));

			ICacheNodeCore cacheNodeCore = CacheNodeCoreFactory.Instance.CreateWithTypeName<ICacheNodeCore>(type.AssemblyQualifiedName);

			Type cacheNodeType = cacheNodeCore.GetType();
			Log(String.Format("GetCacheNodeCore(): Created core version type: {0}", cacheNodeType));

			// A mismatch is logged and recorded as an exception, but the created core is still
			// returned and used.
			if (type != cacheNodeType)
			{
				string exceptionMessage = String.Format("GetCacheNodeCore(): Requested core version could not be created:  RequestedVersion: {0}, FactoryResolvedType: {1}, CreatedType: {2}", requestedCacheNodeVersionString, type.FullName, cacheNodeType.FullName);
				Log(exceptionMessage);
				BaseService.LogException(new InvalidOperationException(exceptionMessage));
			}

			return cacheNodeCore;
		}

		private RouteCollection Routes = null;
		public void RegisterStandardRoutes(RouteCollection routes)
		{
			Routes = routes;

			// The handlers exist from the moment routes are registered, before Init, so the
			// summary route answers with an empty summary until a core is built.
			SummaryHandler = new SummaryHandler(this);
			RollingLogHandler = new RollingLogHandler();

			routes.MapOwinPath("summary", app =>
			{
				app.Run(SummaryHandler.Invoke);
			});

			routes.MapOwinPath("log", app =>
			{
				app.Run(RollingLogHandler.Invoke);
			});
		}

		public void RegisterCustomRoutes(RouteCollection routes)
		{
		}

		public CacheNodeSummary GetSummary()
		{
			CacheNodeSummary summary = null;

			try
			{
				lock (this)
				{
					// A core that is missing or not yet initialized yields a new empty summary, so
					// callers still get the module summaries and journal.
					if (CoreInstance != null && CoreInstance.IsInitialized)
					{
						summary = CoreInstance.GetSummary();
					}
					else
					{
						summary = new CacheNodeSummary();
					}

					summary.DoincValidationModuleSummary = DoincValidationModuleSummary;
					summary.DoincDebugModuleSummary = DoincDebugModuleSummary;
					summary.ServiceJournal = ServiceJournal.ToArrayDecending();
				}
			}
			catch (Exception exception)
			{
				string exceptionMessage = string.Format(
				  "Exception occurred while getting summary: {0} : {1}"
				  , exception.Message
				  , exception.StackTrace);

				BaseService.LogException(new InvalidOperationException(exceptionMessage));
				Log(exceptionMessage);
			}

			// Null when the core's GetSummary threw; otherwise the summary with module summaries
			// and journal attached, unless a later step failed.
			return summary;
		}

		/// <summary>
		/// Takes the registry reader's values once, at construction; KeyValueCacheChanged later
		/// writes the identity values into each new settings dictionary.
		/// </summary>
		private void LoadConfigSettings(LogDelegates.Log log)
		{
			DoincRegistryReader.LoadConfigSettings(Log);

			Environment = DoincRegistryReader.Environment;
			CacheNodeId = DoincRegistryReader.CacheNodeId;
			CustomerId = DoincRegistryReader.CustomerId;
			CustomerKey = DoincRegistryReader.CustomerKey;
			XCid = DoincRegistryReader.XCid;
			LogFolderPath = DoincRegistryReader.LogFolderPath;
			IsDoincDebugModuleEnabled = DoincRegistryReader.IsDoincDebugModuleEnabled;
		}

		private void StreamLogs(string searchPattern, string description, SemaphoreSlim semaphore)
		{
			bool acquired = false;
			try
			{
				try
				{
					// Waits up to one second; if a previous tick's read still holds the semaphore,
					// this tick reads nothing. Only an acquired semaphore is released in the
					// finally block.
					acquired = semaphore.WaitAsync(1000).Result;
					if (acquired)
					{
						string[] files = Directory.GetFiles(LogFolderPath, searchPattern);

						var fileInfos = from fn in files select new FileInfo(fn);
						// Newest first by creation time, so element 0 is the most recent file;
						// with no matches nothing changes.
						var orderedFileInfos = fileInfos.OrderByDescending(f => f.CreationTime);

						FileLogger.Log(string.Format(
						  "[{0}] Found {1} summary files"
						  , description
						  , orderedFileInfos.Count()));

						if (orderedFileInfos.Count() > 0)
						{
							FileInfo file = orderedFileInfos.ElementAt(0);

							// Age is measured in UTC. For example, a file created 25 hours earlier is
							// skipped as stale.
							var FileAge = DateTime.UtcNow - file.CreationTimeUtc;
							if (FileAge < TimeSpan.FromDays(1))
							{
								FileLogger.Log(string.Format(
								  "[{0}] Streaming summary ({1})"
								  , description
								  , file.FullName));

								var bytes = File.ReadAllBytes(file.FullName);

								// The debug module writes its summary as JSON, the validation module
								// with BinaryFormatter.
								if (searchPattern.StartsWith("Module.DoincDebugModule."))
								{
									DoincDebugModuleSummary = NewtonsoftJson.JsonConvert.DeserializeObject<DoincDebugModuleSummary>(System.Text.Encoding.UTF8.GetString(bytes), jsonSettings);
								}
								else
								{
									MemoryStream memoryStream = new MemoryStream(bytes);
									System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf =
									  new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
									bf.Binder = new DoincValidationModuleSummaryBinder();

									// The as cast yields null when the stream holds another type
									// from that assembly, and the stored summary then becomes
									// null.
									DoincValidationModuleSummary = bf.Deserialize(memoryStream) as DoincValidationModuleSummary;
								}
							}
							else
							{
								// A stale file leaves the summary read earlier in place.
								FileLogger.Log(string.Format(
								  "[{0}] Skipping streaming summary (too stale: {1} ({2}))"
								  , description
								  , FileAge
								  , file.FullName));
							}
						}
					}
				}
				catch (Exception exception)
				{
					// Read or parse failures keep the previous summary, since the field is
					// assigned only after a successful parse.
					string exceptionMessage = string.Format(
					  "[{0}] Exception occurred while reading summary {1} : {2}"
					  , description
					  , exception.Message
					  , exception.StackTrace);

					BaseService.LogException(new InvalidOperationException(exceptionMessage));
					Log(exceptionMessage);
				}
			}
			finally
			{
				if (acquired)
				{
					semaphore.Release();
				}
			}
		}

		public void ReadDoincValidationModuleSummary(object o)				// The Timer class only calls us with an object.
		{
			StreamLogs("Module.DoincValidationModule.*", "HTTP Validation Module", ReadDoincValidationModuleSummarySemaphore);
		}

		public void ReadDoincDebugModuleSummary(object o)						// The Timer class only calls us with an object.
		{
			StreamLogs("Module.DoincDebugModule.*", "HTTP Debug Module", ReadDoincDebugModuleSummarySemaphore);
		}

		/// <summary>
		/// Prunes four file patterns in turn, each keeping the newest
		/// NumberOfOldHttpModuleSummariesToRetain by creation time. A failure to list the folder
		/// ends the run for the remaining patterns, while a failed deletion is handled inside
		/// DeleteFile and the loop goes on.
		/// </summary>
		private void DeleteOldFiles(object o)
		{
			try
			{
				var fileInfos = from fn in Directory.GetFiles(LogFolderPath, "Module.DoincValidationModule.*") select new FileInfo(fn);
				var orderedFileInfos = fileInfos.OrderByDescending(f => f.CreationTime).Skip(NumberOfOldHttpModuleSummariesToRetain);

				foreach (FileInfo file in orderedFileInfos)
					DeleteFile(file);

				fileInfos = from fn in Directory.GetFiles(LogFolderPath, "Module.DoincDebugModule.*") select new FileInfo(fn);
				orderedFileInfos = fileInfos.OrderByDescending(f => f.CreationTime).Skip(NumberOfOldHttpModuleSummariesToRetain);

				foreach (FileInfo file in orderedFileInfos)
					DeleteFile(file);

				fileInfos = from fn in Directory.GetFiles(LogFolderPath, "FileLogger.DoincValidationModule.*.log") select new FileInfo(fn);
				orderedFileInfos = fileInfos.OrderByDescending(f => f.CreationTime).Skip(NumberOfOldHttpModuleSummariesToRetain);

				foreach (FileInfo file in orderedFileInfos)
					DeleteFile(file);

				fileInfos = from fn in Directory.GetFiles(LogFolderPath, "FileLogger.DoincDebugModule.*.log") select new FileInfo(fn);
				orderedFileInfos = fileInfos.OrderByDescending(f => f.CreationTime).Skip(NumberOfOldHttpModuleSummariesToRetain);

				foreach (FileInfo file in orderedFileInfos)
					DeleteFile(file);
			}
			catch (Exception exception)
			{
				var exceptionMessage = String.Format("DeleteOldFiles has thrown an exception: {0}", exception);
				FileLogger.Log(exceptionMessage);
			}
		}

		/// <summary>
		/// Logs a failed deletion through BaseService so one file that cannot be deleted does not
		/// stop the cleanup loop.
		/// </summary>
		private void DeleteFile(FileInfo file)
		{
			try
			{
				file.Delete();
			}
			catch (Exception exception)
			{
				BaseService.LogException(exception, null, String.Format("An exception has occurred while deleting a log file at: {0}", file.FullName));
			}
		}
	}
}
