/*
 * Shows one league standing row. It picks the player's car name by division 0 to 3, writes score,
 * wins, seconds and thirds, and renders a car image from a temporary Car built from that name. For
 * AI players it first copies the colour scheme of the opponent whose nickname matches. A mouse
 * press anywhere on the row raises MouseClick.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Extensions;
using LibCalvevik;

namespace PowerTool_WPF {
    /// <summary>
    /// Interaction logic for LeagueStandingListViewItem.xaml
    /// </summary>
    public partial class LeagueStandingListViewItem : UserControl {

        public event EventHandler MouseClick;

        /// <summary>
        /// Fires on any mouse button press, not only the left button, and sends no position or
        /// button data.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e) {
            MouseClick?.Invoke(this, EventArgs.Empty);
        }

        public LeagueStandingListViewItem(LeaguePlayer leaguePlayer) {
            if (Application.Current != null) {
                InitializeComponent();

                lblPlayerName.Text = leaguePlayer.Name;

                // A division outside 0 to 3 leaves lblCar.Text as loaded from XAML. The temporary
                // car below is then built from that text.
                if (leaguePlayer.PlayerDivision == 0) {                                            // div0
                    lblCar.Text = leaguePlayer.CarDivision0;
                } else if (leaguePlayer.PlayerDivision == 1) {                                // div1
                    lblCar.Text = leaguePlayer.CarDivision1;
                } else if (leaguePlayer.PlayerDivision == 2) {                                // div2
                    lblCar.Text = leaguePlayer.CarDivision2;
                } else if (leaguePlayer.PlayerDivision == 3) {                                // div3
                    lblCar.Text = leaguePlayer.CarDivision3;
                }

                lblScore.Text = leaguePlayer.Score + " pts";
                lblWins.Text = leaguePlayer.Wins.ToString();
                lblSeconds.Text = leaguePlayer.Seconds.ToString();
                lblThirds.Text = leaguePlayer.Thirds.ToString();

                // The car name comes from the label, so the image follows the division chosen
                // above.
                Car tempCar = new Car(lblCar.Text, Car.Transmission.Manual, "");

                // The type check ignores case.
                if (leaguePlayer.Type.EqualsNoCase("AIPlayer")) {

                    // apply appropriate color scheme if AI opponent
                    foreach (AIOpponent ai in AIOpponents.Index) {

                        // There is no break, so if several opponents share the nickname, the last
                        // match sets the colour scheme.
                        if (leaguePlayer.Name.EqualsNoCase(ai.PlayerNickname)) {
                            tempCar.ColorScheme = ai.ColorScheme;
                        }
                    }
                }

                // For example, standing 3 shows "3.".
                lblPlayerPos.Text = string.Format("{0}.", leaguePlayer.PlayerStanding);

                System.Drawing.Image img = tempCar.GetImage();
                // With no image, imgCar keeps its XAML source.
                if (img != null) {
                    imgCar.Source = App.GetImageStream(img);
                }
            }
        }
    }
}
