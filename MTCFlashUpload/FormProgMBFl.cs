/*
 * Shows a small window whose progress bar advances on a timer until the form disposes itself. The
 * constructor runs InitializeComponent2, which builds the bar and a timer owned by components2.
 * Load starts the timer at DELAY milliseconds, and each Tick either steps the bar or ends the
 * form.
 */
using System;
using System.Windows.Forms;

namespace MTCFlashUpload
{
	public class FormProgMBFl : Form
	{
		/// <summary>
		/// Tick interval in milliseconds, read in Load, so a change applies to forms loaded
		/// afterwards.
		/// </summary>
		public static int DELAY = 400;

		private int cntTime;

		private System.ComponentModel.IContainer components2 = null;

		private ProgressBar progressBar2;

		private Timer timer1;

		private System.ComponentModel.IContainer components = null;

		public FormProgMBFl()
		{
			InitializeComponent2();
		}

		private void FormProgMBFl_Load(object sender, EventArgs e)
		{
			timer1.Enabled = true;
			timer1.Interval = DELAY;
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			// cntTime is tested before it increments, so ticks 1 to 102 step the bar and tick 103
			// disposes the form; with the default Step of 10 and Maximum 1000, the bar fills after
			// 100 steps.
			if (cntTime++ >= 101)
			{
				Dispose();
			}
			else
			{
				progressBar2.PerformStep();
			}
		}

		private void InitializeComponent()
		{
			SuspendLayout();
			base.ClientSize = new System.Drawing.Size(531, 92);
			base.Name = "FormProgMBFl";
			base.Load += new EventHandler(FormProgMBFl_Load_1);
			ResumeLayout(false);
		}

		private void FormProgMBFl_Load_1(object sender, EventArgs e)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components2 != null)
			{
				components2.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent2()
		{
			components2 = new System.ComponentModel.Container();
			progressBar2 = new System.Windows.Forms.ProgressBar();
			timer1 = new System.Windows.Forms.Timer(components2);
			SuspendLayout();
			progressBar2.Location = new System.Drawing.Point(36, 26);
			progressBar2.MarqueeAnimationSpeed = 300;
			progressBar2.Maximum = 1000;
			progressBar2.Name = "progressBar1";
			progressBar2.Size = new System.Drawing.Size(206, 40);
			progressBar2.TabIndex = 0;
			timer1.Tick += new EventHandler(timer1_Tick);
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(281, 89);
			base.Controls.Add(progressBar2);
			base.Name = "FormProgMBFl";
			base.Text = "Update MB aktive";
			base.Load += new EventHandler(FormProgMBFl_Load);
			ResumeLayout(false);
		}
	}
}
