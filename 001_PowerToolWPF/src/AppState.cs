using System.Windows.Media;

namespace PowerTool_WPF
{
	public static class AppState
	{
		/// <summary>
		/// True once a game folder (one holding motor.exe) is in use.
		/// </summary>
		public static bool WorkingFolderSet;
		public static string lastImportedFolder;
	}

	public static class AppColors
	{
		public static Brush ButtonChangesSaved = Brushes.Transparent;
		public static Brush ButtonChangesUnsaved = Brushes.Orange;
		public static Brush TextBoxValidDataBackground = Brushes.White;
		public static Brush TextBoxInvalidDataBackground = Brushes.MistyRose;
	}

	/// <summary>
	/// Stored in the MultiplayerStatus setting as the tags "offline", "invisible", "away" and "available".
	/// </summary>
	public enum MultiplayerStatus
	{
		Offline, Invisible, Away, Available
	}
}
