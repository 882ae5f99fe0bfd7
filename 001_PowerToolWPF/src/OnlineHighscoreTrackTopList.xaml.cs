/*
 * Shows a top-times list for one track. It loads the track image from LibCalvevik's embedded
 * resources, then fetches a board with Leaderboard.GetTrackHiScores and adds one
 * HighscoreRankingRow per entry. The four-argument constructor loads at once; the parameterless
 * one leaves loadData to be called later. A failed fetch or an empty board shows a single wrapped
 * text row instead. The wheel handler scrolls the list by the raw wheel delta.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using Extensions;
using LibCalvevik;

namespace PowerTool_WPF {
    /// <summary>
    /// Interaction logic for OnlineHighscoreTrackTopList.xaml
    /// </summary>
    public partial class OnlineHighscoreTrackTopList : UserControl {

        public OnlineHighscoreTrackTopList() {
            if (Application.Current != null) {
                InitializeComponent();
            }
        }

        public OnlineHighscoreTrackTopList(string track, int laps, string car, string source) {
            if (Application.Current != null) {
                InitializeComponent();
                loadData(track, laps, car, source);
            }
        }

        /// <summary>
        /// Being async void, this cannot be awaited. The image, name and cleared list appear before
        /// the await, and the rows are added after it.
        /// </summary>
        public async void loadData(string track, int laps, string car, string source) {
            // Resources are looked up in the assembly that contains Point3D.
            ResourceManager resources = new ResourceManager("LibCalvevik.Properties.Resources", typeof(LibCalvevik.Point3D).Assembly);

            // fetch track image
            imgTrack.Source = App.GetImageStream((System.Drawing.Image)resources.GetObject(GetResourceName(track)));
            // The passed name stays visible unless the board returns its own.
            lblTrackName.Text = track;
            lstRankings.Items.Clear();

            HiScoreBoard board = await Leaderboard.GetTrackHiScores(track, laps, car, source);
            if (!string.IsNullOrEmpty(board.TrackName)) {
                lblTrackName.Text = board.TrackName;
            }

            if (!board.Success) {
                // Shows the board's message when it has text, otherwise a generic one.
                ShowMessage(board.Message.Length > 0 ? board.Message : "The leaderboard could not be fetched.");
                return;
            }

            if (board.Entries.Count == 0) {
                ShowMessage("No times have been posted for this board yet.");
                return;
            }

            // The laps code is "BLMM00" when laps is 0, otherwise "BRMM" plus two digits, e.g. 3
            // gives "BRMM03". An empty car becomes "All".
            HiScoreFilter filter = new HiScoreFilter {
                Laps = laps == 0 ? "BLMM00" : $"BRMM{laps:D2}",
                Car = string.IsNullOrEmpty(car) ? "All" : car
            };

            // Counts 1, 2, 3 in list order. It stands in for entries with no positive Position,
            // e.g. the second entry with Position 0 shows as 2.
            int fallback = 1;
            foreach (HiScoreBoardEntry entry in board.Entries) {
                // With laps 0 the time goes in the third constructor argument, otherwise in the
                // fourth.
                Ranking ranking = laps == 0
                    ? new Ranking(entry.Player, entry.Car, entry.Time, 0)
                    : new Ranking(entry.Player, entry.Car, 0, entry.Time);

                ListViewItem item = new ListViewItem {
                    Content = new HighscoreRankingRow(entry.Position > 0 ? entry.Position : fallback, ranking, filter),
                    Tag = entry
                };
                lstRankings.Items.Add(item);
                fallback++;
            }
        }

        private void ShowMessage(string message) {
            // Message rows go in the same list as the ranking rows.
            lstRankings.Items.Add(new ListViewItem {
                Content = new TextBlock {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }


        /// <summary>
        /// Maps a track name to its image resource key. A trailing R in either case is dropped
        /// before lowercasing, e.g. "CityR" gives "city_3d" and "City" also gives "city_3d".
        /// </summary>
        internal static string GetResourceName(string trackName) {
            string sanitizedTrackname = trackName;

            // remove 'r' from one-way track version names
            if (trackName.EndsWithCaseIns("R")) {
                sanitizedTrackname = trackName.Substring(0, trackName.Length - 1);
            }

            return (sanitizedTrackname.ToLower() + "_3d").ToLower();
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            var scrollViewer = (ScrollViewer)sender;
            // Delta is positive when the wheel rolls up, so subtracting it scrolls up.
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta);
            // Marking the tunnelling preview event handled keeps inner controls from acting on the
            // same wheel movement.
            e.Handled = true;
        }
    }
}
