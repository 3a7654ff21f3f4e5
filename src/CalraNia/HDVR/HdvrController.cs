using System;
using System.Collections.Generic;
using Infinias.EAC;
using Infinias.EAC.RuleAction.Discovery;
using Lorvatia.Video;
using log4net;
using System.Reflection;
using System.Threading;

namespace CalraNia.HDVR
{
	/// <summary>
	/// The CalraNia HdvrController class provides discovery of CalraNia HDVR cameras
	/// </summary>
	public class HdvrController : DevicesControllerBase<HdvrController, LorvatiaRecorder>
	{
		const string _configPageUri = "/CalraNia/HDVR/HDVR/Configuration/Page";
		const string _configFile = "HDVRVideoConfig.st";
		const string _progressPageUri = "/CalraNia/HDVR/HDVR/Create/Progress";
		const string _createUIPath = "/CalraNia/HDVR/HDVR/Create/Page";

		#region Fields
		
		Dictionary<string, CreatePendingContractContainer<LorvatiaRecorderContract>> _deviceCreateDictionary;

		#endregion
		
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="HdvrController"/> class.
		/// </summary>
		public HdvrController()
		{
			// Assign the controller name here
			Name = "CalraNia HDVR";
			CreateUIPath = _createUIPath;
			_deviceCreateDictionary = new Dictionary<string, CreatePendingContractContainer<LorvatiaRecorderContract>>();
		}

		/// <summary>
		///  Initializes a new instance of the <see cref="HdvrController"/> class
		/// </summary>
		/// <param name="controller">
		/// The controller to make a copy of
		/// </param>
		public HdvrController(HdvrController controller)
			: base(controller)
		{
			// The copy shares the same pending-creation dictionary, so a clone and the original
			// see each other's in-progress creations.
			_deviceCreateDictionary = controller._deviceCreateDictionary;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Gets all previously created LorvatiaRecorder systems from the database and adds them to the device list
		/// </summary>
		public override void BeginDiscoverDevices()
		{
			List<LorvatiaRecorder> recorders = null;

			// Error handling!
			while (true)
			{
				// Retries with no limit, so discovery blocks here until the persisted list can be
				// read.
				try
				{
					recorders = GetPersistentData<List<LorvatiaRecorder>>();
				}
				catch (Exception ex)
				{
					int timeout = LoginRetryDelay;
					Logfile.ErrorFormat("Error retrieving configuration from database.  Trying again in {0} seconds. Error: {1}",
						timeout, ex.Message);
					// LoginRetryDelay is in seconds; Sleep takes milliseconds, so a delay of 5
					// sleeps 5000 ms.
					Thread.Sleep(timeout * 1000);
					continue;
				}
				break;
			}

			// Null means nothing has been persisted yet, and the device list is left as it is.
			if (recorders != null)
			{
				foreach (LorvatiaRecorder recorder in recorders)
				{
					Logfile.InfoFormat("Adding system {0} to the HDVR devices list.", recorder.IPAddress);
					DeviceContainer.Devices.Add(recorder);
				}
			}
		}

		public override void EndDiscoverDevices()
		{
		}

		/// <summary>
		/// Implements the required classic copy constructor pattern (usually implemented
		/// as Clone())
		/// </summary>
		/// <returns>A deep copy of the controller class</returns>
		public override object Clone()
		{
			// The copy constructor shares the dictionary reference, so that state is not
			// duplicated.
			return new HdvrController(this);
		}

		/// <summary>
		/// Gets the RADL script to send to Infinias' device
		/// </summary>
		/// <returns>The Infinias RADL script associated with the CalraNia Hdvr Recorder</returns>
		public string GetHdvrRadl()
		{
			return GetRadl();
		}

		/// <summary>
		/// Gets a list of all CalraNia HDVR systems that have been created by the user, along with
		/// their respective IDs
		/// </summary>
		/// <returns>
		/// List of all previously created CalraNia systems along with their IDs
		/// </returns>
		[RadlMethod(0, "Get a list of all discovered device instance names and their respective Ids")]
		[RealizedArgument(0, "Page Size", "pagesize", false, false, "Specify the number of devices you want returned in each call.  Default is 100.")]
		[RealizedArgument(0, "Start Value (when acquiring names using paging)", "start", false, false,
			"The device number that represents the first device in a paged list.  Default is zero.")]
		public string GetHdvrInstancesNames()
		{
			// Even though this is just calling the base handler,
			// We still need this function to show up in the list of endpoints
			// via Radl
			return GetDevicesInstancesNames(MethodInfo.GetCurrentMethod());
		}

		/// <summary>
		/// Gets a list of all device instances, their respective names, and their Ids
		/// </summary>
		[RadlMethod(1, "Get a list of the device's input names and output names, along with their respective Ids")]
		[RealizedArgument(1, "Page Size", "pagesize", false, false, "Specify the number of devices you want returned in each call.  Default is 100.")]
		[RealizedArgument(1, "Device Instance Id", "deviceid", false, false,
			"The Id of the device instance returned from GetInstancesNames")]
		[RealizedArgument(1, "Start Value (when acquiring names using paging)", "start", false, false,
			"The device number that represents the first device in a paged list.  Default is zero.")]
		public string GetHdvrInstancesConfiguration()
		{
			return GetDevicesInstancesConfiguration();
		}

		

		/// <summary>
		/// Enables or disables recording on a set of cameras
		/// </summary>
		/// <returns>
		/// The RADLized HTTP output page
		/// </returns>
		[RealizedArgument(2, "Text Overlay", "overlay", false, false, "Optionally provide a text string that serves as text overlay on the video")]
		[RealizedArgument(2, "Duration", "duration", false, false, "Optionally provide the number of seconds you wish recording to be enabled")]
		[RealizedArgument(2, "Pre-Alarm", "prealarm", false, false, "Optionally provide the number of seconds you wish to record prior to the event occurrence")]
		[RealizedArgument(2, "Post-Alarm", "postalarm", false, false, "Optionally provide the number of seconds you wish to record after the event ends")]
		[RadlMethod(2, "Start Recording on one or more cameras")]
		[FixedArgument(2, "Recording=true")]
		[RadlMethod(3, "Stop Recording on one or more cameras")]
		[UnrealizedArgument(3, "Device Instance", "deviceId", true, false, "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify",
			"/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
		[UnrealizedArgument(3, "Camera Ids", "cameraIds", true, true, "The Ids of the camera(s) you wish to enable recording",
			"/devices/cameras/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
		[FixedArgument(3, "Recording=false")]
		[UnrealizedArgument(2, "Device Instance", "deviceId", true, false, "The Device ID, which represents the IP Address of the server whose camera(s) you wish to modify",
			"/devices/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
		[UnrealizedArgument(2, "Camera Ids", "cameraIds", true, true, "The Ids of the camera(s) you wish to enable recording",
			"/devices/cameras/names/values?deviceId={DeviceInstance}&start=0&pagesize=100&format=json")]
		public string PutHdvrCameras()
		{
			// The posted form is turned back into a URL-encoded string so the serializer can map
			// it onto CamerasFormData.
			string query = Request.Form.ToString(true);

			CamerasFormData data = _serializer.Deserialize<CamerasFormData>(query, WebSerializer.SerializeFormat.UrlEncoded);

			
			
			LorvatiaRecorder recorder = GetDeviceFromId(data.DeviceId);

			// RADL methods 2 and 3 both land here; their fixed argument Recording=true or
			// Recording=false chooses start or stop.
			if (data.Recording)
				return recorder.StartRecording(data, "json");
			else
				return recorder.StopRecording(data, "json");
		}
		

		#region Configuration

		public string GetHdvrConfigurationPage()
		{
			DeviceIdContract idContract = _serializer.Deserialize<DeviceIdContract>(Request.QueryString.ToString(true), WebSerializer.SerializeFormat.UrlEncoded);
			LorvatiaRecorderContract contract;
			try
			{
				LorvatiaRecorder recorder = GetDeviceFromId(idContract);
				contract = new LorvatiaRecorderContract(recorder);
				return contract.RenderPage(_configFile);
			}
			catch (Exception ex)
			{
				Logfile.ErrorFormat("Error retrieving contract for request {0}: {1}", Request.QueryString.ToString(true),
					ex.Message);
			}
			// Reached only when the lookup or rendering threw; the request and error text are
			// logged first.
			return CustomConfigurationBase<LorvatiaRecorderContract, LorvatiaRecorder>.HttpError404;
		}

		/// <summary>
		/// Handles validation requests from the configuration page.
		/// </summary>
		/// <returns>
		/// The validate response.
		/// </returns>
		public string PostServerConfigurationValidate()
		{
			return "validate";
		}

		public string GetHdvrCreatePage()
		{
			// Placeholder values prefilled on an empty create form.
			LorvatiaRecorderContract contract = new LorvatiaRecorderContract() { IPAddress = "127.0.0.1", Port = 22609, Username = "username", Password = "password" };
			return contract.RenderPage(_configFile);
		}

		/// <summary>
		/// Handles the device creation workflow.  Creates a new LorvatiaRecorder and its respective system
		/// Thread and adds it to the pending contract dictionary.  ProgressPage will return status to the
		/// user until the device is created.
		/// </summary>
		/// <returns>
		/// Contract rendering of either the creation progress page, creation complete, or the error page.
		/// </returns>
		public string PostHdvrCreate()
		{
			try
			{
				string body = Request.Form.ToString(true);

				LorvatiaRecorderContract contract = _serializer.Deserialize<LorvatiaRecorderContract>(body, WebSerializer.SerializeFormat.UrlEncoded);

				// Now that we have everything, we can validate all the fields
				if (contract.Validate())
				{
					// Validation passed!
					// Get the device Id;
					string id = contract.IPAddress.ToDeviceId();

					// Create the pending contract
					CreatePendingContract pendingContract = new CreatePendingContract(RenderMode.RenderFull);

					// Set the ipaddress
					pendingContract.PendingDeviceId = id;
					// Passed to the progress page as its refresh setting.
					pendingContract.RefreshRate = 5000;
					pendingContract.ProgressMessage = string.Format("Connecting to {0}.  Please wait...", contract.IPAddress);
					pendingContract.ProgressMethod = _progressPageUri;
					pendingContract.BackgroundColor = "#CCCCCC";
					try
					{
						// The watermark is optional; if the image cannot be loaded, creation goes
						// on without it.
						pendingContract.Watermark = pendingContract.ImageToBase64(this, "configWatermark.png", "png", "css");
					}
					catch
					{
					}
					// Create a new thread
					Thread thread = new Thread(new ParameterizedThreadStart(CreateAndConnectToSystem));
					// The container carries the form data, the progress page state and the worker
					// thread, and the worker reports its result through it.
					CreatePendingContractContainer<LorvatiaRecorderContract> container = new CreatePendingContractContainer<LorvatiaRecorderContract>() { DeviceContract = contract, PendingContract = pendingContract, Thread = thread };
					// The thread starts before the dictionary entry exists; the progress page
					// looks the entry up by the same id.
					thread.Start(container);

					// Add throws on a duplicate id; the catch then aborts the earlier worker,
					// waits a second and replaces its entry with this one.
					try
					{
						// Add it to the dictionary.
						_deviceCreateDictionary.Add(id, container);
					}
					// If the dictionary already contains the ID, remove the create and try to re-do it
					catch
					{
						// It already exists!  Kill the previous thread and reassign it
						CreatePendingContractContainer<LorvatiaRecorderContract> previousContainer = _deviceCreateDictionary[id];
						previousContainer.Thread.Abort();
						Thread.Sleep(1000);
						_deviceCreateDictionary.Remove(id);
						_deviceCreateDictionary.Add(id, container);
					}

					// Return the new progress page
					return pendingContract.RenderPage(GetDeviceFromId(contract.Id) == null ? RenderMode.RenderFull : RenderMode.RenderInputFields);
				}
				else
				{
					Logfile.DebugFormat("Validation failed on device {0}: {1}", contract.IPAddress, contract.ErrorText);
					return contract.RenderPage(_configFile);
				}
			}
			catch (Exception ex)
			{
				Logfile.ErrorFormat("Error Creating new HDVR System: {0}", ex.Message);
			}
			// Reached only after an exception, which has already been logged.
			return "Error creating new HDVR System: ";
		}

		/// <summary>
		/// Runs on the worker thread. It reports through container.Success or
		/// DeviceContract.ErrorText, and PostHdvrCreateProgress reads these once the thread has
		/// ended.
		/// </summary>
		private void CreateAndConnectToSystem(Object o)
		{
			CreatePendingContractContainer<LorvatiaRecorderContract> container = o as CreatePendingContractContainer<LorvatiaRecorderContract>;
			if (container == null)
				return;

			string id = container.DeviceContract.IPAddress.ToDeviceId();
			try
			{
				LorvatiaRecorder recorder = null;
				bool exists = true;
				// Check if the system already exists
				recorder = GetDeviceFromId(container.DeviceContract.Id);
				// An existing recorder is updated in place and keeps its Id; a new one is named
				// after its IP address.
				if (recorder == null)
				{
					exists = false;
					recorder = new LorvatiaRecorder(container.DeviceContract);
					recorder.Name = String.Format("HDVR Recorder ({0})", recorder.IPAddress);
				}

				// Address, port and credentials are always taken from the form, even for an
				// existing recorder.
				recorder.IPAddress = container.DeviceContract.IPAddress;
				recorder.Port = container.DeviceContract.Port;

				recorder.SetCredentials(new Credentials(container.DeviceContract.Username, container.DeviceContract.Password));

				List<NameValuePair> nvps = recorder.GetCameraNames();
				// An empty camera list counts as a failed connection; the device is then neither
				// added nor persisted.
				if (nvps.Count > 0)
				{
					IOConfiguration configuration = new IOConfiguration(nvps);
					DeviceConfiguration config = new DeviceConfiguration(null, configuration, _configPageUri);
					recorder.DeviceConfiguration = config;
					if (exists)
					{
						// We first need to remove the device from the device container's list in case the DynDns address is different
						DeviceContainer.Devices.Remove(recorder);
					}
					else
						recorder.Id = Guid.NewGuid().ToString();
					
					// For an existing recorder this follows the Remove above, so the list holds a
					// single entry for it.
					DeviceContainer.Devices.Add(recorder);
					container.Success = true;

					// The whole device list is saved; this is the list BeginDiscoverDevices
					// reloads.
					SetPersistentData(DeviceContainer.Devices);
				}
				else
				{
					container.DeviceContract.ErrorText = "Failed to connect to system.  Please verify that the information you entered is correct:";
				}
			}
			catch (Exception ex)
			{
				container.DeviceContract.ErrorText = "Failed to connect: " + ex.Message;
			}
		}

		/// <summary>
		/// Displays a progress image animation for when data is being transferred.
		/// </summary>
		public string PostHdvrCreateProgress()
		{
			string deviceUID = string.Empty;
			try
			{
				// Get the device UID, which was sent to us as Json
				string body = Request.Form.ToString(true);
				// First grab the UID that was sent to us
				CreatePendingContract createContract = _serializer.Deserialize<CreatePendingContract>(body, WebSerializer.SerializeFormat.UrlEncoded);
				deviceUID = createContract.PendingDeviceId;
				// An unknown id, or an entry already removed after success, gets the error string.
				if (_deviceCreateDictionary.ContainsKey(deviceUID))
				{
					CreatePendingContractContainer<LorvatiaRecorderContract> container = _deviceCreateDictionary[deviceUID];
					if (!container.Thread.IsAlive)
					{
						// The thread is no longer alive.  Return the Results page
						if (container.Success)
						{
							// The entry is removed only on success; after a failure it stays, so
							// later polls render the form with its error text again.
							_deviceCreateDictionary.Remove(deviceUID);
							return container.DeviceContract.RenderConfigCompletetPage(container.DeviceContract.Create == "1" ? RenderMode.RenderFull : RenderMode.RenderInputFields);
						}
						else
						{
							return container.DeviceContract.RenderPage();
						}
					}
					else
					{
						// It's still alive!  Return the progress page.
						return container.PendingContract.RenderPage();
					}
				}
				else
				{
					return "Error obtaining create data";
				}
			}
			// If we have an error when attempting to post, return an error message.
			catch
			{
				// Any failure drops the pending entry. If parsing failed first, deviceUID is still
				// empty.
				_deviceCreateDictionary.Remove(deviceUID);
				return "Error processing progress page";
			}
		}

		#endregion

		#region Helper Methods
		/// <summary>
		/// Matches by exact IPAddress string equality.
		/// </summary>
		private bool DeviceWithHostnameAlreadyExists(string ipaddress)
		{
			foreach(DeviceInstance<LorvatiaRecorder> device in DeviceContainer.Devices)
			{
				if (device.IPAddress == ipaddress)
					return true;
			}
			return false;
		}
		#endregion
		
		#endregion
	}
}
