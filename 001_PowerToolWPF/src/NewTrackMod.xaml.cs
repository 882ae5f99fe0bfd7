using System.Windows;

namespace PowerTool_WPF
{
    /// <summary>
    /// The dialog behind the track list's New mod button, which the main window hides as not
    /// ready yet; it closes without a result, so nothing is reloaded.
    /// </summary>
    public partial class NewTrackMod : Window
    {
        public NewTrackMod()
        {
            InitializeComponent();
        }
    }
}
