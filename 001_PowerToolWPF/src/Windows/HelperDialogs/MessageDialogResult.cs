/*
 * Integer codes a message box reports: cancel, yes or no.
 */
namespace PowerTool_WPF.Windows.HelperDialogs
{
	public static class MessageDialogResult
	{
		public const int CANCEL = -1;
		public const int YES = 1;
		public const int NO = 0;
	}
}
