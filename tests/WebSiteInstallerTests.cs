/*
 * Tests for the site installer, which writes sites and application pools into an XML file whose
 * path comes from the SERVER_MANAGER_CONFIG variable. Each test instance points that variable at a
 * fresh temporary file and clears it on disposal. One test calls the installer in process and
 * reads the XML back. The other runs the installer assembly as a program under mono and checks
 * that bad arguments leave the file unchanged.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ms.Jalrenor.Do.Inc.WebSiteInstaller;
using Xunit;

namespace CacheNode.Tests
{
	public class WebSiteInstallerTests : IDisposable
	{
		private readonly string configPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		public WebSiteInstallerTests()
		{
			Environment.SetEnvironmentVariable("SERVER_MANAGER_CONFIG", configPath);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("SERVER_MANAGER_CONFIG", null);
		}

		[Fact]
		public void CreateSiteReplacesTheSiteAndPoolOfTheSameNameAndKeepsTheOthers()
		{
			var installer = new SiteInstaller();
			installer.CreateSite("Other", "OtherPool", "/srv/other", "81");
			installer.CreateSite("CacheNodeService", "CacheNodePool", "/srv/old", "8080");
			// This call differs from the previous one only in case. It replaces that site and pool
			// instead of adding new ones, and the new lower-case names are kept.
			installer.CreateSite("cachenodeservice", "cachenodepool", "/srv/cachenode", "9090");

			var config = XDocument.Load(configPath).Root;
			var sites = config.Element("sites").Elements("site").ToList();
			var pools = config.Element("applicationPools").Elements("add").ToList();
			Assert.Equal(new[] { "Other", "cachenodeservice" }, sites.Select(s => (string)s.Attribute("name")));
			Assert.Equal(new[] { "OtherPool", "cachenodepool" }, pools.Select(p => (string)p.Attribute("name")));

			var site = sites[1];
			Assert.Equal("/srv/cachenode", (string)site.Attribute("physicalPath"));
			Assert.Equal("cachenodepool", (string)site.Attribute("applicationPool"));
			var binding = site.Elements("binding").Single();
			Assert.Equal("*:9090:", (string)binding.Attribute("bindingInformation"));
			Assert.Equal("http", (string)binding.Attribute("protocol"));
			Assert.Equal("AlwaysRunning", (string)pools[1].Attribute("startMode"));
			Assert.Equal("LocalSystem", (string)pools[1].Attribute("identityType"));
			// The pool is expected to start on its own, run as the local system and never time out
			// when idle.
			Assert.Equal(TimeSpan.Zero, (TimeSpan)pools[1].Attribute("idleTimeout"));
		}

		[Theory]
		[InlineData("CacheNodeService CacheNodePool /srv/cachenode")]
		[InlineData("CacheNodeService \" \" /srv/cachenode 8080")]
		[InlineData("CacheNodeService CacheNodePool /srv/cachenode eighty")]
		public void BadArgumentsArePrintedAndExitWithOne(string arguments)
		{
			// A known good config is written first, so the file can be compared as text after the
			// failing run.
			new SiteInstaller().CreateSite("CacheNodeService", "CacheNodePool", "/srv/cachenode", "8080");
			var before = File.ReadAllText(configPath);

			// CodeBase is a file URI, and LocalPath turns it into a path mono can load.
			var info = new ProcessStartInfo("mono", "\"" + new Uri(typeof(SiteInstaller).Assembly.CodeBase).LocalPath + "\" " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			info.EnvironmentVariables["SERVER_MANAGER_CONFIG"] = configPath;
			using (var process = Process.Start(info))
			{
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();

				// Only three arguments, a blank pool name or a port that is not a number each end
				// with exit code 1 and the error message on standard output.
				Assert.Equal(1, process.ExitCode);
				Assert.Contains("An exception has occurred attempting to create the Cache Node Service web site", output);
			}
			Assert.Equal(before, File.ReadAllText(configPath));
		}
	}
}
