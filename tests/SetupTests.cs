/*
 * These tests go through the create form and its progress polling, then read back the names list,
 * the configuration JSON and page, and the file the controller saves. Every test gets its own
 * temporary data folder from ServerTest, so each one starts with no saved recorders.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Infinias.EAC.RuleAction.Discovery;
using Xunit;

namespace CalraNia.HDVR.Tests
{
	/// <summary>Setting up recorders through the HdvrController, against the evAPI stand-in.</summary>
	public class SetupTests : ServerTest
	{
		private JArray Recorders(string query = "")
		{
			return JArray.Parse(Get(Uri + "Instances/Names", query));
		}

		/// <summary>
		/// This is the path where the controller saves its data: Database.Folder, then
		/// HdvrController's full type name with ".json".
		/// </summary>
		private string SavedRecorders()
		{
			return File.ReadAllText(Path.Combine(Database.Folder, typeof(HdvrController).FullName + ".json"));
		}

		[Fact]
		public void CreatePageShowsTheDefaults()
		{
			string page = Get(Uri + "Create/Page");
			foreach (string value in new[] { "\"127.0.0.1\"", "\"22609\"", "\"username\"", "\"password\"", "name=\"Create\" value=\"1\"" })
				Assert.Contains(value, page);
		}

		[Fact]
		public void CreateConnectsListsAndSavesTheRecorder()
		{
			Assert.Contains("The configuration is complete.", CreateRecorder("secret"));
			JToken recorder = Recorders().Single();
			Assert.Equal("HDVR Recorder (127.0.0.1)", (string)recorder["Name"]);
			Assert.Contains((string)recorder["Value"], SavedRecorders());
		}

		[Fact]
		public void CreateFailuresShowTheFormAgainAndKeepNothing()
		{
			string page = CreateRecorder("wrong");
			Assert.Contains("Failed to connect to system.", page);
			Assert.Contains("value=\"wrong\"", page);
			Assert.Empty(Recorders());
			// The data folder is created only when data is first saved, so its absence shows that
			// the failed create saved nothing.
			Assert.False(Directory.Exists(Database.Folder));
			// Asking for the progress of an address that has no pending create answers with this
			// text.
			Assert.Equal("Error obtaining create data", Send("POST", Uri + "Create/Progress", "PendingDeviceId=10.9.9.9"));
		}

		[Fact]
		public void ListGivesOnePageOfRecorders()
		{
			CreateRecorder("secret");
			// Two creates at the same address give two recorders, as the count below shows.
			CreateRecorder("secret");
			JArray all = Recorders();
			Assert.Equal(2, all.Count);
			// start=1 skips the first recorder and pagesize=1 takes one, so the result must equal
			// the second entry of the full list.
			Assert.Equal(all[1].ToString(), Recorders("pagesize=1&start=1").Single().ToString());
		}

		[Fact]
		public void ConfigurationListsTheCameras()
		{
			CreateRecorder("secret");
			string id = (string)Recorders()[0]["Value"];
			// The deviceid query narrows the list to one recorder. Its Outputs are the cameras
			// from recorder.conf as name and number pairs.
			JToken outputs = JArray.Parse(Get(Uri + "Instances/Configuration", "deviceid=" + id)).Single()["Outputs"];
			Assert.Equal(new[] { "Front Door=1", "Lobby=2" }, outputs.Select(c => c["Name"] + "=" + c["Value"]));
		}

		[Fact]
		public void ConfigurationPageShowsTheRecorderOrNotFound()
		{
			CreateRecorder("secret");
			string id = (string)Recorders()[0]["Value"];
			string page = Get(Uri + "Configuration/Page", "deviceId=" + id);
			foreach (string value in new[] { "\"127.0.0.1\"", "\"22609\"", "\"admin\"", "\"secret\"", "\"" + id + "\"" })
				Assert.Contains(value, page);
			Assert.Contains("404", Get(Uri + "Configuration/Page", "deviceId=unknown"));
		}

		[Fact]
		public void EditUpdatesTheSameRecorder()
		{
			CreateRecorder("secret");
			string id = (string)Recorders()[0]["Value"];
			// Sending an existing id with the create form updates that recorder instead of adding
			// a new one.
			Assert.Contains("The configuration is complete.", CreateRecorder("changed", id));
			Assert.Equal(id, (string)Recorders().Single()["Value"]);
			Assert.Contains("\"changed\"", SavedRecorders());
		}

		[Fact]
		public void RestartRestoresTheSavedRecorders()
		{
			CreateRecorder("secret");
			string id = (string)Recorders()[0]["Value"];
			// A new WebServer reloads the recorders from the saved file, keeping their ids,
			// cameras and password.
			Start();
			Assert.Equal(id, (string)Recorders().Single()["Value"]);
			Assert.Contains("Lobby", Get(Uri + "Instances/Configuration", "deviceid=" + id));
			Assert.Contains("\"secret\"", Get(Uri + "Configuration/Page", "deviceId=" + id));
		}

		[Fact]
		public void ValidateAnswersValidate()
		{
			Assert.Equal("validate", Send("POST", "/CalraNia/HDVR/Server/Configuration/Validate", ""));
		}
	}
}
