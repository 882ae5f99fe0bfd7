/*
 * Builds a list row that summarises a recorded ghost through its recording player. The row shows
 * the player's name and team, the track and laps, the car name and picture, the date, the best lap
 * and race time, and a player-count glyph. A mouse press anywhere on the control is re-raised as
 * the parameterless MouseClick event for the owning list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Extensions;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class GhostListViewItem : UserControl
    {
        public event EventHandler? MouseClick;

        private void UserControl_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MouseClick?.Invoke(this, EventArgs.Empty);
        }

        public GhostListViewItem(Ghost ghost)
        {
            if (Application.Current != null)
            {
                InitializeComponent();
                GhostPlayer? recordingPlayer = ghost.RecordingPlayer;
                // Without a recording player the row shows a placeholder name and leaves the car,
                // the times and the glyph colour at their empty or XAML defaults.
                lblGhostPlayer.Text = recordingPlayer == null ? "Unknown player" :  recordingPlayer.PlayerName + " (" + recordingPlayer.TeamName + ")";
                lblGhostPlayer.ToolTip = ghost.TeamResult;
                lblGhostTrack.Text = string.Format("{0} ({1} laps)", ghost.TrackName, ghost.Laps);
                lblGhostCar.Text = recordingPlayer?.car?.CarName ?? "";
                lblGhostDate.Text = string.Format("{0:d-MMM-yy}", ghost.DateRecorded);
                lblGhostBLT.Text = recordingPlayer != null ? recordingPlayer.RaceResult.BestLapTime.SecondsToMinutes() ?? "" : "";
                lblGhostBRT.Text = recordingPlayer != null ? recordingPlayer.RaceResult.RaceTime.SecondsToMinutes() ?? "" : "";
                System.Drawing.Image? carImage = recordingPlayer?.car?.GetImage();
                if (carImage != null)
                {
                    imgCar.Source = App.GetImageStream(carImage);
                }
                // A single active player gets one glyph and any other count gets another; the
                // count itself is also shown as text below.
                if (ghost.CountActivePlayers() == 1)
                {
                    lblGhostTypeGlyph.Text = "\uE77B";
                }
                else
                {
                    lblGhostTypeGlyph.Text = "\uE902";
                }
                lblGhostType.Text = string.Format("{0}", ghost.CountActivePlayers());
                if (recordingPlayer != null)
                {
                    // Only R, G and B are copied, so the brush is always fully opaque.
                    lblGhostPlayerGlyph.Foreground = new SolidColorBrush(Color.FromRgb(recordingPlayer.playerColor.R, recordingPlayer.playerColor.G, recordingPlayer.playerColor.B));
                }
            }
        }
    }
}
