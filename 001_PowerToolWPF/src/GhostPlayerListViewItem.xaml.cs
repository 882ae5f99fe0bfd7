/*
 * Shows one ghost participant as a row with name and team, best lap and race time on two lines,
 * and a car picture. The picture is set only when the car returns an image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Extensions;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class GhostPlayerListViewItem : UserControl
    {

        public GhostPlayerListViewItem(GhostPlayer ghostPlayer)
        {
            if (Application.Current != null)
            {
                InitializeComponent();
                lblPlayerName.Text = ghostPlayer.PlayerName + " (" + ghostPlayer.TeamName + ")";
                // A null result from SecondsToMinutes concatenates as empty text, which leaves
                // just the caption.
                lblBestLapTime.Text = "Best Lap: " + ghostPlayer.RaceResult.BestLapTime.SecondsToMinutes() + Environment.NewLine +
                "Race Time: " + ghostPlayer.RaceResult.RaceTime.SecondsToMinutes();
                System.Drawing.Image? carImage = ghostPlayer.car.GetImage();
                if (carImage != null)
                {
                    imgCar.Source = App.GetImageStream(carImage);
                }
            }
        }

    }
}
