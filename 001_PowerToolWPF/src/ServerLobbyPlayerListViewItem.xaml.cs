/*
 * Shows one online player as a lobby row and relays any mouse button press on the row as
 * MouseClick. The constructor copies the player's position, name, team, car, gear, lap, races and
 * score into labels and colours the row text with the player's colour.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Input = System.Windows.Input;
using System.Windows.Media;

using LibCalvevik;
using Extensions;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for ServerLobbyPlayerListViewItem.xaml
    /// </summary>
    public partial class ServerLobbyPlayerListViewItem : UserControl
    {
        public event EventHandler MouseClick;

        /// <summary>
        /// Raised on any mouse button press, before release, with empty event arguments.
        /// </summary>
        private void UserControl_MouseDown(object sender, Input.MouseButtonEventArgs e)
        {
            if (MouseClick != null)
                MouseClick(this, EventArgs.Empty);
        }

        public ServerLobbyPlayerListViewItem(OnlinePlayer player)
        {
            if (Application.Current != null)
            {
                InitializeComponent();

                // Players still in the lobby show "L." instead of a race position.
                if (player.IsPlayerInLobby())
                    lblPos.Text = "L.";
                else
                    lblPos.Text = player.CurrentPosition.ToString();

                
                lblName.Text = player.PlayerName;
                lblTeam.Text = player.TeamName;
                lblCar.Text = player.CarName;
                // The transmission value is cast to its integer id and looked up to get a short
                // name.
                lblGear.Text = Transmissions.FromId((int)player.Transmission).ShortName;
                lblLap.Text = player.CurrentLap.ToString();
                lblRaces.Text = player.RacesDone.ToString();
                lblScore.Text = player.Score.ToString();
                // The ping column is left blank.
                lblPing.Text = "";

                // Swap the colour bytes from BGR to RGB order
                this.Foreground = new SolidColorBrush(Color.FromRgb(player.PlayerColor.ToByteArray()[2], player.PlayerColor.ToByteArray()[1], player.PlayerColor.ToByteArray()[0]));
            }
        }
    }
}
