/*
 * Passes messages on to Log, tagged with LogMessage's own method, and imports the GDI call that
 * App.GetImageStream uses to free bitmap handles.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using LibCalvevik;

namespace PowerTool_WPF
{
	public static class Program
	{
		public static void LogMessage(string message)
		{
			Log.Message(MethodBase.GetCurrentMethod(), message);
		}
	}

	internal static class NativeMethods
	{
		[DllImport("gdi32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DeleteObject(System.IntPtr hObject);
	}
}
