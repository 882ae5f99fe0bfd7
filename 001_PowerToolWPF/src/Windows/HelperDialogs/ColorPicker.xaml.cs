/*
 * Lets the user pick an RGB color through three text boxes and three sliders that mirror each
 * other, with a swatch showing the mix. Setting Color fills the text boxes, and their change
 * handler then moves the sliders. The turnOffValidation flag stops the two handlers from setting
 * off each other. After the window closes, Result is true only if OK was pressed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Extensions;

namespace PowerTool_WPF.Windows.HelperDialogs
{	
	public partial class MotorColorPicker : Window
	{
		public bool Result;
		/// <summary>
		/// Stays black unless OK is clicked; Cancel, the close button and Escape leave it
		/// unchanged.
		/// </summary>
		public Color ColorResult = Colors.Black;

		public MotorColorPicker()
		{
			this.InitializeComponent();
		}

		public Color Color
		{
			// Returns the value last assigned, not the user's edits.
			get { return color; }
			set
			{
				color = value;
				txtRed.Text = value.R.ToString();
				txtGreen.Text = value.G.ToString();
				txtBlue.Text = value.B.ToString();
			}
		}

		void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
		}

		void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		void buttonOK_MouseClick(object sender, EventArgs e)
		{
			Result = true;
			// Each (byte) cast keeps only the low eight bits, so an entry of 300 becomes 44.
			ColorResult = Color.FromRgb((byte)txtRed.Text.ToInt(), (byte)txtGreen.Text.ToInt(), (byte)txtBlue.Text.ToInt());
			Close();
		}

		void buttonCancel_MouseClick(object sender, EventArgs e)
		{
			Result = false;
			this.Close();
		}

		void txtRGB_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (!turnOffValidation)
			{
				turnOffValidation = true;
				int r = this.txtRed.Text.ToInt();
				int g = this.txtGreen.Text.ToInt();
				int b = this.txtBlue.Text.ToInt();

				this.sliR.StringValue = this.txtRed.Text;
				this.sliG.StringValue = this.txtGreen.Text;
				this.sliB.StringValue = this.txtBlue.Text;
				this.txtColor.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
				turnOffValidation = false;
			}
		}

		void sli_ValueChanged(object sender, EventArgs e)
		{
			// Slider events raised before the window has loaded are ignored.
			if (!IsLoaded)
				return;

			if (!turnOffValidation)
			{
				turnOffValidation = true;
				int r = sliR.StringValue.ToInt();
				int g = sliG.StringValue.ToInt();
				int b = sliB.StringValue.ToInt();

				this.txtRed.Text = r.ToString();
				this.txtGreen.Text = g.ToString();
				this.txtBlue.Text = b.ToString();
				this.txtColor.Background = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
				turnOffValidation = false;
			}
		}
		
		void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Escape)
			{
				CloseButton_Click(sender, null);
			}
		}
		
		bool turnOffValidation;
		Color color;
	}
}
