using System;
using System.Windows;
using System.Windows.Controls;
using Input = System.Windows.Input;
using Extensions;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for IntegerSlider.xaml
    /// </summary>
    public partial class IntegerSlider : UserControl
    {
        public event EventHandler ValueChanged;
        private string sliderValues;
        private int sliderStep;

        public string SliderValues
        {
            get { return sliderValues; }
            // The value has the form "min-max", for example "0-100" gives Minimum 0 and Maximum
            // 100; only a '-' after a digit splits, so a bound may be negative, while a missing
            // '-' breaks the split.
            set
            {
                sliderValues = value;
                string[] range = System.Text.RegularExpressions.Regex.Split(SliderValues, @"(?<=\d)-");
                this.sldSlider.Minimum = range[0].ToInt();
                this.sldSlider.Maximum = range[1].ToInt();
                this.sldSlider.TickPlacement = System.Windows.Controls.Primitives.TickPlacement.BottomRight;
                // Snapping to ticks makes the slider land only on multiples of TickFrequency, set
                // from SliderStep.
                this.sldSlider.IsSnapToTickEnabled = true;

                // Fire value changed event explicitly - not done automatically
                sldSlider_ValueChanged(sldSlider, null);
            }
        }

        /// <summary>
        /// Large step, small step and tick spacing are all the same value; with a step of 5 the
        /// slider moves 0, 5, 10 and so on.
        /// </summary>
        public int SliderStep
        {
            get { return sliderStep; }
            set
            {
                sliderStep = value;
                this.sldSlider.LargeChange = sliderStep;
                this.sldSlider.SmallChange = sliderStep;
                this.sldSlider.TickFrequency = sliderStep;
            }
        }

        public string StringValue
        {
            get { return string.Format("{0}", (int)this.sldSlider.Value); }
            // Drops everything after the first '.', so "12.7" becomes 12 and is not rounded.
            set
            {
                this.sldSlider.Value = value.Split('.')[0].ToInt();
            }
        }

        public IntegerSlider()
        {
            if (Application.Current != null)
            {
                InitializeComponent();
            }
        }

        private void sldSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows the value truncated to an integer; the handler is also called directly with
            // null arguments, so it must not use e.
            this.lblValue.Text = string.Format("{0}", (int)this.sldSlider.Value);

            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }
    }
}
