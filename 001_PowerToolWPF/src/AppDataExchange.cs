/*
 * Keeps one shared Player reference, null until some code assigns it.
 */
using System.Windows.Threading;
using PowerTool_WPF.Windows;
using LibCalvevik;

namespace PowerTool_WPF
{
	public static class AppDataExchange
	{
		public static Player playerColorScheme = null;
	}
}
