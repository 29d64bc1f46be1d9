// Stand-in for the geo and key-value service that the cache node service reads its settings
// from. It reads its data file on each request, so that an edit shows at the node's next refresh:
//   GET /geo/        the geo document, {"KeyValueEndpoint": ...} as the file names it
//   GET /kv/         every name and value of the file's "Values", as one JSON object
//   GET /kv/<key>    one key's value as text, 404 for a key the file doesn't hold
// Usage: mono GeoKeyValueService.exe <data file> [prefix, default http://localhost:10080/]
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace GeoKeyValueService
{
	class Program
	{
		static void Main(string[] args)
		{
			var dataFile = args[0];
			var listener = new HttpListener();
			listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://localhost:10080/");
			listener.Start();
			Console.WriteLine("Serving {0} at {1}", dataFile, string.Join(" ", listener.Prefixes));

			while (true)
			{
				var context = listener.GetContext();
				var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
				int status = 404;
				string body = null;
				try
				{
					var data = JObject.Parse(File.ReadAllText(dataFile));
					var values = (JObject)data["Values"];
					if (path == "/geo/")
					{
						body = new JObject(new JProperty("KeyValueEndpoint", data["KeyValueEndpoint"])).ToString();
					}
					else if (path == "/kv/")
					{
						body = values.ToString();
					}
					else if (path.StartsWith("/kv/") && values[path.Substring(4)] != null)
					{
						body = (string)values[path.Substring(4)];
					}
					status = body == null ? 404 : 200;
				}
				catch (Exception exception)
				{
					status = 500;
					body = exception.Message;
				}

				Console.WriteLine("{0} {1}", status, path);
				context.Response.StatusCode = status;
				var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			}
		}
	}
}
