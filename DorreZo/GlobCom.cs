/*
 * Exposes a HID device to COM clients as a request and reply channel. FindTheUniversalControl
 * finds the device whose vendor and product IDs match and opens its handles. WriteOnly uppercases
 * a message, appends a one-byte checksum and sends it in 8-byte output reports. ReadSync starts a
 * read whose BeginInvoke callbacks chain input reports into the shared wholeReply while a report's
 * eighth character is '#'. Meanwhile ReadSync polls replyFinished, finish and readsPending, then
 * checks the checksum and resends the last message once on failure. FindTheUniversalControl must
 * run first, because it stores the handles and report length that the write and read paths use.
 */
using System.Runtime.InteropServices;
using System;
using System.Timers;
using Microsoft.Win32.SafeHandles;
using HID_Test_Application;

namespace DorreZo
{
	/// <summary>
	/// Without an automatic class interface, COM clients reach the object only through
	/// SelnovikMTCInterface and get events declared by SelnovikMTCEvents.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(SelnovikMTCEvents))]
	[GuidAttribute("0CEE0396-3016-41db-B914-0C94132DEA8B")]
	
	public class GlobCom : SelnovikMTCInterface
	{
		Hid TTHID = new Hid();
		
		private IntPtr _DeviceNotificationHandle;
		
		Timer timerTimeout;
		
		System.Threading.WaitHandle[] waithandleTT = new System.Threading.WaitHandle[3];
		public int _HIDHandle;
		public int _ReadHandle;
		public int _WriteHandle;
		private bool _MyDeviceDetected = false;
		private string _MyDevicePathName;
		
		DeviceManagement _MyDeviceManagement = new DeviceManagement();
		
		/// <summary>
		/// Matches Hid.InputReport.Read so a read can run through BeginInvoke; the ref arguments
		/// come back through EndInvoke in the callback.
		/// </summary>
		public delegate void ReadInputReportDelegate(Int32 readHandle,
		Int32 hidHandle,
		Int32 writeHandle,
		ref Boolean myDeviceDetected,
		ref Byte[] readBuffer,
		ref Boolean success);
		
		string wholeReply;
		bool replyFinished;
		/// <summary>
		/// Reused counter: ReadSync counts 5 ms polls in it, the callbacks set it to 10 when a
		/// reply ends, and ReadOnlyAssyncDel steps it per report.
		/// </summary>
		byte finish;
		int localDeviceID;
		public string puStrResult;
		/// <summary>
		/// Running checksum register for crc8; WriteOnly and CheckCRC each reset it to 161 before
		/// folding in bytes.
		/// </summary>
		byte crc;
		/// <summary>
		/// True after one resend of localMSG; a second failure returns an error and clears it, so
		/// each message is resent at most once.
		/// </summary>
		bool bResend = false;
		string localMSG;
		/// <summary>
		/// Reads started but not yet through their callback; changed only with Interlocked because
		/// callbacks run on pool threads.
		/// </summary>
		int readsPending;
		
		
		public GlobCom()
		{
			timerTimeout = new Timer();
			timerTimeout.Elapsed += new ElapsedEventHandler(timerTimeout_Tick);
		}
		
		
		
		/// <summary>
		/// When fired, it reconnects to the saved device ID and stops itself. The first firing
		/// resends localMSG and reads the reply, and the next stores an error reply and waits five
		/// seconds.
		/// </summary>
		public void timerTimeout_Tick(object sender, ElapsedEventArgs e)
		{
			FindTheUniversalControl(localDeviceID);
			timerTimeout.Enabled = false;
			replyFinished = true;
			timerTimeout.Interval = 5000;
			if(bResend == true){
				bResend = false;
				wholeReply = "7mtcDllErrorTO";
				System.Threading.Thread.Sleep(5000);
			}
			else{
				bResend = true;
				WriteOnly(localMSG);
				System.Threading.Thread.Sleep(150);
				wholeReply = ReadSync();
			}
			
			finish = 10;
		}
		
		
		/// <summary>
		/// Discards input reports queued on the three handles so stale data is not taken as the
		/// next reply.
		/// </summary>
		public void initDll(){
			TTHID.FlushQueue(_HIDHandle);
			TTHID.FlushQueue(_WriteHandle);
			TTHID.FlushQueue(_ReadHandle);
		}
		
		public bool FlushQueueTT(){
			return false;
		}
		
		
		public int FindTheUniversalControl(int ID)
		{
			Guid DeviceGuid = new Guid();
			HidApiDeclarations.HidD_GetHidGuid(ref DeviceGuid);
			string[] PathStringArray = new string[128];
			int deviceAvailable = 0;
			int ttVendorID = 1003;
			// The product ID is offset by the caller's ID, so ID 2 needs product ID 8229.
			int ttProductID = 8227 + ID ;
		int numberInputBuffers = 32;
			localDeviceID = ID;
			_MyDeviceDetected = false;
			
			FileIOApiDeclarations.SECURITY_ATTRIBUTES securityAttributes;
			securityAttributes = new FileIOApiDeclarations.SECURITY_ATTRIBUTES();
			bool fDevice = _MyDeviceManagement.FindDeviceFromGuid(DeviceGuid, ref PathStringArray);
			if (fDevice)
			{
				timerTimeout.Interval = 500;
				int PathStringArrayReadIndex = 0;
				do{
					// Opened with no read or write access, which is enough to query attributes.
					_HIDHandle = FileIOApiDeclarations.CreateFile(PathStringArray[PathStringArrayReadIndex],
					0,
					FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE,
					ref securityAttributes,
					FileIOApiDeclarations.OPEN_EXISTING, 0, 0);
					
					
					// Non-matching or unreadable devices have their handle closed, so only the
					// matching device's handle is left open.
					if (_HIDHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE) {
						// the next statement has been added for the NET
						//framework... because the size of the structure is bigger on it...
						TTHID.DeviceAttributes.Size = Marshal.SizeOf(TTHID.DeviceAttributes);
						if (HidApiDeclarations.HidD_GetAttributes (_HIDHandle, ref TTHID.DeviceAttributes)!= 0)
						{
							if(TTHID.DeviceAttributes.VendorID == ttVendorID && TTHID.DeviceAttributes.ProductID == ttProductID)
							{
								_MyDeviceDetected = true;
								_MyDevicePathName = PathStringArray[PathStringArrayReadIndex];
								deviceAvailable = 1;
							}
							else
							{
								_MyDeviceDetected = false;
								FileIOApiDeclarations.CloseHandle(_HIDHandle);
								deviceAvailable = 0;
							}
						}
						else
						{
							_MyDeviceDetected = false;
							FileIOApiDeclarations.CloseHandle(_HIDHandle);
							deviceAvailable = 0;
						}
					}
					// The loop ends on a match or once all 128 path slots have been tried.
					PathStringArrayReadIndex++;
				} while(!(_MyDeviceDetected | PathStringArrayReadIndex == PathStringArray.Length));
			}
			
			// deviceAvailable is already 1 here, so the method returns 1 even if registration or
			// the opens below fail.
			if (_MyDeviceDetected)
			{
				bool success = _MyDeviceManagement.RegisterForDeviceNotifications(_MyDevicePathName,
				DeviceGuid,
				ref _DeviceNotificationHandle);
				
				TTHID.Capabilities = TTHID.GetDeviceCapabilities(_HIDHandle);
				if (success)
				{
					TTHID.GetHIDUsage(TTHID.Capabilities);
					TTHID.GetNumberOfInputBuffers(_HIDHandle, ref numberInputBuffers);
					
					// The read handle is overlapped for Hid.InputReport.Read; the write handle is
					// opened only if this open succeeds.
					_ReadHandle = FileIOApiDeclarations.CreateFile(_MyDevicePathName,
					FileIOApiDeclarations.GENERIC_READ,
					FileIOApiDeclarations.FILE_SHARE_READ | FileIOApiDeclarations.FILE_SHARE_WRITE,
					ref securityAttributes,
					FileIOApiDeclarations.OPEN_EXISTING,
					FileIOApiDeclarations.FILE_FLAG_OVERLAPPED, 0);
					
					if (_ReadHandle != FileIOApiDeclarations.INVALID_HANDLE_VALUE) {
						_WriteHandle = FileIOApiDeclarations.CreateFile(_MyDevicePathName,
						FileIOApiDeclarations.GENERIC_WRITE,
						FileIOApiDeclarations.FILE_SHARE_READ |
						FileIOApiDeclarations.FILE_SHARE_WRITE,
						ref securityAttributes,
						FileIOApiDeclarations.OPEN_EXISTING,
						0, 0);
					}
				TTHID.FlushQueue(_ReadHandle);

				}
			}
		return deviceAvailable;
		}
		
		public void WriteOnly(string msg)
		{
			localMSG = msg;
			char[]  SendChars = new char[128];
			char[]  CharArray = msg.ToCharArray();
			byte[] ReportBytes = new byte[9];
			crc = 161;
			for(int i = 0; i < msg.Length; i++)
			{
				// Codes above 96 are lowered by 32, making lowercase letters uppercase; '#' bytes
				// are sent but left out of the checksum.
				if((CharArray[i] > 96) && (CharArray[i] != '#' ))
				{
					SendChars[i] = (char)(CharArray[i] -32);
				}
				else
				{
					SendChars[i] = CharArray[i];
				}
				if (SendChars[i] != '#')
				crc8((byte)SendChars[i]);
			}
			// A checksum equal to '#' or 0 would look like a continuation marker or padding, so
			// 119 is sent instead; CheckCRC accepts '#' and 0 as matches.
			if(crc == '#' || crc == 0)
				SendChars[msg.Length] = (char)119;
			else
				SendChars[msg.Length] = (char)crc;
			int charsToSend = msg.Length + 1;
			
			
			
			// Byte 0 is the report ID and stays 0 from allocation; data starts at byte 1, so "ab"
			// fills positions 1 to 3 with 'A', 'B' and the checksum.
			if (charsToSend < 2)
				ReportBytes[0] = 0;   //for the NET framework, the actually report is the second
			if (charsToSend <= 8)
			{
				for (int i = 0; i < charsToSend; i++)
				{
					ReportBytes[i + 1] = (byte)SendChars[i];
				}
				Hid.OutputReport outputReport = new Hid.OutputReport ();
				outputReport.Write (ReportBytes, _WriteHandle);
			}
			else
			{
				// Longer messages go out in 7-byte chunks with '#' in byte 8 meaning more follows.
				// For 11 bytes, count is 1: the first report has bytes 0 to 6 plus '#', and the
				// second has bytes 7 to 10, three zeros and 0 in byte 8.
				int count = (charsToSend - 1) / 7;
				for(int i = 0; i < count + 1; i++)
				{
					for(int j = 0; j < 7; j ++)
					{
						if(j + i*7 < charsToSend)
						{
							ReportBytes[j + 1] = (byte)SendChars[j + i * 7];
						}
						else{
							ReportBytes[j + 1] =  0;
						}
						
					}
					
					if(i != count )
					{
						ReportBytes[8] = (byte)'#';
					}else if((count + 1) * 7 + 1  == charsToSend)
					{
						ReportBytes[8] = (byte)SendChars[charsToSend - 1];
						if(ReportBytes[8] > 96)
							ReportBytes[8] -= 32;
					}
					else
					{
						ReportBytes[8] = 0;
					}
					
					Hid.OutputReport outputReport = new Hid.OutputReport ();
					outputReport.Write (ReportBytes, _WriteHandle);
					
				}
			}
		}
		
		/// <summary>
		/// Chains reads like ReadOnlyAssync but tracks progress in finish and disables the timer
		/// itself, leaving readsPending unchanged.
		/// </summary>
		public void ReadOnlyAssyncDel(IAsyncResult ar)
		{
			bool success = false;
			byte[] readBuffer = new Byte[0];
			string hex = "";
			ReadInputReportDelegate caller = (ReadInputReportDelegate) ar.AsyncState;
			caller.EndInvoke(ref _MyDeviceDetected, ref readBuffer, ref success, ar);
			
			if (ar.IsCompleted && success) {
				{
					// Index 0 is the report ID, so characters start at byte 1; the index 7 check
					// below needs an 8-character body.
					for ( int i = 1; i < readBuffer.Length; i++)
					{
						hex += ((char) readBuffer[i]).ToString();
					}
					
					char[] charArray = hex.ToCharArray();
					finish --;
					
					if(charArray[7] == '#')
					{
						for(int i = 0; i < 7; i ++)
						{
							wholeReply += charArray[i].ToString();
						}
						finish ++;
						ReadInputReportDelegate newTerminalCallback = new ReadInputReportDelegate(new Hid.InputReport().Read);
						System.Threading.Thread.Sleep(2);
						ar = newTerminalCallback.BeginInvoke(_ReadHandle,
						_HIDHandle,
						_WriteHandle,
						ref _MyDeviceDetected,
						ref readBuffer,
						ref success, new AsyncCallback(this.ReadOnlyAssyncDel), newTerminalCallback);
						System.Threading.Thread.Sleep(2);
						
					}
					else
					{
						wholeReply += hex;
						timerTimeout.Enabled = false;
						replyFinished = true;
						finish --;
						
					}
					
				}
			}
		}
		
		public void ReadOnlyAssync(IAsyncResult ar)
		{
			bool success = false;
			byte[] readBuffer = new Byte[0];
			string hex = "";
			ReadInputReportDelegate caller = (ReadInputReportDelegate) ar.AsyncState;
			caller.EndInvoke(ref _MyDeviceDetected, ref readBuffer, ref success, ar);
			
			if (ar.IsCompleted && success) {
				{
					for ( int i = 1; i < readBuffer.Length; i++)
					{
						hex += ((char) readBuffer[i]).ToString();
					}
					
					WriteWhenFinishedToGlobStringTask(hex);
					
				}
			}
			// WriteToGlobString has already counted any follow-up read, so readsPending stays
			// above zero across a chained reply.
			System.Threading.Interlocked.Decrement(ref readsPending);
		}
		
		
		
		private void WriteWhenFinishedToGlobStringTask(string recData)
		{
			WriteToGlobString(recData);
		}
		
		private void WriteToGlobString(string recData)
		{
			char[] charArray = recData.ToCharArray();
			// A '#' as eighth character marks a continuation: only the first 7 characters are kept
			// and another read starts. Two reports thus yield 7 characters plus all 8 of the last.
			if(charArray[7] == '#')
			{
				for(int i = 0; i < 7; i ++)
				{
					wholeReply += charArray[i].ToString();
				}
				
				bool success1 = false;
				byte[] readBuffer1 = new Byte[TTHID.Capabilities.InputReportByteLength];
				ReadInputReportDelegate newTerminalCallback = new ReadInputReportDelegate(new Hid.InputReport().Read);
				
				// Counted before BeginInvoke so ReadSync cannot see zero between starting this
				// read and its callback.
				System.Threading.Interlocked.Increment(ref readsPending);
				newTerminalCallback.BeginInvoke(_ReadHandle,
				_HIDHandle,
				_WriteHandle,
				ref _MyDeviceDetected,
				ref readBuffer1,
				ref success1, new AsyncCallback(this.ReadOnlyAssync), newTerminalCallback);
			}
			
			else
			{
				// The final report is appended whole, with its checksum and padding. Setting
				// replyFinished ends the wait loop in ReadSync.
				wholeReply += recData;
				timerTimeout.Enabled = false;
				replyFinished = true;
				finish = 10;
			}
			
		}
		
		
		
		/// <summary>
		/// Folds one byte in, lowest bit first: when the low bits of data and crc differ, crc is
		/// XORed with 24, shifted right and given its top bit, otherwise just shifted right.
		/// </summary>
		private void crc8(byte data)
		{
			byte i;
			for (i = 8; i>0; i--)
			{
				if (((data^crc) & 1)==1)
				{
					crc = (byte)(crc ^ 24);
					crc = (byte)((crc >> 1) | 128);
				}else
				crc =  (byte)(crc >> 1);
				data =  (byte)(data >> 1);
			}
		}
		
		
		private bool CheckCRC( string Reply)
		{
			// Strips the trailing NUL padding.
			string TrimmedReply =Reply.TrimEnd('\0');
			char[] ReplyChars = TrimmedReply.ToCharArray();
			// Replies starting with '7', such as the timer's error string, pass unchecked; an
			// empty trimmed reply throws here, which ReadSync's catch turns into a resend.
			if (ReplyChars[0] == '7')
				return true;
			
			crc = 161;
			// The checksum is recomputed over every character but the last, skipping zeros, and
			// compared with that last character.
			for(int i = 0; i < (TrimmedReply.Length - 1); i++)
			{
				if(ReplyChars[i]  != 0)
					crc8((byte)ReplyChars[i]);
			}
			if(crc == ReplyChars[TrimmedReply.Length - 1] ||crc == '#' || crc == 255 || crc == 0)
				return true;
			
			return false;
		}
		
		/// <summary>
		/// Blocks until the reply completes or the poll limit passes. On a failure the last message
		/// is resent once through recursion. bResend records that a resend was already made for this
		/// message, so a second failure returns an error string instead.
		/// </summary>
		public string ReadSync()
		{
			wholeReply = "";
			bool success1 = false;
			byte[] readBuffer1 = new Byte[TTHID.Capabilities.InputReportByteLength];
			
			replyFinished = false;
			finish = 0;
			ReadInputReportDelegate newTerminalCallback = new ReadInputReportDelegate(new Hid.InputReport().Read);
			
			
			
			// Counted before the read starts so the readsPending wait below covers it.
			System.Threading.Interlocked.Increment(ref readsPending);
			newTerminalCallback.BeginInvoke(_ReadHandle, //The handle to a file,
			_HIDHandle,
			_WriteHandle,
			ref _MyDeviceDetected,
			ref readBuffer1,
			ref success1, new AsyncCallback(this.ReadOnlyAssync),newTerminalCallback);
			
			
			// finish counts 5 ms sleeps. Once it passes 101, about 510 ms, the wait ends even
			// without a reply, but only once the reads still pending have ended, so that none
			// writes into the next call's reply.
			while (!(replyFinished))
			{
				System.Threading.Thread.Sleep(5);
				finish++;
				if(finish > 101)
				{
					replyFinished = true;

				}
			}
			while (readsPending > 0)
				System.Threading.Thread.Sleep(5);
			
			replyFinished = false;
			finish = 0;
			// Eight NULs means the only report read was all zeros, treated as no reply: the queue
			// is flushed and the message resent once.
			if(wholeReply == "\0\0\0\0\0\0\0\0")
			{
				TTHID.FlushQueue(_ReadHandle);

				if(bResend == true){
				bResend = false;
				return "ErrD1llNoreply";
				}
				else{
				bResend = true;
				WriteOnly(localMSG);
				System.Threading.Thread.Sleep(150);
				return ReadSync();
				
				}

			}
			bool crcOK;
			try
			{
				// Replies containing "ErrorT", as the timer handler stores, skip the checksum
				// check.
				if(wholeReply.Contains("ErrorT")){
					crcOK = true;
					bResend = false;
				}
				else
					crcOK = CheckCRC(wholeReply);
			}
			/*check if reply has the right length so its crc is calculated correctly. 
			 * If not, schedule for resend.
			*/
			catch
			{
				TTHID.FlushQueue(_ReadHandle);

				if(bResend == true){
				bResend = false;
				return "ErrD1llCalc";
				}
				else{
				bResend = true;
				WriteOnly(localMSG);
				System.Threading.Thread.Sleep(150);
				return ReadSync();
				}

			}
			//totw to CRC einai sosto, epistrefetai h apanthsh ston Master
			if(crcOK)
			{
				// NULs become '#', trailing '#' are trimmed and the checksum removed: "OK",
				// checksum and five NULs give "OK".
				bResend = false;
				string result1 = wholeReply.Replace('\0','#');
				result1 = result1.TrimEnd('#');
				return result1.Remove(result1.Length - 1);
			}
			else
			{
				// Reconnecting by the saved device ID reopens the handles before the resend.
				FindTheUniversalControl(localDeviceID);
		if(bResend == true){
				bResend = false;
				return "ErrD1llCRC";
				}
				else{
				bResend = true;
				WriteOnly(localMSG);
				System.Threading.Thread.Sleep(150);
				return ReadSync();
				
				}
			}
			
			
			
			
		}
		
		
	}
}
