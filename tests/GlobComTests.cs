/*
 * Checks GlobCom's open, write and read against TestUnit, a unit that plugs itself into
 * MtcUnit.Attached, records each command and can answer badly, late or cut short. Parallel runs
 * are turned off because Attached is a shared static list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorreZo;
using HID_Test_Application;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A unit of the test's own, plugged in beside the default one: it records each command and
	/// answers the first Faults of them with an empty report or a reply whose CRC-8 is wrong,
	/// the command ShortTo with its first two characters alone, and when Late, the next one's
	/// reply in two reports, 300 and 600 ms late.
	/// </summary>
	public class TestUnit : MtcUnit, IDisposable
	{
		public readonly List<string> Commands = new List<string>();

		public int Faults;

		public bool EmptyReport;

		public string ShortTo;

		public bool Late;

		/// <summary>
		/// The default unit, with product ID 8227, is unit ID 0, so unit ID n gets 8227+n.
		/// Disposing the unit takes it out of Attached again.
		/// </summary>
		public TestUnit(int ID) : base(1003, 8227 + ID)
		{
			Attached.Add(this);
		}

		protected override void Command(string command, bool crcOK)
		{
			Commands.Add(command);
			if (command == ShortTo)
			{
				ShortTo = null;
				Reply(command.Remove(2));
			}
			else if (Late)
			{
				Late = false;
				string reply = command.Remove(4) + "0" + Revision;
				reply += Crc8(reply);
				// The 10-character reply is split as Reply would split it: the part ending in '#'
				// first, then the last three characters 300 ms later.
				Task.Delay(300).ContinueWith(t => Send(reply.Remove(7) + "#"));
				Task.Delay(600).ContinueWith(t => Send(reply.Substring(7)));
			}
			else if (Faults-- <= 0)
			{
				base.Command(command, crcOK);
			}
			else
			{
				Send(EmptyReport ? "" : command + (char)(Crc8(command) ^ 1));
			}
		}

		public void Dispose()
		{
			Attached.Remove(this);
		}
	}

	public class GlobComTests
	{
		[Fact]
		public void FindTheUniversalControlOpensOnlyAnAttachedUnit()
		{
			Assert.Equal(1, new GlobCom().FindTheUniversalControl(0));
			Assert.Equal(0, new GlobCom().FindTheUniversalControl(7));
		}

		[Fact]
		public void ReadSyncReturnsTheReplyToShortAndLongCommands()
		{
			using (TestUnit unit = new TestUnit(1))
			{
				SelnovikMTCInterface mtc = new GlobCom();
				mtc.FindTheUniversalControl(1);
				mtc.WriteOnly("1rfv1");
				Assert.Equal("1RFV00000", mtc.ReadSync());
				// The bytes 04 00 00 00 01 02 03 04 sum to 14, and F2 brings them to 256, so the
				// record is kept and the revision becomes 000A.
				mtc.WriteOnly("1H0400000001020304F2");
				Assert.Equal("1H040000A", mtc.ReadSync());
				unit.Late = true;
				mtc.WriteOnly("1RFV1");
				Assert.Equal("1RFV0000A", mtc.ReadSync());
				Assert.Equal(new[] { "1RFV1", "1H0400000001020304F2", "1RFV1" }, unit.Commands);
			}
		}

		[Fact]
		public void ReadSyncResendsOnceThenReturnsTheError()
		{
			Assert.Equal("ErrD1llCalc", Reply(new GlobCom(), 7));
			using (TestUnit unit = new TestUnit(2) { Faults = 1 })
			{
				GlobCom mtc = new GlobCom();
				Assert.Equal("2RFV00000", Reply(mtc, 2));
				unit.Faults = 1;
				// Each bad reply costs one resend, so each Reply here sends two commands, eight in
				// all by the end.
				Assert.Equal("2RFV00000", Reply(mtc, 2));
				unit.Faults = 2;
				Assert.Equal("ErrD1llCRC", Reply(new GlobCom(), 2));
				unit.EmptyReport = true;
				unit.Faults = 2;
				Assert.Equal("ErrD1llNoreply", Reply(new GlobCom(), 2));
				Assert.Equal(8, unit.Commands.Count);
			}
		}

		[Fact]
		public void InitDllDropsAReplyLeftUnread()
		{
			SelnovikMTCInterface mtc = new GlobCom();
			mtc.FindTheUniversalControl(0);
			mtc.WriteOnly("0AUM1");
			// initDll drops the queued reply to 0AUM1, so ReadSync reads the reply to 5SBMB.
			mtc.initDll();
			mtc.WriteOnly("5SBMB");
			Assert.StartsWith("5SBM0", mtc.ReadSync());
		}

		private static string Reply(SelnovikMTCInterface mtc, int ID)
		{
			mtc.FindTheUniversalControl(ID);
			mtc.WriteOnly(ID + "RFV1");
			return mtc.ReadSync();
		}
	}
}
