using System;
using System.IO;
using System.Net;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CacheNode.Tests
{
	/// <summary>
	/// A registry and a log folder of the tests' own, set up before anything reads them: the key
	/// both modules and the service read names the log folder, the ONEBOX environment and the node.
	/// </summary>
	static class TestEnvironment
	{
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cachenode-tests-" + Guid.NewGuid());
		public static readonly string LogFolder = Path.Combine(Folder, "logs");
		public const string RegistryRoot = @"Software\Microsoft\Delivery Optimization In-Network Cache";

		static TestEnvironment()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
			Directory.CreateDirectory(LogFolder);
			using (var key = Registry.LocalMachine.CreateSubKey(RegistryRoot))
			{
				key.SetValue("LogFolderPath", LogFolder);
				key.SetValue("IsDoincDebugModuleEnabled", "True");
				key.SetValue("Environment", "ONEBOX");
				key.SetValue("CacheNodeId", "node-1");
			}
		}

		public static void Ensure()
		{
		}

		public static string RepoRoot
		{
			get
			{
				var folder = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(folder, "start.sh")))
				{
					folder = Path.GetDirectoryName(folder.TrimEnd('/'));
				}
				return folder;
			}
		}

		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(250))
			{
				if (condition())
				{
					return true;
				}
			}
			return condition();
		}
	}

	/// <summary>
	/// An origin on this machine: /content.bin answers 206 to a range request, anything else 404.
	/// </summary>
	sealed class Origin : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		public int Requests;
		public readonly string Host;

		public Origin()
		{
			var port = 18500 + new Random().Next(1000);
			Host = "localhost:" + port;
			listener.Prefixes.Add("http://" + Host + "/");
			listener.Start();
			listener.BeginGetContext(Answer, null);
		}

		private void Answer(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(result);
				listener.BeginGetContext(Answer, null);
			}
			catch (Exception)
			{
				return;
			}
			Interlocked.Increment(ref Requests);
			context.Response.StatusCode = context.Request.Url.AbsolutePath == "/content.bin" ? 206 : 404;
			context.Response.Close();
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
