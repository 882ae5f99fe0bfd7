/*
 * Shows one ghost's details. Setting Ghost rebuilds the whole view from that object: the title,
 * the track picture from the library's embedded resources, the description and two player lists.
 * Each active player gets a result row and a car tile, both tagged with the player and listed in
 * finishing order. A header line sits in the first row of the results grid.
 */
using Extensions;
using LibCalvevik;
using System;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PowerTool_WPF
{
    public partial class GhostWorkspace : UserControl
    {
        public GhostWorkspace()
        {
            // Controls are built only when an application object exists; without one the named
            // elements stay unset.
            if (App.Current != null)
            {
                InitializeComponent();

                // hide these tabs
                TabLapByLap.Visibility = Visibility.Collapsed;
                TabShifting.Visibility = Visibility.Collapsed;
                TabExpert.Visibility = Visibility.Collapsed;
            }
        }

		private LibCalvevik.Ghost ghost;

		public LibCalvevik.Ghost Ghost
		{
			get { return ghost; }
			set
			{
				ghost = value;

				// The grid and both lists are emptied first, so a second assignment replaces the
				// previous ghost's rows instead of adding to them.
				tableGhostResults.ColumnDefinitions.Clear();
				tableGhostResults.RowDefinitions.Clear();
				tableGhostResults.Children.Clear();

				txtWorkspaceTitle.Text = ghost.Name;

				var resources = new System.Resources.ResourceManager("LibCalvevik.Properties.Resources", typeof(LibCalvevik.Point3D).Assembly);
				// The picture is looked up by the name GetResourceName builds from TrackName, then
				// converted to a WPF image source.
				imgGhostTrack.Source = App.GetImageStream((System.Drawing.Image)resources.GetObject(GetResourceName(ghost.TrackName)));
				lblGhostType.Text = ghost.Description;
				lblGhostWhoWhere.Text = ghost.Title;

				lstGhostPlayers.Items.Clear();
				lstGhostPlayerCars.Items.Clear();

				tableGhostResults.ColumnDefinitions.Add(new ColumnDefinition());

				RowDefinition headerRow = new RowDefinition();
				headerRow.Height = GridLength.Auto;
				tableGhostResults.RowDefinitions.Add(headerRow);

				// A line item built with no player acts as the column header in row 0.
				GhostPlayerListViewLineItem headerLine = new GhostPlayerListViewLineItem(null);
				tableGhostResults.Children.Add(headerLine);
				Grid.SetColumn(headerLine, 0);
				Grid.SetRow(headerLine, 0);

				// Sorting by RaceResult.Position ascending puts the winner first in both lists;
				// inactive players are left out of both.
				foreach (LibCalvevik.GhostPlayer player in ghost.Players.OrderBy(o => o.RaceResult.Position).ToList())
				{
					if (player.Flags.IsActive)
					{
						
						System.Windows.Controls.ListViewItem resultItem = new ListViewItem
						{
							Content = new GhostPlayerListViewLineItem(player),
							Tag = player,
							Height = 35,
							Margin = new Thickness(0),
							Padding = new Thickness(0),
						};
						lstGhostPlayers.Items.Add(resultItem);

						System.Windows.Controls.ListViewItem carItem = new ListViewItem
						{
							Content = new GhostPlayerListViewItem(player),
							Tag = player,
							Width = 220,
							HorizontalAlignment = HorizontalAlignment.Left,
						};
						lstGhostPlayerCars.Items.Add(carItem);
					}
				}
			}
		}

        private string GetResourceName(string trackName)
        {
            var baseName = trackName;
            // A name ending in R shares its picture with the name without it: "AbcR" and "Abc"
            // both give "abc_3d".
            if (trackName.EndsWithCaseIns("R"))
            {
                baseName = trackName.Substring(0, trackName.Length - 1);
            }
            return (baseName.ToLower() + "_3d").ToLower();
        }

		private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
		{
			var scrollviewer = (ScrollViewer)sender;
			// Scrolls by the wheel delta in pixels and marks the event handled, so the controls
			// inside the viewer do not also act on it.
			scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
			e.Handled = true;
		}
	}
}
