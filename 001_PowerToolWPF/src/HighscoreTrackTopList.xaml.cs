/*
 * Builds one track's local high score table. It loads the track picture from the library's
 * resources under the name OnlineHighscoreTrackTopList gives for that track, and shows the track's
 * normalized name. It then adds one numbered row per ranking that the car filter lets through,
 * with at most howMany rows.
 */
using System;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using LibCalvevik;

namespace PowerTool_WPF
{
    /// <summary>
    /// The local twin of OnlineHighscoreTrackTopList: one track's table from HiScores, as rows of
    /// the cars the filter lets through, at most howMany of them.
    /// </summary>
    public partial class HighscoreTrackTopList : UserControl
    {
        public HighscoreTrackTopList(HiScore hiScore, HiScoreFilter filter, int howMany)
        {
            // With no running Application nothing is built, and the control stays empty.
            if (Application.Current != null)
            {
                InitializeComponent();

                string track = hiScore.Track;
                string resourceName = OnlineHighscoreTrackTopList.GetResourceName(track);
                ResourceManager resources = new ResourceManager("LibCalvevik.Properties.Resources", typeof(LibCalvevik.Point3D).Assembly);
                imgTrack.Source = App.GetImageStream((System.Drawing.Image)resources.GetObject(resourceName));
                lblTrackName.Text = Tracks.normalizedTrackName(track);

                int position = 0;
                foreach (Ranking ranking in hiScore.Rankings)
                {
                    // position counts only the rows added. With howMany 3, if the filter passes
                    // the 2nd, 5th and 9th rankings, those rows get 1, 2 and 3, and the loop stops
                    // at the next ranking. With howMany 0, no rows are added.
                    if (position == howMany) break;
                    if (filter.Car != "All" && !string.Equals(ranking.CarName, filter.Car, StringComparison.OrdinalIgnoreCase)) continue;

                    position++;
                    lstRankings.Items.Add(new ListViewItem
                    {
                        Content = new HighscoreRankingRow(position, ranking, filter),
                        Tag = ranking
                    });
                }
            }
        }
    }
}
