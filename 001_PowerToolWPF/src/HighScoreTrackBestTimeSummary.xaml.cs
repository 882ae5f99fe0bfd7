using System.Windows;
using System.Windows.Controls;
using Extensions;
using LibCalvevik;

namespace PowerTool_WPF
{
    /// <summary>
    /// A track's best lap (BLTs) and best race time over the given laps (BRTs).
    /// </summary>
    public partial class HighScoreTrackBestTimeSummary : UserControl
    {
        public HighScoreTrackBestTimeSummary(string track, int laps)
        {
            if (Application.Current != null)
            {
                InitializeComponent();
                LoadData(track, laps);
            }
        }

        /// <summary>
        /// lblTrackName shows the track code, which the main window reads back to reload.
        /// </summary>
        public void LoadData(string track, int laps)
        {
            lblTrackName.Text = track;

            BLT blt = BLTs.GetBLT(track);
            lblBestLapTime.Text = blt == null ? "No best lap yet" : blt.Time.SecondsToMinutes();

            BRT brt = BRTs.GetBRT(track, laps);
            lblBestRaceTime.Text = (brt == null ? "No best race yet" : brt.Time.SecondsToMinutes()) + $" ({laps} laps)";
        }
    }
}
