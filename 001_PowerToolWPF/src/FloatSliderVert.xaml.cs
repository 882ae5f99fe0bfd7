/*
 * Has the same logic as FloatSlider. A "min-max" range string with tick snapping, a step applied
 * to ticks and keyboard changes, and a text value always shown as a whole number plus ".0". Any
 * change of range or slider value rewrites the label and raises ValueChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Extensions;

namespace PowerTool_WPF {
    /// <summary>
    /// Interaction logic for FloatSliderVert.xaml
    /// </summary>
    public partial class FloatSliderVert : UserControl {
        private string sliderValues;
        private int sliderStep;

        public event EventHandler ValueChanged;

        /// <summary>
        /// Same "min-max" format as the horizontal slider, e.g. "5-50"; only a '-' after a digit
        /// splits, so a bound may be negative.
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
                // Invoked by hand so the label matches the new range at once and listeners get
                // ValueChanged. The null event args are never read.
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
            // Truncates rather than rounds, e.g. 4.6 gives "4.0".
            get { return string.Format("{0}.0", (int)sldSlider.Value); }
            set {
                // Text after the first '.' is dropped, e.g. "30.9" becomes 30.
                sldSlider.Value = value.Split('.')[0].ToFloat();
            }
        }

        public FloatSliderVert() {
            // Without a running Application the named parts stay unset.
            if (Application.Current != null) {
                InitializeComponent();
            }
        }

        private void sldSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            lblValue.Text = string.Format("{0}.0", (int)sldSlider.Value);
            // The null-conditional call skips raising the event when nothing is subscribed.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
