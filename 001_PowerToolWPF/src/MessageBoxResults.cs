namespace PowerTool_WPF
{
	/// <summary>
	/// What App.AskToSaveUnsavedChangesBefore hands back: 1 save, 0 discard, -1 cancel.
	/// </summary>
	public class MotorMessageBoxResult
	{
		public int Result { get; set; }
	}

	/// <summary>
	/// A MotorMessageBox's int Result under a name; Yes is MessageDialogResult.YES.
	/// </summary>
	public struct MBResult
	{
		public const int Yes = Windows.HelperDialogs.MessageDialogResult.YES;

		private int value;

		public static implicit operator MBResult(int result) => new MBResult { value = result };
		public static implicit operator int(MBResult result) => result.value;
	}
}
