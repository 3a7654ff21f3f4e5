using System;
using System.IO;
using System.Linq;
using System.Threading;
using Infinias.EAC.RuleAction;
using Infinias.EAC.RuleAction.Discovery;
using Xunit;

namespace CalraNia.HDVR.Tests
{
	/// <summary>
	/// The plug-in as the server stand-in loads it from the tests' folder, with a recorder (the evAPI stand-in)
	/// at 127.0.0.1:22609, user admin, password secret, cameras 1 and 2, and a data folder of its own.
	/// </summary>
	public abstract class ServerTest : IDisposable
	{
		protected const string Uri = "/CalraNia/HDVR/HDVR/";
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder, data and
		/// recorder log.
		/// </summary>
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		protected WebServer Server;

		protected ServerTest()
		{
			Directory.CreateDirectory(Folder);
			SetRecorderPassword("secret");
			Environment.SetEnvironmentVariable("EVAPI_RECORDER", Path.Combine(Folder, "recorder.conf"));
			// This folder is left uncreated, because SetupTests expects it to appear only once a
			// recorder is saved.
			Database.Folder = Path.Combine(Folder, "data");
			// Start comes last, so the plug-in loads with the recorder file and this test's data
			// folder already in place.
			Start();
		}

		protected void Start()
		{
			// Each call replaces Server with a new one, as a restart would.
			Server = new WebServer(AppDomain.CurrentDomain.BaseDirectory);
		}

		protected void SetRecorderPassword(string password)
		{
			// The camera names and numbers here are the Outputs that ConfigurationListsTheCameras
			// expects.
			File.WriteAllText(Path.Combine(Folder, "recorder.conf"), "host 127.0.0.1\nport 22609\nuser admin\npassword " + password +
				"\ncamera 1 Front Door\ncamera 2 Lobby\nlog " + Path.Combine(Folder, "recorder.log") + "\n");
		}

		/// <summary>What the recorder did, a line a change.</summary>
		protected string[] RecorderLog()
		{
			string file = Path.Combine(Folder, "recorder.log");
			// The log is empty until the recorder first writes to it.
			return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
		}

		protected bool WaitForRecorder(string line)
		{
			// This polls up to 50 times at 100 ms, about 5 seconds, before giving up.
			for (int i = 0; i < 50 && !RecorderLog().Contains(line); i++)
				Thread.Sleep(100);
			return RecorderLog().Contains(line);
		}

		protected string Get(string path, string query = "")
		{
			// Answer is called directly, with no HTTP, so an unknown route gives null and a
			// controller's exception reaches the test.
			return Server.Answer("GET", path, query, "");
		}

		protected string Send(string verb, string path, string form)
		{
			return Server.Answer(verb, path, "", form);
		}

		/// <summary>Posts the create form, then its progress until the connection ends; the last page.</summary>
		protected string CreateRecorder(string password, string id = "")
		{
			// An empty Id creates a new recorder, and a given Id edits that one.
			string page = Send("POST", Uri + "Create", "IPAddress=127.0.0.1&Port=22609&Username=admin&Password=" + password + "&Id=" + id + "&Create=1");
			Assert.Contains("Connecting to 127.0.0.1", page);
			while (page.Contains("Please wait"))
			{
				Thread.Sleep(50);
				// Progress is asked for by the recorder's address.
				page = Send("POST", Uri + "Create/Progress", "PendingDeviceId=127.0.0.1");
			}
			return page;
		}

		public void Dispose()
		{
			Directory.Delete(Folder, true);
		}
	}
}
