/*
 * A toolbar button with a text label and a glyph, both stored directly in its text blocks. A click
 * on the inner button is raised again as MouseClick, with this control as the sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PowerTool_WPF
{
    public partial class ToolbarButton : UserControl
    {
        public event EventHandler MouseClick;

        public ToolbarButton()
        {
            InitializeComponent();
        }

        public string Label
        {
            get { return lblLabel.Text; }
            set { lblLabel.Text = value; }
        }

        public string Glyph
        {
            get { return lblGlyph.Text; }
            set { lblGlyph.Text = value; }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MouseClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
