/*
 * Drives the main window through a real message loop against a test unit, pressing its buttons and
 * checking the commands the unit records, the windows' labels and the message boxes shown. Each
 * upload test writes its own hex file named by the firmware version and sets FormUploadSlot.devID
 * to the test unit's ID. Press closes every modal box it finds and ends the run once the opened
 * window is gone or its time runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MTCFlashUpload;
using Xunit;

namespace Tests
{
	public class FlashUploadTests
	{
		private readonly List<string> dialogs = new List<string>();

		/// <summary>
		/// Writes Slot_FWV_CRC.hex: data records of four 01 bytes (record bad with a wrong
		/// checksum), the end record, and the two SCF lines.
		/// </summary>
		private static string[] WriteHexFile(string FWV, int records, int bad)
		{
			// For record i, the bytes 04, address 4i, type 00 and four 01s sum to 8+4i, so the
			// checksum is (-8-4i)&255: i=0 gives F8 and i=1 gives F4. The bad record gets one
			// more, so its bytes no longer sum to a multiple of 256.
			string[] lines = Enumerable.Range(0, records).Select(i => ":04" + (4 * i).ToString("X4") + "0001010101" + ((i == bad ? 1 : 0) - 8 - 4 * i & 255).ToString("X2")).Concat(new[] { ":00000001FF", ":SCF1_KEY_", ":SCF2_KEY_" }).ToArray();
			File.WriteAllLines("Slot_" + FWV + "_CRC.hex", lines);
			return lines;
		}

		/// <summary>
		/// Runs the main window, sets the slot number and firmware version, presses the button
		/// named and returns the window it opened, once that is gone or the seconds have passed.
		/// Message boxes are noted in dialogs and closed; act runs on the opened window.
		/// </summary>
		private Form Press(string button, int slot, string FWV, int seconds, Action<Form> act = null)
		{
			FlashUploadMain main = new FlashUploadMain();
			Form opened = null;
			DateTime end = DateTime.Now.AddSeconds(seconds);
			Timer poll = new Timer { Interval = 100, Enabled = true };
			poll.Tick += (s, e) =>
			{
				// The timer also ticks inside a modal box's own message loop, so a box shown while
				// the opened window starts is noted and closed before PerformClick returns.
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
				{
					dialogs.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog));
					dialog.Close();
				}
				if (opened != null && (opened.IsDisposed || DateTime.Now > end))
				{
					main.Close();
				}
			};
			main.Shown += (s, e) =>
			{
				((NumericUpDown)main.Controls["numSlotID"]).Value = slot;
				main.Controls["tbFWV"].Text = FWV;
				((Button)main.Controls[button]).PerformClick();
				// Show(this) makes main the owner, so the opened window is its first owned form.
				opened = main.OwnedForms[0];
				act?.Invoke(opened);
			};
			Application.Run(main);
			poll.Dispose();
			return opened;
		}

		[Fact]
		public void UploadSendsTheHexFileRetryingAShortReplyThenTheKeyedSCFLinesAndCloses()
		{
			using (TestUnit unit = new TestUnit(1))
			{
				FormUploadSlot.devID = 1;
				string[] hex = WriteHexFile("T1", 4, -1);
				unit.ShortTo = "3H" + hex[3].Substring(1);
				Label oldFW = null;
				Label newFW = null;
				Form slot = Press("bUploadSlot", 3, "T1", 60, form =>
				{
					oldFW = (Label)form.Controls["lOldFW"];
					newFW = (Label)form.Controls["lNewFW"];
				});
				Assert.True(slot.IsDisposed);
				// hex[3] is sent twice because its first reply was cut short. Four records of four
				// 01 bytes make the new revision 0010.
				Assert.Equal(new[] { "3S", "0AUM1", "3SBMB", "3RFV1", "3SRS1" }.Concat(new[] { 0, 1, 2, 3, 3, 4 }.Select(i => "3H" + hex[i].Substring(1))).Concat(new[] { "3M", "3M", "3S", "3S", "0AUM0", "3RFV1", "3RFV1", "3SCF1CEUAAC", "3SCF2CEUAAC" }), unit.Commands);
				Assert.Equal("0000", oldFW.Text);
				Assert.Equal("0010", newFW.Text);
				Assert.Empty(dialogs);
			}
		}

		[Fact]
		public void ARefusedDataLineIsSentAgainUntilTheSeventeenthErrorAborts()
		{
			using (TestUnit unit = new TestUnit(1))
			{
				FormUploadSlot.devID = 1;
				string[] hex = WriteHexFile("T2", 5, 3);
				Form slot = Press("bUploadSlot", 3, "T2", 90);
				Assert.True(slot.IsDisposed);
				// Skip(8) passes the five setup commands and the three good records 0 to 2.
				Assert.Equal(Enumerable.Repeat("3H" + hex[3].Substring(1), 17).Concat(new[] { "0AUM0" }), unit.Commands.Skip(8));
				Assert.Contains("too many USB communication errors", Assert.Single(dialogs));
			}
		}

		[Fact]
		public void WithoutTheHexFileItSaysSoSendsNothingAndWarnsWhenMoved()
		{
			using (TestUnit unit = new TestUnit(1))
			{
				FormUploadSlot.devID = 1;
				string[] beforeMoves = null;
				Press("bUploadSlot", 3, "none", 3, form =>
				{
					beforeMoves = dialogs.ToArray();
					for (int i = 0; i < 5; i++)
					{
						form.Left += 10;
					}
				});
				Assert.Equal(new[] { "Could not open hexfile" }, beforeMoves);
				Assert.Equal("Please do not move this window!!!", dialogs.Last());
				Assert.Empty(unit.Commands);
			}
		}

		[Fact]
		public void MainboardUpdateWindowFillsItsBarAndClosesItself()
		{
			// Set before the click, since the window is created by it.
			FormProgMBFl.DELAY = 10;
			ProgressBar bar = null;
			Form progress = Press("bUpdateMB", 0, "", 30, form => bar = (ProgressBar)form.Controls[0]);
			Assert.True(progress.IsDisposed);
			Assert.Equal(bar.Maximum, bar.Value);
		}
	}
}
