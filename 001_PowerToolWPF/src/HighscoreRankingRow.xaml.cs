/*
 * Renders one high-score ranking line: position, player, car, a time picked by the filter, and the
 * matching car's picture from Cars.Index. The parameterless constructor builds an empty row. Mouse
 * presses are forwarded as MouseClick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibCalvevik;
using Extensions;


namespace PowerTool_WPF
{
    public partial class HighscoreRankingRow : UserControl
    {
        public event EventHandler? MouseClick;

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MouseClick?.Invoke(this, EventArgs.Empty);
        }

        public HighscoreRankingRow()
        {
            if (Application.Current != null)
            {
                InitializeComponent();
            }
        }

        public HighscoreRankingRow(int position, Ranking ranking, HiScoreFilter hiScoreFilter)
        {
            if (Application.Current != null)
            {
                InitializeComponent();
                lblRankingPlayerPos.Text = position + ".";
                lblRankingPlayer.Text = ranking.PlayerName ?? "";
                lblRankingCar.Text = ranking.CarName ?? "";
                // When the filter's Laps equals this code the row shows the lap time; otherwise it
                // shows the whole race time.
                if (hiScoreFilter.Laps == "BLMM00")
                {
                    lblRankingTime.Text = ranking.LapTime.SecondsToMinutes() ?? "";
                }
                else
                {
                    lblRankingTime.Text = ranking.RaceTime.SecondsToMinutes() ?? "";
                }

                // The loop never breaks, so if several cars match the name, the last one with an
                // image sets the picture. No match leaves the image empty.
                foreach (Car car in Cars.Index)
                {
                    if (car.CarName.EqualsNoCase(ranking.CarName))
                    {
                        if (car.Image != null)
                        {
                            imgCar.Source = App.GetImageStream(car.Image);
                        }
                    }
                }
            }
        }
    }
}
