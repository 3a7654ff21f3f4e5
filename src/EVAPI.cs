/*
 * Declares the managed entry points into the native evAPI.dll library for a camera server.
 * EVAPI_Init returns an opaque IntPtr handle, and every other import takes that handle as its
 * first argument, including EVAPI_Cleanup. Connecting, logging in, listing drives, cameras,
 * devices and triggers, streaming, searching, capturing frames and PTZ control all go through that
 * one handle. Strings are sent as ANSI char pointers, and text comes back by filling a
 * caller-supplied StringBuilder whose size is passed alongside it. Only the version query is
 * wrapped in managed code.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace evAPI
{
    public class Library
    {
        /// <summary>
        /// Because this is a const, the value 31 is copied into each compiled caller, so a change
        /// only reaches assemblies rebuilt against this one. The PTZ speed setters take int, so
        /// callers must cast this uint.
        /// </summary>
        public const uint EVAPI_PTZ_Default_Speed		= 31;

		// Function exports
		[DllImport("evAPI.dll")]
		public static extern IntPtr EVAPI_Init();


		/// <summary>
		/// The delegate is marshaled to a native function pointer, and the marshaler keeps the
		/// delegate reachable only for the duration of this call. The caller must hold its own
		/// reference for as long as native code may invoke the callback, or the garbage collector
		/// can collect the delegate.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_SetCallback(IntPtr handle, EVAPI_CallbackDelegate callback);

		/// <summary>
		/// The delegate lifetime rule from EVAPI_SetCallback applies here too.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_SetCallbackEx(IntPtr handle, EVAPI_CallbackExDelegate callback, IntPtr userdata);

		/// <summary>
		/// port is a signed 16-bit short, while the recorder contract stores Port as int. A port
		/// above 32767 needs an unchecked cast: 40000 becomes -25536, which has the same 16-bit
		/// pattern.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Open(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string host, short port);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Login(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string user, [MarshalAs(UnmanagedType.LPStr)] string password);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Close(IntPtr handle);

		[DllImport("evAPI.dll")]
		public static extern void EVAPI_Cleanup(IntPtr handle);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Select(IntPtr handle, uint timeout);

		[DllImport("evAPI.dll")]
		public static extern void EVAPI_SetTimeout(IntPtr handle, uint timeout);

		/// <summary>
		/// The marshaler allocates a native buffer sized from the StringBuilder's capacity and
		/// copies the ANSI text back after the call, so length should not exceed that capacity; for
		/// example, new StringBuilder(64) goes with length 64. Every StringBuilder import below
		/// follows the same pattern.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_GetServerModel(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder model, uint length);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_GetServerSerial(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder serial, uint length);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_GetServerDescription(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder description, uint length);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_GetServerVersion(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder version, uint length);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Discover(IntPtr handle);


		/// <summary>
		/// Some getters take an index and return an id (EVAPI_GetCameraId, EVAPI_GetDeviceID,
		/// EVAPI_GetSoftTriggerId), while the name, IP and serial getters take ids. A loop over
		/// positions therefore has to convert each index to an id before asking for details.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern uint EVAPI_NumDrives(IntPtr handle);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_GetDriveName(IntPtr handle, uint drive,
														   [MarshalAs(UnmanagedType.LPStr)] StringBuilder name, uint length);

		[DllImport("evAPI.dll")]
		public static extern uint EVAPI_NumCameras(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_GetCameraId(IntPtr handle, uint index);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetCameraName(IntPtr handle, uint camera_id,
															[MarshalAs(UnmanagedType.LPStr)] StringBuilder camera_name, uint length);

		[DllImport("evAPI.dll")]
		public static extern uint EVAPI_NumDevices(IntPtr handle);

		[DllImport("evAPI.dll")]
		public static extern uint EVAPI_GetDeviceID(IntPtr handle, uint index);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDeviceName(IntPtr handle, uint device_id,
															[MarshalAs(UnmanagedType.LPStr)] StringBuilder device_name, uint length);
		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDeviceIP(IntPtr handle, uint device_id,
														  [MarshalAs(UnmanagedType.LPStr)] StringBuilder device_ip, uint length);
		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDeviceSerial(IntPtr handle, uint device_id,
														  [MarshalAs(UnmanagedType.LPStr)] StringBuilder device_serial, uint length);
		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_GetCamerasDeviceId(IntPtr handle, uint camera_id);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_IsCameraEnabled(IntPtr handle, uint camera_id);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_StreamCamera(IntPtr handle, uint camera_id);

		/// <summary>
		/// LPArray passes the managed uint[] as a pointer to its first element. count travels
		/// separately and should equal camera_ids.Length, because nothing on the managed side ties
		/// the two together.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_StreamMultiCamera(IntPtr handle,
														  [MarshalAs(UnmanagedType.LPArray)] uint[] camera_ids,
														  uint count);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_StreamAddCamera(IntPtr handle, uint camera_id);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_StreamDelCamera(IntPtr handle, uint camera_id);

		/// <summary>
		/// start and end are passed by reference, so the native side can read the caller's values
		/// and write new ones back into the same variables.
		/// </summary>
		[DllImport("evAPI.dll")]
        public static extern int EVAPI_SearchCamera(IntPtr handle, uint camera, ref int start, ref int end);

		/// <summary>
		/// Unlike EVAPI_StreamMultiCamera, count here is a signed int.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_SearchMultiCamera(IntPtr handle,
														 [MarshalAs(UnmanagedType.LPArray)] uint[] camera_ids, int count,
														 ref int start, ref int end);

		[DllImport("evAPI.dll")]
		public static extern IntPtr EVAPI_CreateWindow(IntPtr handle, IntPtr wndparent, uint msg);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_SetPlaySpeed(IntPtr handle, int speed);

		/// <summary>
		/// buf is raw memory that the caller allocates and frees, for example with
		/// Marshal.AllocHGlobal and Marshal.FreeHGlobal. buf_size gives its size in bytes, and
		/// header is an out struct written by the call.
		/// </summary>
		[DllImport("evAPI.dll")]
		public static extern int EVAPI_GetDibSized(IntPtr handle, IntPtr buf, uint buf_size, out dib_header_t header, int width, int height);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDibSizedEx(IntPtr handle, uint camera_id, IntPtr buf, uint buf_size, out dib_header_t header, int width, int height);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDibMulti(IntPtr handle, IntPtr buf, uint buf_size, out dib_header_t header, int width, int height, int reuse);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDib(IntPtr handle, IntPtr buf, uint buf_size, out dib_header_t header);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetDibEx(IntPtr handle, uint camera_id, IntPtr buf, uint buf_size, out dib_header_t header);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_SaveDibMulti(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string file_name, int width, int height);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_SaveDib(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string file_name);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_SetFrame(IntPtr handle, uint index);

		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_GetFrame(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_Export(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string file_name, EVAPI_ExportType type);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_EndExport(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern void EVAPI_EnableDecompression(IntPtr handle, int on);

		/// <summary>
		/// bufsize is passed by reference, so whatever value the call leaves in it is visible to
		/// the caller afterwards. As in the DIB imports, buf is caller-owned unmanaged memory.
		/// </summary>
		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetCompressedFrame(IntPtr handle, IntPtr buf, ref uint bufsize);

		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_NumSoftTriggers(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetSoftTriggerId(IntPtr handle, uint trigger_index);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetSoftTriggerName(IntPtr handle, uint trigger_id, [MarshalAs(UnmanagedType.LPStr)] StringBuilder trigger_name, uint len);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_SetSoftTrigger(IntPtr handle, int trigger_id, int on);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_CreateSoftTrigger(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string name);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_DeleteSoftTrigger(IntPtr handle, int trigger_id);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_LinkRecording(IntPtr handle, int trigger_id, uint camera_id, int pre_roll, int post_roll, int log);

		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_NumInputTriggers(IntPtr handle, uint device_id);

		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_GetInputTriggerName(IntPtr handle, uint device_id, uint trigger_index,
																   [MarshalAs(UnmanagedType.LPStr)] StringBuilder trigger_name, uint len);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_IsPTZEnabled(IntPtr handle, uint camera_id);

		[DllImport("evAPI.dll")]
        public static extern uint EVAPI_NumPTZPresets(IntPtr handle, uint camera_id);

		/// <summary>
		/// index here, and preset and length in the next import, are pointer-sized IntPtr values
		/// rather than uint, so callers wrap integers with new IntPtr(n).
		/// </summary>
		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetPTZPresetId(IntPtr handle, uint camera_id, IntPtr index);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetPTZPresetName(IntPtr handle, uint camera_id, IntPtr preset,
                                                               [MarshalAs(UnmanagedType.LPStr)] StringBuilder preset_name, IntPtr length);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZGotoPreset(IntPtr handle, uint camera_id, uint preset);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZPan(IntPtr handle, uint camera_id, int command);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZTilt(IntPtr handle, uint camera_id, int command);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZZoom(IntPtr handle, uint camera_id, int command);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZSetPanSpeed(IntPtr handle, uint camera_id, int speed);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZSetTiltSpeed(IntPtr handle, uint camera_id, int speed);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZSetZoomSpeed(IntPtr handle, uint camera_id, int speed);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZCreatePreset(IntPtr handle, uint camera_id, [MarshalAs(UnmanagedType.LPStr)] string name);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZCreatePresetById(IntPtr handle, uint camera_id, int preset, [MarshalAs(UnmanagedType.LPStr)] string name);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZRenamePreset(IntPtr handle, uint camera_id, int preset, [MarshalAs(UnmanagedType.LPStr)] string name);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZSetPreset(IntPtr handle, uint camera_id, int preset);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZDeletePreset(IntPtr handle, uint camera_id, int preset);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_PTZArbCmd(IntPtr handle, uint camera_id, uint cmd);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetSocket(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_IsWriting(IntPtr handle);


		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Recv(IntPtr handle);

		[DllImport("evAPI.dll")]
		public static extern int EVAPI_Send(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_SetNonBlocking(IntPtr handle, EVAPI_BlockingMode mode);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_IsEnterprise(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_IsRestricted(IntPtr handle);

		[DllImport("evAPI.dll")]
        public static extern int EVAPI_GetLicenseExpiration(IntPtr handle);

        /// <summary>
        /// Calls the private Wrap import and converts the returned char pointer with
        /// Marshal.PtrToStringAnsi, which reads up to the first null byte and yields null for a
        /// zero pointer. The native memory is not released here.
        /// </summary>
        public static string EVAPI_GetVersion()
        {
            IntPtr ptrVersion = Wrap.EVAPI_GetVersion();
            string version = Marshal.PtrToStringAnsi(ptrVersion);
            return version;
        }

        /// <summary>
        /// Nesting the raw import in a private class lets the public EVAPI_GetVersion return string
        /// while the IntPtr-returning import keeps the same entry-point name, which DllImport takes
        /// from the method name.
        /// </summary>
        private class Wrap
        {
            [DllImport("evAPI.dll")]
            public static extern IntPtr EVAPI_GetVersion();
        }
    }
}
