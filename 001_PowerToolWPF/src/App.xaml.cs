using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PowerTool_WPF.Windows.HelperDialogs;

namespace PowerTool_WPF
{
	public partial class App : Application
	{
		/// <summary>
		/// True when the app was started by a calvevik: link (Shell.EnableProtocolHandler registers
		/// "<app folder>\mhpowertool.exe" "%1"); MainWindow then opens minimized and joins the link's server.
		/// </summary>
		public static bool HandledProtocolOnStartup;
		public static bool HubEnabled;
		public static LibCalvevik.Materials Materials;
		public static List<string> TemporaryFiles = new List<string>();

		void Application_Startup(object sender, StartupEventArgs e)
		{
			HandledProtocolOnStartup = e.Args.Length > 0 && e.Args[0].StartsWith("calvevik:", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Asks whether to save before the action, which reads as the end of a sentence (see
		/// NavActions). Result: 1 save, 0 discard, -1 cancel.
		/// </summary>
		public static MotorMessageBoxResult AskToSaveUnsavedChangesBefore(string action)
		{
			MotorMessageBox messageBox = new MotorMessageBox()
			{
				MessageTitle = "Unsaved changes",
				MessageHeading = "Save your changes?",
				Message = "There are unsaved changes. Save them before " + action + "?",
				Buttons = MessageBoxButtons.SaveDiscardCancel,
				Owner = Current.MainWindow
			};
			messageBox.ShowDialog();
			return new MotorMessageBoxResult { Result = messageBox.Result };
		}

		public static void ShowCantSaveDueToInvalidDataMessageBox(string itemName)
		{
			new MotorMessageBox()
			{
				MessageTitle = "Can't save",
				MessageHeading = "Invalid data",
				Message = "This " + itemName + " can't be saved while some of its fields hold invalid data. Correct the marked fields and save again.",
				Buttons = MessageBoxButtons.Alright,
				Owner = Current.MainWindow
			}.ShowDialog();
		}

		public static void ShowNotImplementedYet()
		{
			new MotorMessageBox()
			{
				MessageTitle = "Not yet",
				MessageHeading = "Not implemented yet",
				Message = "This feature is not implemented yet.",
				Buttons = MessageBoxButtons.Alright,
				Owner = Current.MainWindow
			}.ShowDialog();
		}

		/// <summary>
		/// Lets the UI repaint (and handle input) in the middle of a long task on the UI thread.
		/// </summary>
		public static void DoEvents()
		{
			Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
		}

		/// <summary>
		/// A full path in folder that no file holds yet: baseName + extension, else baseName1,
		/// baseName2 and so on (the numbering the horn workspace uses for copied samples).
		/// </summary>
		public static string GetAutoIncrementedFileName(string folder, string baseName, string extension)
		{
			string path = folder + "\\" + baseName + extension;
			for (int counter = 1; File.Exists(path); counter++)
				path = folder + "\\" + baseName + counter + extension;
			return path;
		}

		/// <summary>
		/// Deletes the files extracted for viewing or editing. A file still open elsewhere stays.
		/// </summary>
		public static void CleanUpTemporaryFiles()
		{
			foreach (string path in TemporaryFiles)
			{
				try { File.Delete(path); } catch (Exception) { }
			}
			TemporaryFiles.Clear();
		}

		/// <summary>
		/// Converts a System.Drawing image into a frozen WPF BitmapSource. A null image gives null.
		/// </summary>
		public static BitmapSource GetImageStream(System.Drawing.Image myImage)
		{
			if (myImage == null)
				return null;

			// The copy is a new Bitmap in a form GetHbitmap can handle. Each call allocates a GDI
			// bitmap handle, which is freed below once WPF has made its own BitmapSource from it.
			var bitmap = new System.Drawing.Bitmap(myImage);
			IntPtr bmpPt = bitmap.GetHbitmap();
			System.Windows.Media.Imaging.BitmapSource bitmapSource =
			 System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
				  bmpPt, IntPtr.Zero, Int32Rect.Empty,
				  BitmapSizeOptions.FromEmptyOptions());

			// Freezing makes the BitmapSource read-only, so it can be passed across threads and
			// stays usable after the GDI handle it came from is deleted.
			bitmapSource.Freeze();
			// GetHbitmap hands ownership of the handle to the caller. Without this DeleteObject,
			// every converted image would leak one GDI object.
			NativeMethods.DeleteObject(bmpPt);

			return bitmapSource;
		}
	}
}
