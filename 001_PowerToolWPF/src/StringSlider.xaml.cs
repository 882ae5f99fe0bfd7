/*
 * Lets the user pick one entry from a comma-separated list of strings with a slider. The slider's
 * position is the index into that list. Setting SliderValues sizes the slider to the list, then
 * refreshes the label and raises ValueChanged, as every position change also does.
 */
using Extensions;
using System;
using System.Windows.Controls;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for StringSlider.xaml
    /// </summary>
    public partial class StringSlider : UserControl
    {
        public event EventHandler ValueChanged;
        private string sliderValues;

        public string SliderValues
        {
            get { return sliderValues; }
            set
            {
                sliderValues = value;
                string[] values = SliderValues.Split(',');

                sldSlider.Minimum = 0;
                // Positions run from 0 to count minus one, so "Low,Medium,High" gives Maximum 2.
                sldSlider.Maximum = values.Length - 1;
                sldSlider.SmallChange = 1;
                sldSlider.LargeChange = 1;
                sldSlider.TickFrequency = 1;
                sldSlider.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight;
                sldSlider.IsSnapToTickEnabled = true;
                // Called directly so the label and listeners see the new list even if the slider
                // position does not change.
                sldSlider_ValueChanged(sldSlider, null);
            }
        }

        public string StringValue
        {
            get { return SliderValues.Split(',')[(int)sldSlider.Value]; }
            set
            {
                string[] values = SliderValues.Split(',');
                // The match ignores case, and the first matching entry wins. If nothing matches,
                // the slider keeps its current value.
                for (int i = 0; i < values.Length; i++)
                    if (value.EqualsNoCase(values[i]))
                    {
                        sldSlider.Value = i;
                        return;
                    }
            }
        }

        public StringSlider()
        {
            // InitializeComponent runs only when an Application instance exists.
            if (System.Windows.Application.Current != null)
                InitializeComponent();
        }

        private void sldSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            string[] values = SliderValues.Split(',');

            lblValue.Text = values[(int)sldSlider.Value];

            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
