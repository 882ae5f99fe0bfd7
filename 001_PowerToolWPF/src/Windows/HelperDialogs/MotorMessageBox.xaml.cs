/*
 * Shows a custom message dialog whose title, heading, message and buttons are set through
 * properties that write straight into its controls. Assigning Buttons rebuilds the toolbar and
 * stores each result code in the new control's Tag. Clicking a button copies that code to Result
 * and closes the window. Escape and the close button return the last button's result, and a letter
 * key triggers the first matching button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PowerTool_WPF.Windows.HelperDialogs
{
	public class MotorMessageBoxButton
	{
		public string Text { get; set; }
		public int Result { get; set; }
		public string Glyph { get; set; }
		public string RespondToKeys { get; set; } = "";
	}
	
	public partial class MotorMessageBox : Window
	{
		/// <summary>
		/// Holds CANCEL until a button, a key or the close button sets it.
		/// </summary>
		public int Result = MessageDialogResult.CANCEL;
		
		public MotorMessageBox()
		{
			this.InitializeComponent();
		}
		
		public string MessageTitle
		{
			get{
				return messageTitle;
			}
			set{
				messageTitle = value;
				lblTitle.Text = messageTitle;
			}
		}

		public string MessageHeading
		{
			get{
				return messageHeading;
			}
			set{
				messageHeading = value;
				lblHeading.Text = messageHeading;
			}
		}

		public string Message
		{
			get{
				return message;
			}
			set{
				message = value;
				lblMessage.Text = message;
			}
		}
		
		public MotorMessageBoxButton[] Buttons
		{
			get{
				return buttons;
			}
			set{
				buttons = value;
				toolbarPanel.Children.Clear();
				foreach (MotorMessageBoxButton button in buttons)
				{
					ToolbarButton toolbarButton = new ToolbarButton()
					{
						Glyph = button.Glyph,
						Label = button.Text,
						Tag = button.Result
					};
					toolbarButton.MouseClick += ToolbarButton_MouseClick;
					toolbarPanel.Children.Add(toolbarButton);
				}
			}
		}
		
		void ToolbarButton_MouseClick(object sender, System.EventArgs e)
		{
			this.Result = (int)(sender as ToolbarButton).Tag;
			this.Close();
		}
		
		void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
		}
		
		void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			// Needs Buttons to have been assigned with at least one entry.
			this.Result = buttons[buttons.Length - 1].Result;
			this.Close();
		}
		
		void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Escape)
			{
				CloseButton_Click(sender, null);
				return;
			}
			
			// The key's enum name, such as "Y", is looked for inside each RespondToKeys, and the
			// first button in array order wins.
			string text = e.Key.ToString();
			MotorMessageBoxButton matchingButton = null;
			foreach (MotorMessageBoxButton button in this.buttons)
			{
				if (button.RespondToKeys.Contains(text))
				{
					matchingButton = button;
					break;
				}
			}

			if (matchingButton != null)
			{
				foreach (var child in toolbarPanel.Children)
				{
					var childButton = child as ToolbarButton;
					// The control is found by its label, so two buttons with the same Text both
					// resolve to the first one.
					if (childButton != null && childButton.Label.Equals(matchingButton.Text))
					{
						ToolbarButton_MouseClick(childButton, null);
						return;
					}
				}
			}
		}
		
		private string messageTitle, messageHeading, message;
		private MotorMessageBoxButton[] buttons;
	}
}
