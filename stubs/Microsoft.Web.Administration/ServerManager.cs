// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which no registry here
// serves and whose host does not run here: only the members that the site installer calls. The
// sites and application pools live in one XML file, named by the environment variable
// SERVER_MANAGER_CONFIG, else ServerManager.xml in the working folder. A new ServerManager loads
// it, and CommitChanges writes it back; it holds nothing open, so Dispose has nothing to release.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	public class ServerManager : IDisposable
	{
		private readonly string path = Environment.GetEnvironmentVariable("SERVER_MANAGER_CONFIG") ?? "ServerManager.xml";

		public ServerManager()
		{
			Sites = new SiteCollection();
			ApplicationPools = new ApplicationPoolCollection();
			if (!File.Exists(path))
			{
				return;
			}

			var document = XDocument.Load(path);
			foreach (var element in document.Root.Element("sites").Elements("site"))
			{
				var site = new Site((string)element.Attribute("name"), (string)element.Attribute("physicalPath"));
				site.ApplicationDefaults.ApplicationPoolName = (string)element.Attribute("applicationPool");
				foreach (var binding in element.Elements("binding"))
				{
					site.Bindings.Add((string)binding.Attribute("bindingInformation"), (string)binding.Attribute("protocol"));
				}
				Sites.Items.Add(site);
			}
			foreach (var element in document.Root.Element("applicationPools").Elements("add"))
			{
				var pool = ApplicationPools.Add((string)element.Attribute("name"));
				pool.StartMode = (StartMode)Enum.Parse(typeof(StartMode), (string)element.Attribute("startMode"));
				pool.ProcessModel.IdentityType = (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), (string)element.Attribute("identityType"));
				pool.ProcessModel.IdleTimeout = (TimeSpan)element.Attribute("idleTimeout");
			}
		}

		public SiteCollection Sites { get; private set; }

		public ApplicationPoolCollection ApplicationPools { get; private set; }

		public void CommitChanges()
		{
			new XDocument(new XElement("configuration",
				new XElement("sites", Sites.Select(site => new XElement("site",
					new XAttribute("name", site.Name),
					new XAttribute("physicalPath", site.PhysicalPath),
					new XAttribute("applicationPool", site.ApplicationDefaults.ApplicationPoolName ?? string.Empty),
					site.Bindings.Items.Select(binding => new XElement("binding",
						new XAttribute("bindingInformation", binding.BindingInformation),
						new XAttribute("protocol", binding.Protocol)))))),
				new XElement("applicationPools", ApplicationPools.Select(pool => new XElement("add",
					new XAttribute("name", pool.Name),
					new XAttribute("startMode", pool.StartMode),
					new XAttribute("identityType", pool.ProcessModel.IdentityType),
					new XAttribute("idleTimeout", pool.ProcessModel.IdleTimeout)))))).Save(path);
		}

		public void Dispose()
		{
		}
	}

	public class SiteCollection : IEnumerable<Site>
	{
		internal readonly List<Site> Items = new List<Site>();

		/// <summary>
		/// The new site gets the default binding for the port: all addresses, no host name, http.
		/// </summary>
		public Site Add(string name, string physicalPath, int port)
		{
			var site = new Site(name, physicalPath);
			site.Bindings.Add(string.Format("*:{0}:", port), "http");
			Items.Add(site);
			return site;
		}

		public void Remove(Site site)
		{
			Items.Remove(site);
		}

		public IEnumerator<Site> GetEnumerator()
		{
			return Items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class Site
	{
		internal Site(string name, string physicalPath)
		{
			Name = name;
			PhysicalPath = physicalPath;
			Bindings = new BindingCollection();
			ApplicationDefaults = new ApplicationDefaults();
		}

		public string Name { get; private set; }

		internal string PhysicalPath { get; private set; }

		public BindingCollection Bindings { get; private set; }

		public ApplicationDefaults ApplicationDefaults { get; private set; }
	}

	public class ApplicationDefaults
	{
		public string ApplicationPoolName { get; set; }
	}

	/// <summary>
	/// Unlike the library's collection, which can be enumerated and indexed, this stub offers only
	/// Count, Add and RemoveAt.
	/// </summary>
	public class BindingCollection
	{
		internal readonly List<Binding> Items = new List<Binding>();

		public int Count
		{
			get { return Items.Count; }
		}

		public Binding Add(string bindingInformation, string protocol)
		{
			var binding = new Binding { BindingInformation = bindingInformation, Protocol = protocol };
			Items.Add(binding);
			return binding;
		}

		public void RemoveAt(int index)
		{
			Items.RemoveAt(index);
		}
	}

	public class Binding
	{
		/// <summary>
		/// Internal here, while the library makes BindingInformation and Protocol public, so code
		/// outside this assembly cannot read them.
		/// </summary>
		internal string BindingInformation { get; set; }

		internal string Protocol { get; set; }
	}

	public class ApplicationPoolCollection : IEnumerable<ApplicationPool>
	{
		private readonly List<ApplicationPool> items = new List<ApplicationPool>();

		public ApplicationPool this[string name]
		{
			get { return items.FirstOrDefault(pool => string.Equals(pool.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public ApplicationPool Add(string name)
		{
			var pool = new ApplicationPool(name);
			items.Add(pool);
			return pool;
		}

		public void Remove(ApplicationPool pool)
		{
			items.Remove(pool);
		}

		public IEnumerator<ApplicationPool> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	public class ApplicationPool
	{
		internal ApplicationPool(string name)
		{
			Name = name;
			ProcessModel = new ApplicationPoolProcessModel();
		}

		public string Name { get; private set; }

		public StartMode StartMode { get; set; }

		public ApplicationPoolProcessModel ProcessModel { get; private set; }
	}

	public class ApplicationPoolProcessModel
	{
		public ProcessModelIdentityType IdentityType { get; set; }

		/// <summary>
		/// A new pool here starts with a zero idle timeout, unlike IIS, whose default is twenty
		/// minutes.
		/// </summary>
		public TimeSpan IdleTimeout { get; set; }
	}

	/// <summary>
	/// OnDemand is what a new pool starts with.
	/// </summary>
	public enum StartMode
	{
		OnDemand,
		AlwaysRunning
	}

	/// <summary>
	/// ApplicationPoolIdentity is what a new pool starts with.
	/// </summary>
	public enum ProcessModelIdentityType
	{
		/// <summary>
		/// Only two of the library's identity types, and numbered differently: the library has
		/// ApplicationPoolIdentity as 4 and LocalSystem as 0, so numeric casts differ from the
		/// library's, while names written to the XML still match.
		/// </summary>
		ApplicationPoolIdentity,
		LocalSystem
	}
}
