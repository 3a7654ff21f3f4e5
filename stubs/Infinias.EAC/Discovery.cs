// Stand-in for the device discovery framework of the Infinias EAC server (Infinias.EAC.RuleAction.Discovery):
// the base classes of the discovery and device controllers, devices and their configuration, the contracts
// that render configuration and progress pages, and the attributes that describe a controller's RADL.
// Only what the CalraNia plug-in calls, and the discovery hooks that the server stand-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HttpServer.MVC.Controllers;
using HttpServer.MVC.Templates;
using log4net;
using Newtonsoft.Json;
using WebSerializer;

namespace Infinias.EAC.RuleAction.Discovery
{
	/// <summary>What the server calls on each controller of a plug-in once it is loaded.</summary>
	public interface IDeviceDiscovery
	{
		void BeginDiscoverDevice();

		void EndDiscoverDevice();
	}

	public abstract class ControllerBase<T> : RequestController, IDeviceDiscovery where T : ControllerBase<T>
	{
		protected ControllerBase()
		{
		}

		protected ControllerBase(T controller)
		{
		}

		public virtual void BeginDiscoverDevice()
		{
		}

		public virtual void EndDiscoverDevice()
		{
		}
	}

	/// <summary>The server's database: a file for each controller in this folder.</summary>
	public static class Database
	{
		public static string Folder = "data";
	}

	public class DeviceContainer<TDevice>
	{
		public DeviceContainer()
		{
			Devices = new List<TDevice>();
		}

		public List<TDevice> Devices { get; private set; }
	}

	public abstract class DevicesControllerBase<TController, TDevice> : ControllerBase<TController>
		where TController : DevicesControllerBase<TController, TDevice>
		where TDevice : DeviceInstance<TDevice>
	{
		protected Serializer _serializer = new Serializer();

		protected DevicesControllerBase()
		{
			DeviceContainer = new DeviceContainer<TDevice>();
			Logfile = LogManager.GetLogger(GetType());
			LoginRetryDelay = 30;
		}

		/// <summary>A copy for one request: it shares the devices and the settings of the controller.</summary>
		protected DevicesControllerBase(TController controller) : base(controller)
		{
			DeviceContainer = controller.DeviceContainer;
			Name = controller.Name;
			CreateUIPath = controller.CreateUIPath;
			Logfile = controller.Logfile;
			LoginRetryDelay = controller.LoginRetryDelay;
		}

		public string Name { get; set; }

		public string CreateUIPath { get; set; }

		public ILog Logfile { get; set; }

		/// <summary>Seconds to wait before trying the database again.</summary>
		public int LoginRetryDelay { get; set; }

		public DeviceContainer<TDevice> DeviceContainer { get; private set; }

		public abstract void BeginDiscoverDevices();

		public abstract void EndDiscoverDevices();

		public override void BeginDiscoverDevice()
		{
			BeginDiscoverDevices();
		}

		public override void EndDiscoverDevice()
		{
			EndDiscoverDevices();
		}

		private string DataFile
		{
			get { return Path.Combine(Database.Folder, GetType().FullName + ".json"); }
		}

		/// <summary>What was saved for this controller, null where nothing was.</summary>
		public T GetPersistentData<T>()
		{
			return File.Exists(DataFile) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(DataFile)) : default(T);
		}

		public void SetPersistentData(object data)
		{
			Directory.CreateDirectory(Database.Folder);
			File.WriteAllText(DataFile, JsonConvert.SerializeObject(data, Formatting.Indented));
		}

		public TDevice GetDeviceFromId(string id)
		{
			return DeviceContainer.Devices.FirstOrDefault(d => id != null && d.Id == id);
		}

		public TDevice GetDeviceFromId(DeviceIdContract contract)
		{
			return GetDeviceFromId(contract.DeviceId);
		}

		protected string GetDevicesInstancesNames(MethodBase method)
		{
			Logfile.DebugFormat("{0}: listing the devices' names", method.Name);
			return Page(d => new NameValuePair(d.Name, d.Id));
		}

		protected string GetDevicesInstancesConfiguration()
		{
			return Page(d => new
			{
				d.Id,
				d.Name,
				Inputs = d.DeviceConfiguration.Inputs == null ? null : d.DeviceConfiguration.Inputs.Values,
				Outputs = d.DeviceConfiguration.Outputs == null ? null : d.DeviceConfiguration.Outputs.Values
			});
		}

		/// <summary>One page (query start and pagesize) of the devices (all, or that of query deviceid), as JSON.</summary>
		private string Page(Func<TDevice, object> select)
		{
			PageQuery query = _serializer.Deserialize<PageQuery>(Request.QueryString.ToString(true), SerializeFormat.UrlEncoded);
			var devices = DeviceContainer.Devices.Where(d => query.DeviceId == null || d.Id == query.DeviceId);
			return JsonConvert.SerializeObject(devices.Skip(query.Start).Take(query.PageSize).Select(select));
		}

		private class PageQuery
		{
			public PageQuery()
			{
				PageSize = 100;
			}

			public int Start { get; set; }

			public int PageSize { get; set; }

			public string DeviceId { get; set; }
		}

		/// <summary>The controller's RADL: its [RadlMethod] indexes with their verbs, URIs and arguments, as JSON.</summary>
		protected string GetRadl()
		{
			var radl = from method in GetType().GetMethods()
					   from radlMethod in method.GetCustomAttributes<RadlMethodAttribute>()
					   let route = Routing.Route(method)
					   orderby radlMethod.Index
					   select new
					   {
						   radlMethod.Index,
						   radlMethod.Description,
						   Verb = route[0],
						   Uri = route[1],
						   Arguments = method.GetCustomAttributes<RadlArgumentAttribute>().Where(a => a.Index == radlMethod.Index),
						   FixedArguments = method.GetCustomAttributes<FixedArgumentAttribute>().Where(a => a.Index == radlMethod.Index).Select(a => a.Argument)
					   };
			return JsonConvert.SerializeObject(radl);
		}
	}

	public class DeviceInstance<T> where T : DeviceInstance<T>
	{
		[JsonProperty]
		private Credentials _credentials;

		public DeviceInstance()
		{
		}

		public DeviceInstance(string name, string ipAddress, string macAddress, int port, bool enabled, DeviceConfiguration configuration)
		{
			Name = name;
			IPAddress = ipAddress;
			Port = port;
			DeviceConfiguration = configuration;
		}

		public string Id { get; set; }

		public string Name { get; set; }

		public string IPAddress { get; set; }

		public int Port { get; set; }

		public DeviceConfiguration DeviceConfiguration { get; set; }

		public Credentials GetCredentials()
		{
			return _credentials;
		}

		public void SetCredentials(Credentials credentials)
		{
			_credentials = credentials;
		}
	}

	public class DeviceConfiguration
	{
		public DeviceConfiguration(IOConfiguration inputs, IOConfiguration outputs, string configurationPageUri)
		{
			Inputs = inputs;
			Outputs = outputs;
			ConfigurationPageUri = configurationPageUri;
		}

		public IOConfiguration Inputs { get; private set; }

		public IOConfiguration Outputs { get; private set; }

		public string ConfigurationPageUri { get; private set; }
	}

	public class IOConfiguration
	{
		public IOConfiguration(List<NameValuePair> values)
		{
			Values = values;
		}

		public List<NameValuePair> Values { get; private set; }
	}

	public class NameValuePair
	{
		public NameValuePair(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public string Value { get; private set; }
	}

	public class Credentials
	{
		public Credentials(string username, string password)
		{
			Username = username;
			Password = password;
		}

		public string Username { get; private set; }

		public string Password { get; private set; }
	}

	public enum RenderMode
	{
		Default,
		Editor,
		RenderFull,
		RenderInputFields
	}

	internal static class Page
	{
		/// <summary>The body as a whole page, or alone where only the fields are asked for.</summary>
		public static string Render(RenderMode mode, string body)
		{
			return mode == RenderMode.RenderInputFields ? body : "<html><body>" + body + "</body></html>";
		}
	}

	public abstract class CustomConfigurationBase<TContract, TDevice> : SerializableContract<TContract>
	{
		public const string HttpError404 = "<html><body><h1>404 Not Found</h1></body></html>";

		/// <summary>A contract for a new device (any mode but Editor) carries Create "1".</summary>
		protected CustomConfigurationBase(RenderMode mode)
		{
			Create = mode == RenderMode.Editor ? "0" : "1";
		}

		public string Id { get; set; }

		public string Username { get; set; }

		public string Password { get; set; }

		public string ErrorText { get; set; }

		public string DefaultHtmlPage { get; set; }

		public string Create { get; set; }

		public virtual bool Validate()
		{
			return true;
		}

		public string RenderPage()
		{
			return RenderPage(DefaultHtmlPage);
		}

		/// <summary>The view file, found beside the assembly of the contract, rendered with this contract.</summary>
		public string RenderPage(string viewFile)
		{
			string folder = Path.GetDirectoryName(GetType().Assembly.Location);
			return StringTemplate.Render(File.ReadAllText(Path.Combine(folder, viewFile)), this);
		}

		public string RenderConfigCompletetPage(RenderMode mode)
		{
			return Page.Render(mode, "<p>The configuration is complete.</p>");
		}
	}

	public class CreatePendingContract
	{
		private const string View = "<div style=\"background-color:$BackgroundColor$; background-image:url('$Watermark$')\"><p>$ProgressMessage$</p>" +
			"<form method=\"post\" action=\"$ProgressMethod$\"><input type=\"hidden\" name=\"PendingDeviceId\" value=\"$PendingDeviceId$\"/></form>" +
			"<script>setTimeout(function () { document.forms[document.forms.length - 1].submit(); }, $RefreshRate$);</script></div>";

		private readonly RenderMode _mode;

		public CreatePendingContract() : this(RenderMode.RenderFull)
		{
		}

		public CreatePendingContract(RenderMode mode)
		{
			_mode = mode;
		}

		public string PendingDeviceId { get; set; }

		/// <summary>Milliseconds before the page asks for the progress again.</summary>
		public int RefreshRate { get; set; }

		public string ProgressMessage { get; set; }

		/// <summary>The URI that the page posts PendingDeviceId to.</summary>
		public string ProgressMethod { get; set; }

		public string BackgroundColor { get; set; }

		public string Watermark { get; set; }

		/// <summary>The file, in the folder beside the controller's assembly, as a data URI.</summary>
		public string ImageToBase64(RequestController controller, string file, string type, string folder)
		{
			string path = Path.Combine(Path.GetDirectoryName(controller.GetType().Assembly.Location), folder, file);
			return "data:image/" + type + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
		}

		public string RenderPage()
		{
			return RenderPage(_mode);
		}

		public string RenderPage(RenderMode mode)
		{
			return Page.Render(mode, StringTemplate.Render(View, this));
		}
	}

	public class CreatePendingContractContainer<T>
	{
		public T DeviceContract { get; set; }

		public CreatePendingContract PendingContract { get; set; }

		public Thread Thread { get; set; }

		public bool Success { get; set; }
	}

	public class DeviceIdContract
	{
		public string DeviceId { get; set; }
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class RadlMethodAttribute : Attribute
	{
		public RadlMethodAttribute(int index, string description)
		{
			Index = index;
			Description = description;
		}

		public int Index { get; private set; }

		public string Description { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class FixedArgumentAttribute : Attribute
	{
		public FixedArgumentAttribute(int index, string argument)
		{
			Index = index;
			Argument = argument;
		}

		public int Index { get; private set; }

		/// <summary>"name=value", sent as it is.</summary>
		public string Argument { get; private set; }
	}

	/// <summary>An argument of a RADL method: realized, the user gives its value; unrealized, chosen from ValuesUri.</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public abstract class RadlArgumentAttribute : Attribute
	{
		protected RadlArgumentAttribute(int index, string label, string name, bool required, bool multiple, string description)
		{
			Index = index;
			Label = label;
			Name = name;
			Required = required;
			Multiple = multiple;
			Description = description;
		}

		[JsonIgnore]
		public override object TypeId
		{
			get { return base.TypeId; }
		}

		public string Kind
		{
			get { return GetType().Name.Replace("ArgumentAttribute", string.Empty); }
		}

		public int Index { get; private set; }

		public string Label { get; private set; }

		public string Name { get; private set; }

		public bool Required { get; private set; }

		public bool Multiple { get; private set; }

		public string Description { get; private set; }
	}

	public class RealizedArgumentAttribute : RadlArgumentAttribute
	{
		public RealizedArgumentAttribute(int index, string label, string name, bool required, bool multiple, string description)
			: base(index, label, name, required, multiple, description)
		{
		}
	}

	public class UnrealizedArgumentAttribute : RadlArgumentAttribute
	{
		public UnrealizedArgumentAttribute(int index, string label, string name, bool required, bool multiple, string description, string valuesUri)
			: base(index, label, name, required, multiple, description)
		{
			ValuesUri = valuesUri;
		}

		public string ValuesUri { get; private set; }
	}
}
