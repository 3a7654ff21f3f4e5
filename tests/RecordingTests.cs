/*
 * Each test first creates a recorder with the right password and keeps its id. It then drives the
 * single PUT Cameras route, where the Recording field chooses between start and stop, and checks
 * the JSON answer together with the lines the recorder writes to its log.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalraNia.HDVR.Tests
{
	/// <summary>Starting and stopping recording through the HdvrController (rule actions), on a recorder of the evAPI stand-in.</summary>
	public class RecordingTests : ServerTest
	{
		private readonly string _id;

		public RecordingTests()
		{
			CreateRecorder("secret");
			// The names list pairs each device's Name with its Id as Value, so this is the new
			// recorder's id.
			_id = (string)JArray.Parse(Get(Uri + "Instances/Names"))[0]["Value"];
		}

		private JObject Cameras(string fields)
		{
			return JObject.Parse(Send("PUT", Uri + "Cameras", "deviceId=" + _id + "&" + fields));
		}

		[Fact]
		public void StartRecordsForTheDurationOnTheOverlaysTrigger()
		{
			JObject answer = Cameras("cameraIds=1&cameraIds=2&Recording=true&overlay=Door+1&duration=1&prealarm=5&postalarm=10");
			Assert.True((bool)answer["Success"]);
			// "'Door 1' " is 9 characters, so each log line is cut just after the overlay name and
			// only the action is compared.
			Assert.Equal(new[] { "created", "linked to camera 1, pre-roll 5, post-roll 10", "linked to camera 2, pre-roll 5, post-roll 10", "recording on, cameras 1 2" },
				RecorderLog().Select(l => l.Substring(l.IndexOf("'Door 1' ") + 9)));
			string on = RecorderLog().Last();
			// With duration=1 the recording switches off later. WaitForRecorder polls up to 50
			// times at 100 ms until the same line appears with "on," changed to "off,".
			Assert.True(WaitForRecorder(on.Replace("on,", "off,")));

			// Starting again with the same overlay reuses the existing record request: the log
			// still holds one "created" line, and a new "on" line, identical to the first, is
			// appended after the "off" line.
			Assert.True((bool)Cameras("cameraIds=1&cameraIds=2&Recording=true&overlay=Door+1&duration=1")["Success"]);
			Assert.Single(RecorderLog(), l => l.EndsWith("created"));
			Assert.Equal(on, RecorderLog().Last());
		}

		[Fact]
		public void StopEndsTheStartedRecording()
		{
			string guid = (string)Cameras("cameraIds=1&cameraIds=2&Recording=true&overlay=Door+2&duration=60")["Guid"];
			JObject answer = Cameras("cameraIds=1&cameraIds=2&Recording=false&overlay=Door+2");
			Assert.True((bool)answer["Success"]);
			Assert.Equal(guid, (string)answer["Guid"]);
			Assert.True(WaitForRecorder(RecorderLog().Last().Replace("on,", "off,")));
		}

		[Fact]
		public void RecordingFailures()
		{
			JObject stop = Cameras("cameraIds=1&Recording=false");
			Assert.False((bool)stop["Success"]);
			// A stop that follows no start fails with this message.
			Assert.Equal("Error: no record request exists for recorder '127.0.0.1'", (string)stop["ErrorMessage"]);

			// A start with no cameraIds fails; the RADL test marks cameraIds as required.
			Assert.False((bool)Cameras("Recording=true&overlay=Door+3")["Success"]);

			// Changing the recorder's password and restarting makes the server reload the saved
			// recorder with the old password, so the login fails.
			SetRecorderPassword("changed");
			Start();
			JObject refused = Cameras("cameraIds=1&Recording=true&overlay=Door+4");
			Assert.False((bool)refused["Success"]);
			Assert.Equal("Error logging into 127.0.0.1 with user admin", (string)refused["ErrorMessage"]);
		}

		[Fact]
		public void RadlDescribesStartAndStop()
		{
			JArray radl = JArray.Parse(Get(Uri + "Radl"));
			// The RADL is ordered by index. Start and stop share the same verb and URI and differ
			// only in their fixed Recording argument.
			Assert.Equal(new[] { "GET /CalraNia/HDVR/HDVR/Instances/Names", "GET /CalraNia/HDVR/HDVR/Instances/Configuration",
				"PUT /CalraNia/HDVR/HDVR/Cameras", "PUT /CalraNia/HDVR/HDVR/Cameras" }, radl.Select(m => m["Verb"] + " " + m["Uri"]));
			Assert.Equal("Recording=true", (string)radl[2]["FixedArguments"].Single());
			Assert.Equal("Recording=false", (string)radl[3]["FixedArguments"].Single());
			foreach (JToken method in radl.Skip(2))
				Assert.Equal(new[] { "deviceId", "cameraIds" }, method["Arguments"].Where(a => (bool)a["Required"]).Select(a => (string)a["Name"]));
		}
	}
}
