// Stand-in for HID_Test_Application, which on Windows wraps the hid.dll, setupapi and kernel32
// calls that reach the USB unit. Here the same calls reach the stand-in units of MtcUnit.cs.
// Only the members that GlobCom calls are written.
using System;
using System.Collections.Concurrent;

namespace HID_Test_Application
{
	public static class FileIOApiDeclarations
	{
		public const int FILE_SHARE_READ = 1;
		public const int FILE_SHARE_WRITE = 2;
		public const int OPEN_EXISTING = 3;
		public const int GENERIC_READ = unchecked((int)0x80000000);
		public const int GENERIC_WRITE = 0x40000000;
		public const int FILE_FLAG_OVERLAPPED = 0x40000000;
		public const int INVALID_HANDLE_VALUE = -1;

		public struct SECURITY_ATTRIBUTES
		{
		}

		private static readonly ConcurrentDictionary<int, MtcUnit> handles = new ConcurrentDictionary<int, MtcUnit>();

		private static int lastHandle;

		/// <summary>
		/// Opens the attached unit at fileName; INVALID_HANDLE_VALUE when no unit is there.
		/// </summary>
		public static int CreateFile(string fileName, int desiredAccess, int shareMode, ref SECURITY_ATTRIBUTES securityAttributes, int creationDisposition, int flagsAndAttributes, int templateFile)
		{
			MtcUnit unit = MtcUnit.Attached.Find(u => u.Path == fileName);
			if (unit == null)
			{
				return INVALID_HANDLE_VALUE;
			}
			int handle = System.Threading.Interlocked.Increment(ref lastHandle);
			handles[handle] = unit;
			return handle;
		}

		public static bool CloseHandle(int handle)
		{
			MtcUnit unit;
			return handles.TryRemove(handle, out unit);
		}

		/// <summary>
		/// The unit that an open handle reaches, or null.
		/// </summary>
		internal static MtcUnit Unit(int handle)
		{
			MtcUnit unit;
			handles.TryGetValue(handle, out unit);
			return unit;
		}
	}

	public static class HidApiDeclarations
	{
		public struct HIDD_ATTRIBUTES
		{
			public int Size;
			public int VendorID;
			public int ProductID;
		}

		public struct HIDP_CAPS
		{
			public short InputReportByteLength;
		}

		public static void HidD_GetHidGuid(ref Guid hidGuid)
		{
			hidGuid = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");
		}

		/// <summary>
		/// Gives the vendor and product ID of the unit behind the handle; 0 for a closed handle.
		/// </summary>
		public static int HidD_GetAttributes(int hidDeviceObject, ref HIDD_ATTRIBUTES attributes)
		{
			MtcUnit unit = FileIOApiDeclarations.Unit(hidDeviceObject);
			if (unit == null)
			{
				return 0;
			}
			attributes.VendorID = unit.VendorID;
			attributes.ProductID = unit.ProductID;
			return 1;
		}
	}

	public class DeviceManagement
	{
		/// <summary>
		/// Lists the paths of the attached units; false when none is attached.
		/// </summary>
		public bool FindDeviceFromGuid(Guid myGuid, ref string[] devicePathName)
		{
			string[] paths = MtcUnit.Attached.ConvertAll(u => u.Path).ToArray();
			Array.Copy(paths, devicePathName, Math.Min(paths.Length, devicePathName.Length));
			return paths.Length > 0;
		}

		/// <summary>
		/// There is no Windows message loop to notify here; true while a unit is at the path.
		/// </summary>
		public bool RegisterForDeviceNotifications(string devicePathName, Guid hidGuid, ref IntPtr deviceNotificationHandle)
		{
			return MtcUnit.Attached.Exists(u => u.Path == devicePathName);
		}
	}

	public class Hid
	{
		/// <summary>
		/// Milliseconds that a read waits for the unit's next input report, below ReadSync's own wait.
		/// </summary>
		public const int ReadTimeout = 400;

		public HidApiDeclarations.HIDD_ATTRIBUTES DeviceAttributes;

		public HidApiDeclarations.HIDP_CAPS Capabilities;

		/// <summary>
		/// A report is the report ID byte and 8 payload bytes.
		/// </summary>
		public HidApiDeclarations.HIDP_CAPS GetDeviceCapabilities(int hidHandle)
		{
			HidApiDeclarations.HIDP_CAPS capabilities = new HidApiDeclarations.HIDP_CAPS();
			if (FileIOApiDeclarations.Unit(hidHandle) != null)
			{
				capabilities.InputReportByteLength = 9;
			}
			return capabilities;
		}

		/// <summary>
		/// The stand-in unit has a single usage, so there is nothing to describe.
		/// </summary>
		public void GetHIDUsage(HidApiDeclarations.HIDP_CAPS capabilities)
		{
		}

		public bool GetNumberOfInputBuffers(int hidHandle, ref int numberOfInputBuffers)
		{
			return FileIOApiDeclarations.Unit(hidHandle) != null;
		}

		/// <summary>
		/// Drops the input reports that the unit has queued.
		/// </summary>
		public bool FlushQueue(int hidHandle)
		{
			MtcUnit unit = FileIOApiDeclarations.Unit(hidHandle);
			if (unit == null)
			{
				return false;
			}
			byte[] report;
			while (unit.InputReports.TryTake(out report))
			{
			}
			return true;
		}

		public class OutputReport
		{
			public bool Write(byte[] reportBuffer, int deviceHandle)
			{
				MtcUnit unit = FileIOApiDeclarations.Unit(deviceHandle);
				if (unit == null)
				{
					return false;
				}
				unit.Output(reportBuffer);
				return true;
			}
		}

		public class InputReport
		{
			/// <summary>
			/// Waits up to ReadTimeout for the unit's next input report; success is false when none came.
			/// </summary>
			public void Read(int readHandle, int hidHandle, int writeHandle, ref bool myDeviceDetected, ref byte[] inputReportBuffer, ref bool success)
			{
				MtcUnit unit = FileIOApiDeclarations.Unit(readHandle);
				byte[] report = null;
				success = unit != null && unit.InputReports.TryTake(out report, ReadTimeout);
				if (success)
				{
					Array.Copy(report, inputReportBuffer, Math.Min(report.Length, inputReportBuffer.Length));
				}
			}
		}
	}
}
