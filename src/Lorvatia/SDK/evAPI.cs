using System;
using System.Runtime.InteropServices;

namespace evAPI
{
	#region EVAPI Enumerations

	/// <summary>
	/// Numeric values are exchanged with the native library; Nonblocking is 1.
	/// </summary>
	public enum EVAPI_BlockingMode
	{
		Blocking = 0, 				// blocking mode.
		Nonblocking					// nonblocking mode.
	}

	/// <summary>
	/// These values arrive from the native callback as its param argument, so each number must stay
	/// fixed.
	/// </summary>
	public enum EVAPI_ParamType
	{
		Invalid = 0,
		Discover = 1,
		Login = 2,
		Config = 3,
		Status = 4,
		Loss = 5,
		Motion = 6,
		Connected = 7,
		Live = 8,
		Stored = 9,
		SoftTrigger = 10,
		InputTrigger = 11,
		Display = 12,
		SearchComplete = 13,
		/// <summary>
		/// Temperature sensor data available.  This message
		/// usually occurs at least once per minute on each system that
		/// has an attached temperature sensor.
		/// </summary>
		Temperature = 14,
		License = 15,
		DeviceFail = 16,
		StorageAlarm = 17,
		DeviceButton = 18,
	}

	public enum EVAPI_ExportType
	{
		ExportPS = 1,
		ExportAVI = 2,
	}

	public enum EVAPI_PTZControl
	{
		Stop = 0,
		/// <summary>
		/// Direction is carried by sign: PanLeft is -1 and PanRight is 1, and tilt and zoom follow
		/// the same pattern. Several members share 1 and -1, so converting such a value to its name
		/// is ambiguous.
		/// </summary>
		PanLeft  = -PanRight,
		PanRight = 1,
		TiltDown = -TiltUp,
		TiltUp = 1,
		ZoomOut = -ZoomIn,
		ZoomIn = 1,
	}

	#endregion

	#region EVAPI Structures

	/// <summary>
	/// Pack=1 leaves no padding: 4+4+2+1+1+4+4*4 = 32 bytes, which must match the native layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct EVAPI_Payload
	{
		public UInt32 camera;
		public UInt32 time;
		public UInt16 ms;
		public byte type;
		public byte flags;
		public UInt32 trigger;
		public UInt32 reserved1;
		public UInt32 reserved2;
		public UInt32 reserved3;
		public UInt32 reserved4;
	}

	/// <summary>
	/// 2+4+2+2+4 = 14 bytes only with Pack=1; default alignment would pad after type and break the
	/// layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	// 14 bytes.
	public struct dib_file_header_t
	{
		public UInt16 type;
		public UInt32 size;
		public UInt16 reserved1;
		public UInt16 reserved2;
		public UInt32 offset;
	}

	/// <summary>
	/// 4+4+4+2+2+4+4+4+4+4+4 = 40 bytes with no padding.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=1)]
	// 40 bytes.
	public struct dib_header_t 
	{
		public UInt32 size;
		public Int32 width;
		public Int32 height;
		public UInt16 planes;
		public UInt16 bits;
		public UInt32 compression;
		public UInt32 image_size;
		public Int32 x_res;
		public Int32 y_res;
		public UInt32 n_colors;
		public UInt32 important_colors;
	}

	#endregion

	/// <summary>
	/// Delegate to handle the EVAPICallback and get event notifications.
	/// </summary>
	public delegate int EVAPI_CallbackDelegate(
		EVAPI_ParamType param, 
		int				value, 
		ref EVAPI_Payload	payload,
		UInt32			length);

	/// <summary>
	/// Delegate to handle the EVAPICallbackEx and get event notifications.
	/// </summary>
	public delegate int EVAPI_CallbackExDelegate(
		EVAPI_ParamType param, 
		int				value, 
		ref EVAPI_Payload	payload,
		UInt32			length,
		IntPtr userdata);
}
