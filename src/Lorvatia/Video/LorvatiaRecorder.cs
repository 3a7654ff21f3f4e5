/*
 * Drives a networked video recorder through the evAPI native library: it opens and logs into a
 * session, lists cameras, and starts or stops recordings by switching named soft triggers on and
 * off. Connect lazily creates the native handle and reuses a live session until 15 minutes have
 * passed since the last successful login, then rebuilds it. StartRecording finds or creates a
 * trigger, links cameras, turns it on and starts a background thread per trigger that re-asserts
 * it every second for the requested duration before turning it off. StopRecording signals those
 * threads through per-trigger AutoResetEvents, and _cameras records which camera set owns which
 * triggers so a stop request can find them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Infinias.EAC.RuleAction.Discovery;
using log4net;

namespace Lorvatia.Video
{
    /// <summary>
    /// Connect, Disconnect and the refresh threads lock on the instance itself, so they serialize
    /// their use of the native handle and _connected.
    /// </summary>
    public class LorvatiaRecorder : DeviceInstance<LorvatiaRecorder>
    {
        #region private fields

        /// <summary>
        /// IntPtr.Zero means no handle exists, which makes Connect call EVAPI_Init and register the
        /// callback again.
        /// </summary>
        private IntPtr _evHandle;
        /// <summary>
        /// Both dictionaries are keyed by soft trigger id: the refresh thread running for that
        /// trigger and the event that cuts it short. StartRecording replaces entries and
        /// SoftTriggerRefresh removes them when it ends.
        /// </summary>
        private Dictionary<int, Thread> _durationThreads;
        private Dictionary<int, AutoResetEvent> _abortEvents;
        /// <summary>
        /// Held in a field so the delegate given to EVAPI_SetCallback stays reachable from managed
        /// code while the native side may still call it.
        /// </summary>
        private evAPI.EVAPI_CallbackDelegate callback_delegate;
        /// <summary>
        /// Active recording requests, one per successful StartRecording, each with its guid, camera
        /// names or ids and trigger ids; StopRecording and SoftTriggerRefresh remove entries.
        /// </summary>
        private List<CamerasList> _cameras;
        private ILog _logger;
        private bool _connected;
        /// <summary>
        /// Set only after a successful login, and compared with the current time in Connect to
        /// decide when to rebuild the session.
        /// </summary>
        private DateTime _lastCommunicationTime;

        #endregion

        #region Constructors

        public LorvatiaRecorder(string name, string ip, int port, DeviceConfiguration config)
            : base(name, ip, "00-00-00-00-00-00", port, true, config)
        {
            Init();
        }

        /// <summary>
        /// Only address, port and id are taken from the contract.
        /// </summary>
        public LorvatiaRecorder(LorvatiaRecorderContract contract)
        {
            IPAddress = contract.IPAddress;
            Port = contract.Port;
            this.Id = contract.Id;
            Init();
        }

        public LorvatiaRecorder()
        {
            Init();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Every constructor calls this so the collections and logger exist before any other method
        /// runs.
        /// </summary>
        public void Init()
        {
            _evHandle = IntPtr.Zero;
            _durationThreads = new Dictionary<int, Thread>();
            _abortEvents = new Dictionary<int, AutoResetEvent>();
            _cameras = new List<CamerasList>();
            _logger = LogManager.GetLogger(GetType().Name);
        }

        public bool Connect()
        {
            string temp = string.Empty;
            return Connect(out temp);
        }

        /// <summary>
        /// Returns true at once for a session under 15 minutes old; otherwise opens and logs in,
        /// putting a message about the failing step into errorMsg.
        /// </summary>
        public bool Connect(out string errorMsg)
        {
            errorMsg = string.Empty;

            lock (this)
            {
                // No handle yet: create one and register the callback, forcing _connected false so
                // the open and login below run.
                if (_evHandle == IntPtr.Zero)
                {
                    _logger.DebugFormat("Attempting to connect to Lorvatia Recorder {0}", IPAddress);

                    _evHandle = evAPI.Library.EVAPI_Init();
                    if (_evHandle == IntPtr.Zero)
                    {
                        _connected = false;
                        errorMsg = string.Format("Error initializing Video SDK for {0}", IPAddress);
                        _logger.ErrorFormat(errorMsg);
                        return _connected;
                    }

                    callback_delegate = callback;

                    // set callback delegate
                    evAPI.Library.EVAPI_SetCallback(_evHandle, callback_delegate);

                    _connected = false;
                }
                if (_connected)
                {
                    // no need to reconnect every time , if the 15 minutes has passed
                    // then we should disconnect and reconnect to make it fresh again
                    _logger.DebugFormat("Checking current time ({0}) see if it's been more than 15 minutes since the last call to record video ({1}).", 
                        DateTime.Now.ToShortTimeString(), _lastCommunicationTime.ToShortTimeString());
                    // Example: last login at 10:00 and now 10:16 gives 10:15 < 10:16, so the
                    // session is torn down and rebuilt through a recursive Connect; at 10:14 the
                    // existing session is reused.
                    if (_lastCommunicationTime.AddMinutes(15) < DateTime.Now)
                    {
                        _logger.Debug("Disconnecting and reconnecting because it's been more than 15 minutes since the last call.");
                        Disconnect();
                        return Connect();
                    }

                    return true;
                }
            }

            // Reached with a new handle or one whose earlier open or login failed; any nonzero
            // return is treated as failure and leaves _connected false while the handle is kept
            // for the next attempt.
            int ret = evAPI.Library.EVAPI_Open(_evHandle, IPAddress, (short)Port);
            if (ret != 0)
            {
                _connected = false;
                errorMsg = string.Format("Error opening {0} on port {1}", IPAddress, Port);
                _logger.ErrorFormat(errorMsg);
                return _connected;
            }

            Credentials creds = GetCredentials();
            ret = evAPI.Library.EVAPI_Login(_evHandle, creds.Username, creds.Password);
            if (ret != 0)
            {
                _connected = false;
                errorMsg = string.Format("Error logging into {0} with user {1}", IPAddress, creds.Username);
                _logger.ErrorFormat(errorMsg);
                return _connected;
            }
            _lastCommunicationTime = DateTime.Now;
            _connected = true;

            return _connected;
        }

        /// <summary>
        /// Only acts on a live session; clearing the handle afterwards makes the next Connect start
        /// again from EVAPI_Init.
        /// </summary>
        public void Disconnect()
        {
            lock (this)
            {
                if (_connected)
                {
                    // clean it all up
                    evAPI.Library.EVAPI_Close(_evHandle);
                    evAPI.Library.EVAPI_Cleanup(_evHandle);

                    _evHandle = IntPtr.Zero;

                    // The delegate is dropped only after the handle has been cleaned up.
                    callback_delegate = null;

                    _connected = false;
                }
            }
        }

        /// <summary>
        /// Returns an empty list when connecting fails; otherwise one pair per camera index, with
        /// the recorder's name as the name and the numeric camera id as the value string.
        /// </summary>
        public List<NameValuePair> GetCameraNames()
        {
            List<NameValuePair> cameraList = new List<NameValuePair>();

            if (!Connect())
            {
                return cameraList;
            }

            uint numCameras = evAPI.Library.EVAPI_NumCameras(_evHandle);
            // One buffer is reused for every camera, and its capacity of 80 is passed as the size
            // limit for the name.
            StringBuilder sb = new StringBuilder(80);
            uint cameraId = 0;

            for (uint i = 0; i < numCameras; i++)
            {
                cameraId = evAPI.Library.EVAPI_GetCameraId(_evHandle, i);
                evAPI.Library.EVAPI_GetCameraName(_evHandle, cameraId, sb, (uint)sb.Capacity);

                cameraList.Add(new NameValuePair(sb.ToString(), cameraId.ToString()));
                _logger.DebugFormat("Camera Id {0} is named '{1}'", cameraId, sb);
            }
            return cameraList;
        }

        /// <summary>
        /// Returns CamerasReturnData serialized in the requested format; on success its guid
        /// identifies this request's entry in _cameras.
        /// </summary>
        public string StartRecording(CamerasFormData data, string format)
        {
            Guid guid = Guid.NewGuid();
            string error = string.Empty;
            _logger.Debug("StartRecording called");

            if (!Connect(out error))
            {
                _logger.ErrorFormat("Failed to connect to server {0} on port {1}", IPAddress, Port);
                var failure = new CamerasReturnData(false, Guid.Empty, error);
                return failure.ToString(format);
            }

            int triggerId = -1;
            bool trigger_exists = true;
            // FindTrigger signals a missing name by throwing, so the catch block is the create
            // path for a new trigger.
            try
            {
                _logger.DebugFormat("Looking to see if trigger {0} already exists on the server", data.Overlay);
                triggerId = FindTrigger(data.Overlay);
            }
            catch (Exception)
            {
                _logger.Debug("Trigger not found, creating new Trigger");
                trigger_exists = false;
                triggerId = CreateTrigger(data.Overlay);
            }

            // A negative id means CreateTrigger gave up waiting for the new trigger to appear.
            if (triggerId < 0)
            {
                error = string.Format("Failed to create a soft trigger for {0}", data.Overlay);
                _logger.ErrorFormat(error);
                var failure = new CamerasReturnData(false, Guid.Empty, error);
                return failure.ToString(format);
            }
            // Cameras are linked only to a newly created trigger; an existing trigger keeps
            // whatever links it already had, even if data.CameraIds differs.
            if (!trigger_exists)
            {
                foreach (uint cameraId in data.CameraIds)
                {
                    _logger.DebugFormat("Linking camera {0} to trigger Id {1}", cameraId, triggerId);
                    evAPI.Library.EVAPI_LinkRecording(_evHandle, triggerId, cameraId, data.PreAlarm, data.PostAlarm, 1);
                    evAPI.Library.EVAPI_Select(_evHandle, 1000);
                }
            }
            // Turns the trigger on straight away; the refresh thread keeps it on afterwards.
            evAPI.Library.EVAPI_SetSoftTrigger(_evHandle, triggerId, 1);
            evAPI.Library.EVAPI_Select(_evHandle, 1000);

            Thread thread;
            // If a refresh thread already runs for this trigger, its stop event is set and the
            // call waits up to 5 seconds for it; with no entry the dictionary lookup throws
            // KeyNotFoundException, which the empty catch swallows.
            try
            {
                thread = _durationThreads[triggerId];
                this._abortEvents[triggerId].Set();
                _logger.DebugFormat("Killing off previous soft trigger operation for trigger Id {0}", triggerId);
                thread.Join(5000);
            }
            catch
            {
            }


            List<int> trigger_ids = new List<int>();
            trigger_ids.Add(triggerId);

            // Camera names take precedence over ids, and the chosen set is what StopRecording
            // later matches against.
            if (data.CameraNames.Count > 0)
            {
                _logger.DebugFormat("Adding cameras {0} to the recording cameras list", data.CameraNames.ToString());
                _cameras.Add(new CamerasList(DateTime.UtcNow, guid, data.CameraNames, trigger_ids));
            }
            else if (data.CameraIds.Count > 0)
            {
                _logger.DebugFormat("Adding camera Ids {0} to the recording cameras list", data.CameraIds.ToString());
                _cameras.Add(new CamerasList(DateTime.UtcNow, guid, data.CameraIds, trigger_ids));
            }
            else
            {
                _logger.Error("No camera names or Ids provided!");
                var failure = new CamerasReturnData(false, Guid.Empty, error);
                return failure.ToString(format);
            }

            _logger.DebugFormat("Creating thread to manage recording for trigger {0}", triggerId);
            // A fresh event and background thread per trigger; as background threads they do not
            // keep the process alive.
            this._abortEvents[triggerId] = new AutoResetEvent(false);
            this._durationThreads[triggerId] = new Thread(SoftTriggerRefresh);
            this._durationThreads[triggerId].IsBackground = true;
            this._durationThreads[triggerId].Start(new DurationElapsedContract(triggerId, data.Duration, this._abortEvents[triggerId]));

            var success = new CamerasReturnData(true, guid, error);
            return success.ToString(format);
        }

        /// <summary>
        /// Creates a named soft trigger, polls the trigger count every 100 ms until it changes,
        /// then scans the list for the name and returns the id where the scan stops, or -1 if
        /// polling timed out.
        /// </summary>
        private int CreateTrigger(string name)
        {
            StringBuilder sb = new StringBuilder(256);
            /* Get # of soft triggers in list */
            uint old_num_triggers = evAPI.Library.EVAPI_NumSoftTriggers(_evHandle);
            int rc = evAPI.Library.EVAPI_CreateSoftTrigger(_evHandle, name);
            _logger.DebugFormat("EVAPI_CreateSoftTrigger returned {0}", rc);
            rc = evAPI.Library.EVAPI_Select(_evHandle, 1000);
            _logger.DebugFormat("EVAPI_Select returned {0}", rc);

            /* wait for trigger to be added to list */
            uint num_triggers = evAPI.Library.EVAPI_NumSoftTriggers(_evHandle);
            _logger.DebugFormat("EVAPI_NumSoftTriggers returned {0} triggers", num_triggers);
            int count = 0;
            int max_tries = 600;
            // Example: with 3 triggers before the create, the loop runs until
            // EVAPI_NumSoftTriggers reports a different count; on the 601st unchanged pass ++count
            // reaches 601, exceeds 600 and -1 is returned, roughly 60 seconds of sleeps plus the
            // select waits.
            while (num_triggers == old_num_triggers)
            {
                Thread.Sleep(100);
                num_triggers = evAPI.Library.EVAPI_NumSoftTriggers(_evHandle);
                rc = evAPI.Library.EVAPI_Select(_evHandle, 1000);
                _logger.DebugFormat("EVAPI_NumSoftTriggers returned {0} triggers", num_triggers);
                if (++count > max_tries)
                {
                    return -1;
                }
            }

            rc = evAPI.Library.EVAPI_Select(_evHandle, 1000);

            int trigger_id = -1;

            /*get trigger id from name */
            for (uint i = 0; i < num_triggers; ++i)
            {
                trigger_id = evAPI.Library.EVAPI_GetSoftTriggerId(_evHandle, i);
                evAPI.Library.EVAPI_GetSoftTriggerName(_evHandle, (uint)trigger_id, sb, (uint)sb.Capacity);
                _logger.DebugFormat("Comparing server-side trigger {0} to my trigger {1}", sb.ToString(), name);
                if (sb.ToString() == name)
                {
                    break;
                }
            }

            return trigger_id;
        }

        /// <summary>
        /// Linear scan by name; a match returns that trigger id, otherwise the name is logged and
        /// an exception thrown, which StartRecording uses to fall back to CreateTrigger.
        /// </summary>
        private int FindTrigger(string name)
        {
            StringBuilder sb = new StringBuilder(256);
            uint num_triggers = evAPI.Library.EVAPI_NumSoftTriggers(_evHandle);
            _logger.DebugFormat("EVAPI_NumSoftTriggers returned {0} triggers", num_triggers);
            int rc = evAPI.Library.EVAPI_Select(_evHandle, 1000);

            int trigger_id = -1;
            bool found = false;
            /*get trigger id from name */
            for (int i = 0; i < num_triggers; ++i)
            {
                trigger_id = evAPI.Library.EVAPI_GetSoftTriggerId(_evHandle, (uint)i);
                evAPI.Library.EVAPI_GetSoftTriggerName(_evHandle, (uint)trigger_id, sb, (uint)sb.Capacity);
                _logger.DebugFormat("Comparing server-side trigger {0} to my trigger {1}", sb.ToString(), name);
                if (sb.ToString() == name)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                _logger.ErrorFormat("Trigger '{0}' not found", name);
                throw new Exception(string.Format("Trigger {0} not found", name));
            }

            return trigger_id;
        }

        /// <summary>
        /// Packs what a refresh thread needs into the single object argument that Thread.Start
        /// accepts.
        /// </summary>
        internal class DurationElapsedContract
        {
            public DurationElapsedContract(int triggerId, int duration, AutoResetEvent stop)
            {
                this.TriggerId = triggerId;
                this.Stop = stop;
                this.DurationSeconds = duration;
            }
            public int TriggerId { get; set; }
            public int DurationSeconds { get; set; }
            public AutoResetEvent Stop { get; set; }
        }

        /// <summary>
        /// Runs on the per-trigger thread: each second it either sees the stop event and leaves the
        /// loop or, under the instance lock and only while connected, sets the trigger on again.
        /// After the loop it sets the trigger off and removes the _cameras entry holding this
        /// trigger id.
        /// </summary>
        private void SoftTriggerRefresh(object o)
        {
            DurationElapsedContract data = o as DurationElapsedContract;

            _logger.DebugFormat("SoftTrigger Refresh called for Trigger Id {0}", data.TriggerId);
            try
            {
                int i;
                // Example: DurationSeconds 30 gives up to 30 one-second waits; 0 or less goes
                // straight to turning the trigger off.
                for (i = 0; i < data.DurationSeconds; ++i)
                {
                    // Returns true when StopRecording, or a new StartRecording on the same
                    // trigger, sets the event.
                    if (data.Stop.WaitOne(1000))
                    {
                        _logger.DebugFormat("Trigger {0} cancelled", data.TriggerId);
                        break;
                    }
                    lock (this)
                    {
                        if (_connected)
                        {
                            evAPI.Library.EVAPI_SetSoftTrigger(_evHandle, data.TriggerId, 1);
                            evAPI.Library.EVAPI_Select(_evHandle, 1000);
                        }
                    }
                }
                lock (this)
                {
                    if (_connected)
                    {
                        evAPI.Library.EVAPI_SetSoftTrigger(_evHandle, data.TriggerId, 0);
                        evAPI.Library.EVAPI_Select(_evHandle, 1000);
                        _logger.DebugFormat("Stop recording Trigger {0}", data.TriggerId);
                        // StopRecording may already have removed the entry, in which case the
                        // error below is logged instead.
                        var cameras = _cameras.FirstOrDefault(t => t.TriggerIds.Contains(data.TriggerId));
                        if (cameras != null)
                            _cameras.Remove(cameras);
                        else
                            _logger.ErrorFormat("Error Stopping Recording: Could not find Camera List for Trigger Id {0}", data.TriggerId);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("Error Stopping Recording: {0}", e.Message); 
            }

            // Runs whether or not stopping succeeded; once no threads remain, the event map is
            // cleared as well.
            _durationThreads.Remove(data.TriggerId);
            _abortEvents.Remove(data.TriggerId);
            if (_durationThreads.Count == 0) _abortEvents.Clear();
        }

        /// <summary>
        /// Finds the first active request whose camera set equals the given names, or the ids when
        /// no names are given, removes it and signals the stop event of each of its triggers; the
        /// refresh threads then switch those triggers off.
        /// </summary>
        public string StopRecording(CamerasFormData data, string format)
        {
            Guid guid = Guid.Empty;
            CamerasList cameras = null;
            _logger.Debug("StopRecording called");

            foreach (CamerasList c in _cameras)
            {               
                if (data.CameraNames.Count > 0)
                {
                    if (c.Equals(new CamerasList(data.CameraNames)))
                    {
                        cameras = c;
                        break;
                    }
                }
                else if (data.CameraIds.Count > 0)
                {
                    if (c.Equals(new CamerasList(data.CameraIds)))
                    {
                        cameras = c;
                        break;
                    }
                }
            }
            if (cameras != null)
            {
                guid = cameras.Guid;
            }
            if (guid != Guid.Empty)
            {
                _cameras.Remove(cameras);
            }

            // No matching request means there is nothing to stop, and the failure carries
            // Guid.Empty.
            if (guid == Guid.Empty)
            {
                string error = string.Format("Error: no record request exists for recorder '{0}'", IPAddress);

                var failure = new CamerasReturnData(false, guid, error);
                return failure.ToString(format);
            }
            // A trigger with no event, for example one whose thread already finished, makes the
            // lookup throw, and that is ignored.
            foreach (int triggerId in cameras.TriggerIds)
            {
                try
                {
                    this._abortEvents[triggerId].Set();
                }
                catch (Exception)
                {
                }
            }
            var success = new CamerasReturnData(true, guid, string.Empty);
            return success.ToString(format); 
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Registered with EVAPI_SetCallback in Connect; every parameter type returns 0 without
        /// taking any other action.
        /// </summary>
        int callback(evAPI.EVAPI_ParamType param, int value, ref evAPI.EVAPI_Payload payload, uint length)
        {
            int ret = 0;

            switch (param)
            {
                case evAPI.EVAPI_ParamType.Login:
                    break;
                case evAPI.EVAPI_ParamType.Live:
                    break;
                case evAPI.EVAPI_ParamType.Stored:
                    break;
                default:
                    break;
            }

            return ret;
        }

        #endregion 
    }
}
