/*
 * Main window: a slot number and firmware version, seeded from FormUploadSlot's static ID and FWV
 * and written back on click, before opening the slot upload or mainboard update window.
 */
using System;
using System.Windows.Forms;

namespace MTCFlashUpload
{
	public class FlashUploadMain : Form
	{
		private NumericUpDown numSlotID;

		private TextBox tbFWV;

		private Button bUploadSlot;

		private Button bUpdateMB;

		public FlashUploadMain()
		{
			InitializeComponent();
		}

		private void bUploadSlot_Click(object sender, EventArgs e)
		{
			FormUploadSlot.ID = (int)numSlotID.Value;
			FormUploadSlot.FWV = tbFWV.Text;
			new FormUploadSlot().Show(this);
		}

		private void bUpdateMB_Click(object sender, EventArgs e)
		{
			new FormProgMBFl().Show(this);
		}

		private void InitializeComponent()
		{
			numSlotID = new System.Windows.Forms.NumericUpDown();
			tbFWV = new System.Windows.Forms.TextBox();
			bUploadSlot = new System.Windows.Forms.Button();
			bUpdateMB = new System.Windows.Forms.Button();
			SuspendLayout();
			numSlotID.Location = new System.Drawing.Point(12, 12);
			numSlotID.Name = "numSlotID";
			numSlotID.Size = new System.Drawing.Size(60, 20);
			numSlotID.Value = FormUploadSlot.ID;
			tbFWV.Location = new System.Drawing.Point(84, 12);
			tbFWV.Name = "tbFWV";
			tbFWV.Size = new System.Drawing.Size(80, 20);
			tbFWV.Text = FormUploadSlot.FWV;
			bUploadSlot.Location = new System.Drawing.Point(176, 10);
			bUploadSlot.Name = "bUploadSlot";
			bUploadSlot.Size = new System.Drawing.Size(130, 23);
			bUploadSlot.Text = "Upload slot module FW";
			bUploadSlot.Click += new EventHandler(bUploadSlot_Click);
			bUpdateMB.Location = new System.Drawing.Point(176, 42);
			bUpdateMB.Name = "bUpdateMB";
			bUpdateMB.Size = new System.Drawing.Size(130, 23);
			bUpdateMB.Text = "Update MB";
			bUpdateMB.Click += new EventHandler(bUpdateMB_Click);
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(318, 77);
			base.Controls.Add(numSlotID);
			base.Controls.Add(tbFWV);
			base.Controls.Add(bUploadSlot);
			base.Controls.Add(bUpdateMB);
			base.Name = "FlashUploadMain";
			Text = "MTC Flash Upload";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
