// A plain stand-in of the USB-attached MTC unit (the device itself is not rebuilt). It joins the
// output reports the way GlobCom.WriteOnly splits them, checks their CRC-8, keeps the data of the
// Intel HEX records of the H lines it accepts, and answers each command with one reply: the
// command's first four characters, the status ('0' done, '1' refused) and its firmware revision,
// the 4-hex-digit sum of the kept data.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace HID_Test_Application
{
	public class MtcUnit
	{
		/// <summary>
		/// The attached units: by default one, vendor ID 1003 and product ID 8227 (unit ID 0).
		/// </summary>
		public static readonly List<MtcUnit> Attached = new List<MtcUnit> { new MtcUnit(1003, 8227) };

		public readonly int VendorID;

		public readonly int ProductID;

		internal readonly BlockingCollection<byte[]> InputReports = new BlockingCollection<byte[]>();

		private readonly Dictionary<int, byte> image = new Dictionary<int, byte>();

		private string received = "";

		public MtcUnit(int vendorID, int productID)
		{
			VendorID = vendorID;
			ProductID = productID;
		}

		public string Path
		{
			get { return "hid#vid_" + VendorID + "&pid_" + ProductID; }
		}

		public string Revision
		{
			get { return (image.Values.Sum(b => b) & 0xFFFF).ToString("X4"); }
		}

		/// <summary>
		/// CRC-8 as GlobCom computes it: start 161, '#' skipped, 119 in place of '#' or 0.
		/// </summary>
		public static char Crc8(string text)
		{
			int crc = 161;
			foreach (char c in text.Where(c => c != '#'))
			{
				for (int i = 0, data = (byte)c; i < 8; i++, data >>= 1)
				{
					crc = ((data ^ crc) & 1) == 1 ? ((crc ^ 24) >> 1) | 128 : crc >> 1;
				}
			}
			return (char)(crc == '#' || crc == 0 ? 119 : crc);
		}

		/// <summary>
		/// Takes one output report (report ID, 8 payload bytes): '#' in the last byte means more
		/// follows, otherwise the command ends, padded with NULs, its CRC-8 last.
		/// </summary>
		internal void Output(byte[] report)
		{
			bool more = report[8] == '#';
			received += new string(report.Skip(1).Take(more ? 7 : 8).Select(b => (char)b).ToArray());
			if (more)
			{
				return;
			}
			string message = received.TrimEnd('\0');
			received = "";
			if (message.Length > 0)
			{
				string command = message.Remove(message.Length - 1);
				Command(command, Crc8(command) == message[message.Length - 1]);
			}
		}

		/// <summary>
		/// Answers a command; refused when its CRC-8 is wrong or an H line's record is not valid.
		/// </summary>
		protected virtual void Command(string command, bool crcOK)
		{
			Match hexLine = Regex.Match(command, "^[0-9]+H(.*)$");
			bool done = crcOK && (!hexLine.Success || Store(hexLine.Groups[1].Value));
			Reply(command.PadRight(4).Substring(0, 4) + (done ? "0" : "1") + Revision);
		}

		/// <summary>
		/// Keeps the data of an Intel HEX record whose length and checksum are right.
		/// </summary>
		private bool Store(string record)
		{
			if (!Regex.IsMatch(record, "^([0-9A-F]{2}){5,}$"))
			{
				return false;
			}
			byte[] bytes = Enumerable.Range(0, record.Length / 2).Select(i => System.Convert.ToByte(record.Substring(2 * i, 2), 16)).ToArray();
			if (bytes.Length != bytes[0] + 5 || bytes.Sum(b => b) % 256 != 0)
			{
				return false;
			}
			for (int i = 0; bytes[3] == 0 && i < bytes[0]; i++)
			{
				image[(bytes[1] << 8) + bytes[2] + i] = bytes[4 + i];
			}
			return true;
		}

		/// <summary>
		/// Queues a reply and its CRC-8: 8 payload bytes a report, '#' at index 7 when more follows.
		/// </summary>
		protected void Reply(string text)
		{
			string data = text + Crc8(text);
			for (; data.Length > 8; data = data.Substring(7))
			{
				Send(data.Substring(0, 7) + "#");
			}
			Send(data);
		}

		/// <summary>
		/// Queues one input report: report ID 0, then the payload padded with NULs.
		/// </summary>
		protected void Send(string payload)
		{
			byte[] report = new byte[9];
			for (int i = 0; i < payload.Length; i++)
			{
				report[i + 1] = (byte)payload[i];
			}
			InputReports.Add(report);
		}
	}
}
