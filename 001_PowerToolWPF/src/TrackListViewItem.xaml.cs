/*
 * A list row showing a track's name, location and menu picture, all set once in the constructor; a
 * null picture leaves the image empty.
 */
using System.Windows.Controls;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class TrackListViewItem : UserControl
    {
        public TrackListViewItem(Track track)
        {
            InitializeComponent();
            lblTrackName.Text = track.TrackName;
            lblTrackLocation.Text = track.Location;
            imgTrack.Source = App.GetImageStream(track.MenuImage);
        }
    }
}
