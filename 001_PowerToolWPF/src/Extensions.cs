using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PowerTool_WPF
{
	/// <summary>
	/// WPF conversions and the list refresh, reachable from every file in this namespace.
	/// </summary>
	public static class WpfExtensionMethods
	{
		public static SolidColorBrush ToBrush(this System.Drawing.Color color)
		{
			return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
		}

		/// <summary>
		/// The colour of a SolidColorBrush; other brushes give black.
		/// </summary>
		public static System.Drawing.Color ToColor(this Brush brush)
		{
			Color color = (brush as SolidColorBrush)?.Color ?? Colors.Black;
			return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		/// <summary>
		/// Lets the list render now, so items added or changed so far show before the caller goes on.
		/// </summary>
		public static void Refresh(this ListView listView)
		{
			listView.Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
		}
	}
}
