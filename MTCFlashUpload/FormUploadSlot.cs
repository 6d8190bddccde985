/*
 * Uploads a firmware hex file to one slot module line by line through a GlobCom object, showing
 * progress and the old and new revisions. Load turns the file into command templates: five setup
 * commands, one per hex record, then seven closing ones. Each 'x' in a template is replaced by the
 * module ID when the line is sent. timerProgress then sends one line per tick, checks each reply's
 * status, repeats a failed line and closes once the ticks exceed the line count. UploadSlot runs
 * the same sequence as a retrying loop that updates the UI through Invoke.
 */
using DorreZo;
using MTCFlashUpload.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace MTCFlashUpload
{
	public class FormUploadSlot : Form
	{
		public struct ParameterForThread
		{
			public char status;

			public int b;

			public string reply;

			public Label lB;
		}

		private delegate void lReplyTextDelegate(string value, int cnt, bool restart);

		private delegate void closeDelegate();

		/// <summary>
		/// With 12 fixed commands, a hex file of more than 3988 records throws while the commands
		/// are built and ends in the "Could not open hexfile" message.
		/// </summary>
		private string[] batchFileLines = new string[4000];

		/// <summary>
		/// Templates are built with +=, which relies on each entry starting as null and
		/// concatenating as an empty string.
		/// </summary>
		private string[] batchFileLinesOrig = new string[4000];

		private int nrOfBatchFileLines;

		private int batchFileLine;

		private const double Wartezeit = 80.0;

		/// <summary>
		/// Counts ticks minus retried ones; the upload ends when this passes progressBar1.Maximum.
		/// </summary>
		private int WartezeitZaehler;

		private int lastLinewithError;

		private int CntMoves;

		private int minutestogo;

		public static int ID = 5;

		/// <summary>
		/// Replaces XYZ in the hex file name, so "123" gives Slot_123_CRC.hex.
		/// </summary>
		public static string FWV = "XXX";

		public static int devID = 0;

		/// <summary>
		/// Replaces _KEY_ in the two SCF lines that are sent after the last line.
		/// </summary>
		public static string KEY = "CEUAAC";

		/// <summary>
		/// Errors since Load; the 17th error is the first to find the count above 15, and it
		/// abandons the upload.
		/// </summary>
		public static int iCntErrors = 0;

		public static bool bAbortedByUser = false;

		public GlobCom Go = new GlobCom();

		private string strtmp = "";

		private bool replyok = true;

		private ParameterForThread pft;

		private bool pPleaseExit;
		private System.ComponentModel.IContainer components;
		private ProgressBar progressBar1;
		private System.Windows.Forms.Timer timerProgress;
		private OpenFileDialog openFlashFileDialog;
		private Label lReply;
		private Label lOldFW;
		private Label lNewFW;
		private Label label1;

		public FormUploadSlot()
		{
			InitializeComponent();
		}

		private void OnMove(EventArgs e)
		{
		}

		private void FormUploadSlot_Move(object sender, EventArgs e)
		{
			// The counter is tested before it increments, so the warning starts at the fifth move.
			if (CntMoves++ > 3)
			{
				MessageBox.Show("Please do not move this window!!!", "Caution do not move", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		private void FormUploadSlot_Load(object sender, EventArgs e)
		{
			iCntErrors = 0;
			// Places the window 240 pixels right of and below the owner's corner, so the form
			// needs an owner.
			Location = new System.Drawing.Point(base.Owner.Location.X + 240, base.Owner.Location.Y + 240);
			Text = Text + " " + ID + ". Upload needs about 18 min per module";
			Go.FindTheUniversalControl(devID);
			try
			{
				openFlashFileDialog.FileName = "Slot_XYZ_CRC.hex";
				openFlashFileDialog.FileName = openFlashFileDialog.FileName.Replace("XYZ", FWV);
				openFlashFileDialog.DefaultExt = "hex";
				StreamReader streamReader = null;
				string text = null;
				int num = 0;
				for (int i = 0; i < 4000; i++)
				{
					batchFileLines[i] = "";
				}


				// Indices 0 to 4 are the setup commands; index 0 is filled last but is still sent
				// first, since lines are sent by index.
				batchFileLinesOrig[1] = "0AUM1";

				batchFileLinesOrig[2] += "x";
				batchFileLinesOrig[2] += "SBMB";

				batchFileLinesOrig[3] += "x";
				batchFileLinesOrig[3] += "RFV1";

				batchFileLinesOrig[4] += "x";
				batchFileLinesOrig[4] += "SRS1";

				batchFileLinesOrig[0] += "x";
				batchFileLinesOrig[0] += "S";
				num = 5;
				try
				{
					streamReader = File.OpenText(openFlashFileDialog.FileName);

					// Each record loses its leading colon and becomes x + 'H' + record, so with ID
					// 5 the line :10000000AB becomes 5H10000000AB.
					for (text = streamReader.ReadLine(); text != null; text = streamReader.ReadLine())
					{
						batchFileLinesOrig[num] = "";
						batchFileLinesOrig[num] += "x";
						batchFileLinesOrig[num] += "H";
						batchFileLinesOrig[num] += text.TrimStart(':');
						num++;
					}
					streamReader.Close();

					// Closing commands are two M, two S, 0AUM0 and two RFV1, which makes
					// nrOfBatchFileLines the record count plus 12.
					batchFileLinesOrig[num] += "x";
					batchFileLinesOrig[num++] += "M";

					batchFileLinesOrig[num] += "x";
					batchFileLinesOrig[num++] += "M";

					batchFileLinesOrig[num] += "x";
					batchFileLinesOrig[num++] += "S";

					batchFileLinesOrig[num] += "x";
					batchFileLinesOrig[num++] += "S";

					batchFileLinesOrig[num++] = "0AUM0";

					batchFileLinesOrig[num] += "x";
					batchFileLinesOrig[num++] += "RFV1";

					batchFileLinesOrig[num] += "x";
					batchFileLinesOrig[num++] += "RFV1";

					nrOfBatchFileLines = num;
					batchFileLine = 0;
					timerProgress.Interval = 550;
					progressBar1.Maximum = nrOfBatchFileLines;
					WartezeitZaehler = 0;
					timerProgress.Enabled = true;
				}
				catch
				{
					MessageBox.Show("Could not open hexfile");
				}
			}
			catch
			{
				WartezeitZaehler = 0;
				timerProgress.Enabled = true;
			}
		}

		/// <summary>
		/// Called through Invoke from UploadSlot. The estimate is remaining lines times 4, divided
		/// by 500, in whole minutes: 2512 lines with cnt 12 gives 2500*4/500 = 20, and fewer than
		/// 125 lines left shows 0.
		/// </summary>
		private void SetLabelText(string text, int cnt, bool restart)
		{
			lReply.Text = text;
			if (restart)
			{
				label1.Text = "RESTART";
				progressBar1.Value = 0;
				return;
			}
			label1.Text = "approximately " + (nrOfBatchFileLines - cnt) * 4 / 500 + " minutes left";
			progressBar1.Value++;
		}

		private void CloseApp()
		{
			Close();
		}

		private void timerProgress_Tick(object sender, EventArgs e)
		{
			WartezeitZaehler++;
			// After Maximum+1 ticks that were not retries, that is once every line is sent, the
			// form closes.
			if (WartezeitZaehler >= progressBar1.Maximum + 1)
			{
				timerProgress.Enabled = false;
				Close();
				return;
			}
			// The 2000 ms at index 4 and at the third-from-last line leave the module time to
			// settle. After the reply, the interval is set to 350 before the next tick.
			if (batchFileLine == nrOfBatchFileLines - 3 || batchFileLine == 4)
			{
				timerProgress.Interval = 2000;
			}
			else if (batchFileLine < 13)
			{
				timerProgress.Interval = 400;
			}
			else
			{
				timerProgress.Interval = 400;
			}
			batchFileLines[batchFileLine] = batchFileLinesOrig[batchFileLine].Replace("x", ID.ToString());
			// An SCF command at either position is skipped with a 1 ms interval and sent after the
			// last line instead; the skip still counts as a tick but not as a bar step.
			if (batchFileLine == nrOfBatchFileLines - 8 || batchFileLine == nrOfBatchFileLines - 9)
			{
				if (batchFileLinesOrig[batchFileLine].Contains("SCF"))
				{
					batchFileLine++;
					timerProgress.Interval = 1;
					return;
				}
			}
			Go.WriteOnly(batchFileLines[batchFileLine]);
			strtmp = Go.ReadSync();
			label1.Text = batchFileLine.ToString();


			timerProgress.Interval = 350;
			lReply.Text = strtmp;
			char[] array = strtmp.ToCharArray();
			// The reply to the SBMB line, minus its first five characters, is shown as the old
			// revision; the final RFV1 reply gives the new one.
			if (batchFileLine == 2)
			{
				lOldFW.Text = strtmp.Remove(0, Math.Min(5, strtmp.Length));
			}
			if (batchFileLine == nrOfBatchFileLines - 1)
			{
				lNewFW.Text = strtmp.Remove(0, Math.Min(5, strtmp.Length));
			}
			// Character 4 of the reply is the status, and '0' means OK; a reply shorter than 5
			// characters is an error too. Only data lines between index 8 and end-11 are checked.
			if ((array.Length < 5 || array[4] != '0') && batchFileLine > 7 && batchFileLine < nrOfBatchFileLines - 10)
			{
				pft.status = 'e';
				timerProgress.Enabled = false;
				string text = "Error ocured in line ";
				text += batchFileLines[batchFileLine].Remove(10);
				text = text + " of slot module nr " + ID + ".\nThe Flashtool tries automatically to write last line again.";
				// The 17th error since Load sends 0AUM0 and disposes the form instead of retrying.
				if (iCntErrors++ > 15)
				{
					text += "\nThere were too many USB communication errors!\nWe strongly recommend to use a different PC for the upload Process and start it again!";
					Go.WriteOnly("0AUM0");
					Go.ReadSync();
					MessageBox.Show(text, "FW upload Slot error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					Dispose();
					return;
				}
				// These cancel this tick's increments, so the same line is sent again on the next
				// tick and the retry counts neither toward the tick limit nor the bar.
				batchFileLine--;
				WartezeitZaehler--;
				progressBar1.Value--;
				Go.FindTheUniversalControl(devID);
				timerProgress.Interval = 2000;
				Thread.Sleep(200);
				Go.FindTheUniversalControl(devID);
				timerProgress.Enabled = true;
			}
			batchFileLine++;
			progressBar1.Value++;
			minutestogo = (nrOfBatchFileLines - batchFileLine) * 4 / 500;
			label1.Text = $"about {minutestogo} minutes left";
			if (batchFileLine >= nrOfBatchFileLines)
			{
				Go.FindTheUniversalControl(devID);
				timerProgress.Enabled = false;
				// Only index end-9 is tested, but both end-9 and end-8 are then sent with every
				// 'H' removed and _KEY_ replaced. The timer restarts so that a later tick passes
				// the limit and closes the form.
				if (batchFileLines[nrOfBatchFileLines - 9].Contains("SCF"))
				{
					try
					{
						string text2 = batchFileLines[nrOfBatchFileLines - 9];
						text2 = text2.Replace("H", "");
						text2 = text2.Replace("_KEY_", KEY);
						Go.WriteOnly(text2);
						Go.ReadSync();
						text2 = batchFileLines[nrOfBatchFileLines - 8];
						text2 = text2.Replace("H", "");
						text2 = text2.Replace("_KEY_", KEY);
						Go.WriteOnly(text2);
						Go.ReadSync();
					}
					catch
					{
						MessageBox.Show("Could not write Flash CRC Slot " + ID + ". Please use command SCF to write it manually");
					}
				}
				timerProgress.Enabled = true;
			}
		}

		/// <summary>
		/// Takes its argument as object, as a thread start does. It sends from batchFileLines,
		/// where lines the timer has not reached are still the empty strings set in Load.
		/// </summary>
		private void UploadSlot(object o)
		{
			ParameterForThread parameterForThread = (ParameterForThread)o;
			closeDelegate method = CloseApp;
			for (int i = 0; i < nrOfBatchFileLines; i++)
			{
				// An SCF line here is passed over by sending the following line in this pass.
				if (i == nrOfBatchFileLines - 8 || i == nrOfBatchFileLines - 9)
				{
					if (batchFileLinesOrig[i].Contains("SCF"))
					{
						i++;
						timerProgress.Interval = 1;
					}
				}
				if (lReply.InvokeRequired)
				{
					Invoke(new lReplyTextDelegate(SetLabelText), strtmp, i, false);
				}
				else
				{
					lReply.Text = strtmp + " (No Invoke)";
				}
				try
				{
					// Up to three attempts per line; a good reply adds 10 to j, which ends the
					// loop.
					for (int j = 0; j < 3; j++)
					{
						Thread.Sleep(90);
						Go.WriteOnly(batchFileLines[i]);
						Thread.Sleep(80);
						strtmp = Go.ReadSync();
						Thread.Sleep(90);
						char[] array = strtmp.ToCharArray();
						pft.reply = strtmp;
						// Checks indices 7 to end-11; a reply of fewer than 5 characters throws,
						// and the empty catch then moves on to the next line.
						if (array[4] != '0' && i > 6 && i < nrOfBatchFileLines - 10)
						{
							string text = "Error ocured in line ";
							text += batchFileLines[i].Remove(10);
							text = text + " of slot module nr " + ID + ".\nThe Flashtool tries automatically to write last line again.";
							if (iCntErrors++ > 15)
							{
								text += "\nThere were too many USB communication errors!\nWe strongly recommend to use a different PC for the upload Process and start it again!";
								Go.WriteOnly("0AUM0");
								Go.ReadSync();
								bAbortedByUser = true;
								Invoke(method);
								MessageBox.Show(text, "FW upload Slot error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
								return;
							}
							// When the previous failure was on this same line, the module is reset
							// with 0AUM0, two ID+S commands 1.2 s apart and 0AUM1. RESTART is
							// shown and i becomes 0, so the loop's increment resumes at index 1.
							if (lastLinewithError == i)
							{
								Go.WriteOnly("0AUM0");
								strtmp = Go.ReadSync();
								Go.WriteOnly(ID + "S");
								strtmp = Go.ReadSync();
								Thread.Sleep(1200);
								Go.FindTheUniversalControl(devID);
								Go.WriteOnly(ID + "S");
								strtmp = Go.ReadSync();
								Thread.Sleep(1200);
								Go.FindTheUniversalControl(devID);
								Go.WriteOnly("0AUM1");
								strtmp = Go.ReadSync();
								lReplyTextDelegate method2 = SetLabelText;
								Invoke(method2, strtmp, i, true);
								i = 0;
							}
							else
							{
								lastLinewithError = i;
							}
							// After any failure, the device is looked up twice and about 2.1 s
							// pass before the next attempt.
							Go.FindTheUniversalControl(devID);
							Thread.Sleep(200);
							Go.FindTheUniversalControl(devID);
							Thread.Sleep(1900);
						}
						else
						{
							j += 10;
						}
					}
				}
				catch
				{
				}
			}
			Invoke(method);
		}

		private void progressBar1_Click(object sender, EventArgs e)
		{
		}

		private void label1_Click(object sender, EventArgs e)
		{
		}

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUploadSlot));
			progressBar1 = new System.Windows.Forms.ProgressBar();
			timerProgress = new System.Windows.Forms.Timer(components);
			openFlashFileDialog = new System.Windows.Forms.OpenFileDialog();
			lReply = new System.Windows.Forms.Label();
			lOldFW = new System.Windows.Forms.Label();
			lNewFW = new System.Windows.Forms.Label();
			label1 = new System.Windows.Forms.Label();
			SuspendLayout();
			progressBar1.BackColor = System.Drawing.Color.FromArgb(179, 209, 249);
			progressBar1.ForeColor = System.Drawing.Color.FromArgb(0, 188, 90);
			progressBar1.Location = new System.Drawing.Point(37, 26);
			progressBar1.Name = "progressBar1";
			progressBar1.Size = new System.Drawing.Size(518, 38);
			progressBar1.TabIndex = 0;
			progressBar1.Click += new System.EventHandler(progressBar1_Click);
			timerProgress.Tick += new System.EventHandler(timerProgress_Tick);
			openFlashFileDialog.FileName = "Slot.hex";
			lReply.AutoSize = true;
			lReply.Location = new System.Drawing.Point(34, 80);
			lReply.Name = "lReply";
			lReply.Size = new System.Drawing.Size(0, 13);
			lReply.TabIndex = 1;
			lOldFW.AutoSize = true;
			lOldFW.Location = new System.Drawing.Point(442, 9);
			lOldFW.Name = "lOldFW";
			lOldFW.Size = new System.Drawing.Size(87, 13);
			lOldFW.TabIndex = 2;
			lOldFW.Text = "Old FW Revision";
			lNewFW.AutoSize = true;
			lNewFW.Location = new System.Drawing.Point(442, 80);
			lNewFW.Name = "lNewFW";
			lNewFW.Size = new System.Drawing.Size(93, 13);
			lNewFW.TabIndex = 3;
			lNewFW.Text = "New FW Revision";
			label1.AutoSize = true;
			label1.Location = new System.Drawing.Point(34, 9);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(100, 13);
			label1.TabIndex = 4;
			label1.Text = "about 15 minutes to";
			label1.Click += new System.EventHandler(label1_Click);
			base.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
			base.BackColor = System.Drawing.Color.FromArgb(179, 209, 249);
			base.BackgroundImage = Resources.WhiteBlue;
			base.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			base.CausesValidation = false;
			base.ClientSize = new System.Drawing.Size(612, 125);
			base.ControlBox = false;
			base.Controls.Add(label1);
			base.Controls.Add(lNewFW);
			base.Controls.Add(lOldFW);
			base.Controls.Add(lReply);
			base.Controls.Add(progressBar1);
			base.Cursor = System.Windows.Forms.Cursors.No;
			base.DoubleBuffered = true;
			base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MaximumSize = new System.Drawing.Size(618, 153);
			base.MinimizeBox = false;
			base.MinimumSize = new System.Drawing.Size(614, 139);
			base.Name = "FormUploadSlot";
			base.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "Dont move this window Firmware Upload of Slot Module: ";
			base.Load += new System.EventHandler(FormUploadSlot_Load);
			base.MouseClick += new System.Windows.Forms.MouseEventHandler(FormUploadSlot_MouseClick);
			base.Move += new System.EventHandler(FormUploadSlot_Move);
			ResumeLayout(false);
			PerformLayout();
		}

		private void FormUploadSlot_MouseClick(object sender, MouseEventArgs e)
		{
		}
	}
}
