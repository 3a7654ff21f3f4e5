// Stand-in for the Infinias EAC rule and action server, the host program of the plug-in: it loads the plug-ins
// of a folder through MEF, starts their controllers' device discovery, and answers HTTP on 127.0.0.1 with
// their controllers' methods (HttpServer.MVC.Controllers.Routing names them).
// Usage: mono Infinias.EAC.exe PORT PLUGIN_FOLDER DATA_FOLDER
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using HttpServer.MVC.Controllers;
using Infinias.EAC.RuleAction.Discovery;
using Infinias.EAC.RuleAction.WebServerPlugin;
using log4net.Config;

namespace Infinias.EAC.RuleAction
{
	public class WebServer
	{
		private readonly List<RequestController> _controllers;

		/// <summary>Loads the plug-in exported as "CalraNia" from the folder and starts its controllers' discovery.</summary>
		public WebServer(string pluginFolder)
		{
			var plugins = new CompositionContainer(new DirectoryCatalog(Path.GetFullPath(pluginFolder))).GetExportedValues<IWebServerPlugin>("CalraNia");
			_controllers = plugins.SelectMany(p => p.Controllers).ToList();
			foreach (IDeviceDiscovery discovery in _controllers.OfType<IDeviceDiscovery>())
			{
				discovery.BeginDiscoverDevice();
				discovery.EndDiscoverDevice();
			}
		}

		public IList<RequestController> Controllers
		{
			get { return _controllers; }
		}

		/// <summary>
		/// The answer of the controller method that the verb and path name, run on a clone of its controller
		/// that holds the query and the form; null where no method has that name.
		/// </summary>
		public string Answer(string verb, string path, string query, string form)
		{
			foreach (RequestController controller in _controllers)
				foreach (MethodInfo method in controller.GetType().GetMethods())
				{
					string[] route = Routing.Route(method);
					if (route == null || method.ReturnType != typeof(string) || method.GetParameters().Length > 0
						|| !route[0].Equals(verb, StringComparison.OrdinalIgnoreCase) || !route[1].Equals(path, StringComparison.OrdinalIgnoreCase))
						continue;
					RequestController clone = (RequestController)controller.Clone();
					clone.Request = new HttpRequest(query, form);
					try
					{
						return (string)method.Invoke(clone, null);
					}
					catch (TargetInvocationException ex)
					{
						throw ex.InnerException;
					}
				}
			return null;
		}

		private void Serve(HttpListenerContext context)
		{
			string answer;
			try
			{
				string form = new StreamReader(context.Request.InputStream).ReadToEnd();
				answer = Answer(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Url.Query.TrimStart('?'), form);
				if (answer == null)
				{
					context.Response.StatusCode = 404;
					answer = "Not found";
				}
			}
			catch (Exception ex)
			{
				context.Response.StatusCode = 500;
				answer = ex.Message;
			}
			byte[] body = Encoding.UTF8.GetBytes(answer);
			context.Response.ContentType = answer.StartsWith("{") || answer.StartsWith("[") ? "application/json" : "text/html; charset=utf-8";
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		public static void Main(string[] args)
		{
			BasicConfigurator.Configure();
			Database.Folder = args[2];
			WebServer server = new WebServer(args[1]);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:{0}/", args[0]);
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => server.Serve(context));
			}
		}
	}
}
