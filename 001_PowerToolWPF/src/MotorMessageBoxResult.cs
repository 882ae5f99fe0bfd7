namespace PowerTool_WPF
{
	/// <summary>
	/// What App.AskToSaveUnsavedChangesBefore hands back: 1 save, 0 discard, -1 cancel.
	/// </summary>
	public class MotorMessageBoxResult
	{
		public int Result { get; set; }
	}
}
