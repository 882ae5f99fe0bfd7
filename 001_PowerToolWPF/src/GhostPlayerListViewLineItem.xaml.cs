/*
 * Builds one list row for a ghost player. It shows name with team, best lap, car name, race
 * position and points, plus a car image converted for WPF through App.GetImageStream. A null
 * player produces a 30-pixel-high bisque row whose labels are not filled.
 */
using System.Windows;
using System.Windows.Controls;
using LibCalvevik;
using System.Drawing;
using Extensions;
using System.Windows.Media;

namespace PowerTool_WPF {
    /// <summary>
    /// Interaction logic for GhostPlayerListViewLineItem.xaml
    /// </summary>
    public partial class GhostPlayerListViewLineItem : UserControl {

        public GhostPlayerListViewLineItem(GhostPlayer ghostPlayer) {
            if (Application.Current != null) {
                InitializeComponent();

                if(ghostPlayer != null) { 
                    // For example, "Ann (Red)" for player "Ann" on team "Red".
                    lblPlayerName.Text = $"{ghostPlayer.PlayerName} ({ghostPlayer.TeamName})";
                    lblPlayerBestLapTime.Text = ghostPlayer.RaceResult.BestLapTime.SecondsToMinutes() ?? "";
                    lblPlayerCar.Text = ghostPlayer.car.CarName ?? "";
                    lblPlayerPos.Text = $"{ghostPlayer.RaceResult.Position}.";
                    lblPlayerPts.Text = $"{ghostPlayer.RaceResult.Points} pts";

                    System.Drawing.Image img = ghostPlayer.car.GetImage();
                    // If the car yields no image, imgCar keeps its XAML source.
                    if (img != null) {
                        imgCar.Source = App.GetImageStream(img);
                    }
                } else {
                    // With no player the row is only a coloured spacer.
                    Background = new SolidColorBrush(Colors.Bisque);
                    Height = 30;
                }
            }
        }
    }
}
