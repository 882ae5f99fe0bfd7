/*
 * Provides ready-made button sets for MotorMessageBox, each button pairing a label and glyph with
 * a MessageDialogResult code and the letter keys that trigger it. Order within each array matters:
 * the close button and Escape return the last button's result, so Cancel sits last wherever it
 * appears.
 */
using System.Windows;
using System.Windows.Controls;

namespace PowerTool_WPF.Windows.HelperDialogs
{	
	public static class MessageBoxButtons
	{
		/// <summary>
		/// RespondToKeys is tested with Contains against the pressed key's name, so "CX" answers to
		/// either C or X.
		/// </summary>
		public static MotorMessageBoxButton[] YesNoCancel =
		{
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78c",
				Result = MessageDialogResult.YES,
				Text = "Yes",
				RespondToKeys = "Y"
			},
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78a",
				Result = MessageDialogResult.NO,
				Text = "No",
				RespondToKeys = "N"
			},
			new MotorMessageBoxButton()
			{
				Glyph = "\ue7a7",
				Result = MessageDialogResult.CANCEL,
				Text = "Cancel",
				RespondToKeys = "CX"
			}
		};

		public static MotorMessageBoxButton[] YesNo =
		{
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78c",
				Result = MessageDialogResult.YES,
				Text = "Yes",
				RespondToKeys = "Y"
			},
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78a",
				Result = MessageDialogResult.NO,
				Text = "No",
				RespondToKeys = "N"
			}
		};

		/// <summary>
		/// Save and Discard reuse the YES and NO codes.
		/// </summary>
		public static MotorMessageBoxButton[] SaveDiscardCancel =
		{
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78c",
				Result = MessageDialogResult.YES,
				Text = "Save",
				RespondToKeys = "SY"
			},
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78a",
				Result = MessageDialogResult.NO,
				Text = "Discard",
				RespondToKeys = "DN"
			},
			new MotorMessageBoxButton()
			{
				Glyph = "\ue7a7",
				Result = MessageDialogResult.CANCEL,
				Text = "Cancel",
				RespondToKeys = "CX"
			}
		};

		/// <summary>
		/// Its single button returns CANCEL, which is also what the close button and Escape return
		/// here.
		/// </summary>
		public static MotorMessageBoxButton[] Alright =
		{
			new MotorMessageBoxButton()
			{
				Glyph = "\ue7a7",
				Result = MessageDialogResult.CANCEL,
				Text = "Alright",
				RespondToKeys = "AOK"
			}
		};

		/// <summary>
		/// With only one button, the close button and Escape also return YES.
		/// </summary>
		public static MotorMessageBoxButton[] OK =
		{
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78c",
				Result = MessageDialogResult.YES,
				Text = "OK",
				RespondToKeys = "OK"
			}
		};

		public static MotorMessageBoxButton[] Super =
		{
			new MotorMessageBoxButton()
			{
				Glyph = "\uf78c",
				Result = MessageDialogResult.YES,
				Text = "Super!",
				RespondToKeys = "SOK"
			}
		};
	}
}
