using System.Windows.Controls;

namespace PowerTool_WPF
{
	/// <summary>
	/// The file a workspace edits, the list showing it and whether it has unsaved changes.
	/// </summary>
	public class WorkItem
	{
		public object WorkingFile { get; set; }
		public ListView WorkingList { get; set; }
		public object Workspace { get; set; }
		public bool UnsavedChanges { get; set; }
		public bool FileLoaded { get; set; }
	}

	public class HornWorkItem : WorkItem
	{
		/// <summary>
		/// The sample's full path; the horn workspace clears it once the file is copied in.
		/// </summary>
		public string WavPath { get; set; }
		public bool IsNewWavSelected { get { return WavPath != null; } }
	}

	public static class WorkingItems
	{
		public static WorkItem AIOpponent = new WorkItem();
		public static WorkItem Car = new WorkItem();
		public static WorkItem ControllerSetup = new WorkItem();
		public static WorkItem HighscoreTable = new WorkItem();
		public static HornWorkItem Horn = new HornWorkItem();
		public static WorkItem League = new WorkItem();
		public static WorkItem Material = new WorkItem();
		public static WorkItem MoviePack = new WorkItem();
		public static WorkItem Profile = new WorkItem();
		public static WorkItem ServerBookmark = new WorkItem();
		public static WorkItem Track = new WorkItem();
		public static WorkItem HiColorTextures = new WorkItem();
		public static WorkItem LoColorTextures = new WorkItem();
	}
}
