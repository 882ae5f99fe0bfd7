/*
 * Wraps a slider that moves in whole steps and shows its value as text ending in ".0". Setting
 * SliderValues parses the range, turns on tick snapping, then refreshes the label and raises
 * ValueChanged. SliderStep sets the tick spacing and the keyboard step. StringValue reads and
 * writes the value as text, keeping only the part before the first '.'.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Extensions;

namespace PowerTool_WPF {
    /// <summary>
    /// Interaction logic for FloatSlider.xaml
    /// </summary>
    public partial class FloatSlider : UserControl {
        private string sliderValues;
        private int sliderStep;

        public event EventHandler ValueChanged;


        /// <summary>
        /// Expects "min-max", e.g. "0-100" sets Minimum 0 and Maximum 100. Only a '-' after a digit
        /// splits, so a bound may be negative, e.g. "-10-10".
        /// </summary>
        public string SliderValues {
            get { return sliderValues; }
            set {
                sliderValues = value;
                string[] minmax = System.Text.RegularExpressions.Regex.Split(SliderValues, @"(?<=\d)-");
                sldSlider.Minimum = minmax[0].ToInt();
                sldSlider.Maximum = minmax[1].ToInt();
                sldSlider.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight;
                sldSlider.IsSnapToTickEnabled = true;
                // Calling the handler directly refreshes the label and raises ValueChanged even
                // when the new range leaves the value where it was. Passing null is harmless
                // because the handler ignores its arguments.
                sldSlider_ValueChanged(sldSlider, null);
            }
        }

        public int SliderStep {
            get { return sliderStep; }
            set {
                sliderStep = value;
                sldSlider.LargeChange = (double)sliderStep;
                sldSlider.SmallChange = (double)sliderStep;
                sldSlider.TickFrequency = (double)sliderStep;
            }
        }

        public string StringValue {
            // The cast truncates, so 7.9 reads as "7.0".
            get { return string.Format("{0}.0", (int)sldSlider.Value); }
            set {
                // Only the text before the first '.' is used, so "12.5" sets 12.
                sldSlider.Value = value.Split('.')[0].ToFloat();
            }
        }



        public FloatSlider() {
            // When Application.Current is null the XAML is not loaded, so sldSlider and lblValue
            // stay unset.
            if (Application.Current != null) {
                InitializeComponent();
            }
        }

        private void sldSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            lblValue.Text = string.Format("{0}.0", (int)(sldSlider.Value));

            if(ValueChanged != null) { 
                ValueChanged(this, EventArgs.Empty);
            }
        }
    }
}
