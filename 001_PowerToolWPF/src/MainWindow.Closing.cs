/*
 * Handles the main window's closing and a few small UI events. On close, each editable item kind
 * is checked in a fixed order: server bookmark, car, track, AI opponent, horn, movie pack,
 * profile, controller setup. For each kind with unsaved changes, its workspace is brought into
 * view and the user chooses to save, discard or cancel. Cancel stops the close at once. Once every
 * kind is handled, server connections are dropped, the multiplayer notify icon and temporary files
 * are cleaned up, and the application shuts down.
 */
using LibCalvevik;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Prompts run one at a time, so a cancel at a later kind leaves saves already made for
        /// earlier kinds in place.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // server bookmark
            if (WorkingItems.ServerBookmark.UnsavedChanges)
            {
                // The workspace is shown before asking so the user can see which unsaved item the
                // prompt is about.
                ShowServerBookmarkWorkspace();
                // Reading Result blocks until the answer arrives: 1 saves, 0 discards, -1 cancels.
                // Any other value is not handled and closing continues.
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    (WorkingItems.ServerBookmark.Workspace as ServerWorkspace).Save();
                }
                else if (result == 0)
                {
                    // Clearing the flag and the list selection drops the pending edits without
                    // saving them.
                    WorkingItems.ServerBookmark.UnsavedChanges = false;
                    lstSettingsBookmarks.UnselectAll();
                }
                else if (result == -1)
                {
                    // Setting Cancel keeps the window open, and returning skips the prompts for
                    // the remaining kinds and the shutdown steps.
                    e.Cancel = true;
                    return;
                }

            }

            // car
            if (WorkingItems.Car.UnsavedChanges)
            {
                // For cars, answering 1 saves nothing and leaves UnsavedChanges set. Only 0 clears
                // it.
                ShowCarWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    // Nothing to save here; closing goes on.
                }
                else if (result == 0)
                {
                    WorkingItems.Car.UnsavedChanges = false;
                    lstModdingCars.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }

            }

            // track
            if (WorkingItems.Track.UnsavedChanges)
            {
                // Tracks behave like cars on answer 1. Answer 0 clears the selection in both track
                // lists.
                ShowTrackWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    // Nothing to save here; closing goes on.
                }
                else if (result == 0)
                {
                    WorkingItems.Track.UnsavedChanges = false;
                    lstModdingTracks.UnselectAll();
                    lstModdingTracks2.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }

            }

            // AI opponent
            if (WorkingItems.AIOpponent.UnsavedChanges)
            {
                ShowAIOpponentWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    (WorkingItems.AIOpponent.Workspace as AIOpponentWorkspace).Save();
                }
                else if (result == 0)
                {
                    WorkingItems.AIOpponent.UnsavedChanges = false;
                    lstModdingAIOpponents.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // horn
            if (WorkingItems.Horn.UnsavedChanges)
            {
                ShowHornWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    (WorkingItems.Horn.Workspace as HornWorkspace).Save();
                }
                else if (result == 0)
                {
                    WorkingItems.Horn.UnsavedChanges = false;
                    lstModdingHorns.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // movie
            if (WorkingItems.MoviePack.UnsavedChanges)
            {
                ShowMoviePackWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    // The movie pack is saved through a browse step rather than a workspace Save
                    // call.
                    BrowseToSaveMoviePack();
                }
                else if (result == 0)
                {
                    WorkingItems.MoviePack.UnsavedChanges = false;
                    lstModdingPAKContents.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // profiles
            if (WorkingItems.Profile.UnsavedChanges)
            {
                ShowProfileWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    (WorkingItems.Profile.Workspace as ProfileWorkspace).Save();
                }
                else if (result == 0)
                {
                    WorkingItems.Profile.UnsavedChanges = false;
                    lstProfiles.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Controller Setups
            if (WorkingItems.ControllerSetup.UnsavedChanges)
            {
                ShowControllerSetupWorkspace();
                var result = App.AskToSaveUnsavedChangesBefore("closing").Result;
                if (result == 1)
                {
                    (WorkingItems.ControllerSetup.Workspace as ControlWorkspace).Save();
                }
                else if (result == 0)
                {
                    WorkingItems.ControllerSetup.UnsavedChanges = false;
                    lstControlSchemes.UnselectAll();
                }
                else if (result == -1)
                {
                    e.Cancel = true;
                    return;
                }

            }

            // Every cancel branch above returns early, so this only stops the close when Cancel
            // was already true when this handler ran.
            if (e.Cancel) return;

            // Connections are dropped before temporary files are removed, then Shutdown ends the
            // application.
            DisconnectFromAllServers();

            DisposeMultiplayerNotifyIcon();

            App.CleanUpTemporaryFiles();

            System.Windows.Application.Current.Shutdown();
        }


        /// <summary>
        /// Closes every known server connection and then empties the collection, ignoring any
        /// errors.
        /// </summary>
        private void DisconnectFromAllServers()
        {
            try
            {
                // Each connection has its own try, so a failure on one still lets the others be
                // closed.
                foreach (var conn in ServerConnections.Connections.Values)
                {
                    try
                    {
                        // The ping thread is stopped first, so it no longer runs while the
                        // connection leaves and is disposed.
                        conn.PingThread?.Abort();
                        conn.Leave();
                        conn.Dispose();
                    }
                    catch (Exception)
                    {
                    }
                }
                // The outer try also covers the enumeration and this Clear, so errors here never
                // reach the closing handler.
                ServerConnections.Connections.Clear();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The outer Profiles tab is selected before its inner tab, so the controller setup page
        /// becomes visible.
        /// </summary>
        private void ShowControllerSetupWorkspace()
        {
            tabProfiles.IsSelected = true;
            tabProfilesControllerSetups.IsSelected = true;
        }

        /// <summary>
        /// Clears the selection of whichever list raised the click. It relies on the sender being a
        /// ListView, because the cast yields null otherwise.
        /// </summary>
        private void Lst_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as System.Windows.Controls.ListView).UnselectAll();
        }

        /// <summary>
        /// This button only reports that the feature is not available.
        /// </summary>
        private void BtnTrackFilename_MouseClick(object sender, System.EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        /// <summary>
        /// Selects the Modding tab and its Movies sub-tab, and loads the movie pack on demand.
        /// </summary>
        private void TabModdingMovies_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            tabModding.IsSelected = true;
            tabModdingMovies.IsSelected = true;
            // The pack loads only the first time, while the list is still empty, and only if the
            // game's movies file exists.
            if (lstModdingPAKContents.Items.Count == 0 && System.IO.File.Exists(Game.MoviesFiles))
            {
                // The status text frames the load, which runs on the UI thread and holds the
                // handler until it finishes.
                SetStatusMessage("Loading movies...");
                LoadMoviePack(Game.MoviesFiles);
                SetStatusMessage("Loading complete.");
            }
        }

        /// <summary>
        /// Runs on every text change. Each keystroke updates the stored hub setting, points Hub at
        /// the new base address and saves the settings.
        /// </summary>
        private void settingMultiplayerHub_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Properties.Settings.Default.MultiplayerHub = settingMultiplayerHub.Text;
            Hub.urlBase = Properties.Settings.Default.MultiplayerHub;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Opens the fixed hub address with Process.Start, so whatever the system uses for such
        /// addresses handles it.
        /// </summary>
        private void BtnVisitHub_MouseClick(object sender, System.EventArgs e)
        {
            Process.Start("https://multiplayer-hub.example");
        }
    }


}
