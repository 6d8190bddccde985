/*
 * Starts the Windows Forms application on an STA thread with visual styles and TextRenderer text,
 * running FlashUploadMain until it closes.
 */
using System;
using System.Windows.Forms;

namespace MTCFlashUpload
{
	internal static class Program
	{
		/// <summary>
		/// Der Haupteinstiegspunkt für die Anwendung.
		/// </summary>
		[STAThread]
		private static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(defaultValue: false);
			Application.Run(new FlashUploadMain());
		}
	}
}
