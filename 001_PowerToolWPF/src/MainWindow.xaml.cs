/*
 * Partial code-behind for the main window that drives the ghost, highscore and modding tabs. Ghost
 * list items carry their Ghost in Tag and are shown or collapsed by ghostsLocalFilter; they are
 * not removed. The local and online highscore panels are rebuilt from scratch whenever
 * hiscoresDetailsFilter, onlineHiscoresDetailsFilter or howMany changes. The AI opponent and horn
 * editors share one flow: a list selection goes through a WorkspaceShow method, which checks
 * WorkingItems for unsaved changes and may undo the selection, and a Changed event then syncs the
 * list back from the Index. Whenever the code changes a selection itself, it unhooks the list's
 * SelectionChanged handler so that no save prompt appears.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms.VisualStyles;
using PowerTool_WPF.Windows.HelperDialogs;
using static System.Net.Mime.MediaTypeNames;
using Image = System.Drawing.Image;
using Button = System.Windows.Controls.Button;
using System.Reflection;
using LibCalvevik;
using Extensions;

namespace PowerTool_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The empty text and the placeholder "Player Name" are both ignored, so the hint text
        /// never becomes a filter. Any other text is kept in Tag, is highlighted as the chosen
        /// player filter and is applied at once to the loaded list.
        /// </summary>
        private void FilterGhostsLocalPlayerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (filterGhostsLocalPlayerName.Text == "" || filterGhostsLocalPlayerName.Text == "Player Name") return;
            filterGhostsLocalPlayerName.Tag = filterGhostsLocalPlayerName.Text;
            // The other player labels are reset before this box gets the selected font, so the
            // highlight set here is the last change and is not undone.
            UnSelectAllGhostsLocalPlayerFilters();
            filterGhostsLocalPlayerName.FontFamily = selectedFilterFontFamily;
            // FilterGhosts only toggles visibility on items already in the list, so typing a name
            // never reloads ghosts from disk.
            ghostsLocalFilter.Player = filterGhostsLocalPlayerName.Text;
            FilterGhosts();
        }

        /// <summary>
        /// Each player filter label carries its filter value in Tag. Clicking a label resets the
        /// others, highlights the clicked one and reapplies the filter to the existing items.
        /// </summary>
        private void FilterGhostsLocalPlayer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnSelectAllGhostsLocalPlayerFilters();
            TextBlock tb = sender as TextBlock;
            tb.FontFamily = selectedFilterFontFamily;
            // "Just Mine" has no name to filter on while no profile is active.
            ghostsLocalFilter.Player = (string)tb.Tag ?? "All";
            FilterGhosts();
        }

        /// <summary>
        /// Only file-list drops are handled. Any other drag data is ignored without an error.
        /// </summary>
        private void LstGhostsLocal_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                ImportGhostFiles(files);
            }
        }
        /// <summary>
        /// Each dropped file is copied into Game.GhostsFolder with its original name and extension
        /// kept. An exception from one copy ends the loop, so the files after it are not copied.
        /// </summary>
        private void ImportGhostFiles(string[] files)
        {
            foreach (var file in files)
            {
                // A ghost whose file name is already taken is copied under the next free numbered
                // name, so no existing ghost is overwritten and the import goes on.
                File.Copy(file, App.GetAutoIncrementedFileName(Game.GhostsFolder, Path.GetFileNameWithoutExtension(file), Path.GetExtension(file)));
            }
        }
        /// <summary>
        /// Acts only when exactly one ghost is selected and shows its file in Explorer. Any
        /// exception is logged with the handler's name and not rethrown.
        /// </summary>
        private void LstGhostsLocal_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var lv = sender as ListView;
            if (lv.SelectedItems.Count != 1) return;

            try
            {
                Shell.ExplorerSelectFile(((lv.SelectedItem as ListViewItem).Tag as Ghost).FilePath);
            }
            catch (Exception ex)
            {
                Program.LogMessage("GhostsLocalList.MouseDoubleClick: " + ex.Message);
            }
        }
        /// <summary>
        /// The splice and upload buttons need at least one selected ghost. The workspace shows a
        /// ghost only when exactly one is selected, so with several selected it keeps the ghost it
        /// had.
        /// </summary>
        private void LstGhostsLocal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;

            btnGhostsLocalSplice.IsEnabled = list.SelectedItems.Count > 0;
            btnGhostsLocalUpload.IsEnabled = list.SelectedItems.Count > 0;

            if (list.SelectedItems.Count != 1) return;

            try
            {
                Ghost g = (list.SelectedItem as ListViewItem).Tag as Ghost;
                workspaceGhost.Ghost = g;
            }
            catch (Exception ex)
            {
                Program.LogMessage("GhostsLocalList.SelectionChanged: " + ex.Message);
            }

        }
        /// <summary>
        /// ToList takes a snapshot of the selection before the first await, so selection changes
        /// during an upload do not affect the loop. Each upload is awaited before the next one
        /// starts, so they run one at a time in selection order.
        /// </summary>
        private async void BtnGhostsLocalUpload_MouseClick(object sender, EventArgs e)
        {
            // Each result reaches the status line through Ghosts.StatusChanged, as the watcher's uploads do.
            foreach (Ghost ghost in lstGhostsLocal.SelectedItems.Cast<ListViewItem>().Select(item => item.Tag as Ghost).ToList())
            {
                await Ghosts.Upload(ghost.FilePath);
            }
        }
        /// <summary>
        /// Toggles the pane between its hidden width and its last shown width. The shown width is
        /// saved just before hiding, so a pane resized to 320 comes back at 320 and not at a fixed
        /// size.
        /// </summary>
        private void BtnGhostsLocalList_MouseClick(object sender, EventArgs e)
        {
            if (GhostListPane.Width == ghostListPaneHiddenWidth)
            {
                GhostListPane.Width = ghostListPaneWidth;
            }else
            {
                ghostListPaneWidth = GhostListPane.Width;
                GhostListPane.Width = ghostListPaneHiddenWidth;
            }
        }

        /// <summary>
        /// Rebuilds the list from Ghosts.Index. The current filter is applied to each item as it is
        /// added, so no separate FilterGhosts call is needed afterwards.
        /// </summary>
        private void PopulateGhostList()
        {
            lstGhostsLocal.Items.Clear();
            foreach (Ghost ghost in Ghosts.Index)
            {
                AddGhostToList(ghost);
            }
        }

        private void AddGhostToList(Ghost ghost)
        {
            // Tag holds the Ghost itself; the selection, double-click, upload and filter code all
            // read it back from there.
            var listViewItem = new ListViewItem() { Content = new GhostListViewItem(ghost), Tag = ghost };
            lstGhostsLocal.Items.Add(listViewItem);
            listViewItem.Visibility = ghost.MatchesFilter(ghostsLocalFilter) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Ghosts that do not match ghostsLocalFilter stay in the list, collapsed.
        /// </summary>
        private void FilterGhosts()
        {
            // Only Visibility changes, so items and their Tags stay in place, and a broader filter
            // later shows them again without a reload.
            foreach (ListViewItem listViewItem in lstGhostsLocal.Items)
            {
                listViewItem.Visibility = (listViewItem.Tag as Ghost).MatchesFilter(ghostsLocalFilter) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void UnSelectAllGhostsLocalPlayerFilters()
        {
            SetLabelStackFontFamily(filterGhostsLocalPlayer);
        }

        /// <summary>
        /// For each dice track the lookup key is the Laps filter value followed by the track
        /// number, lower-cased. For example, a Laps value "A" and track "B1" give the key "ab1".
        /// Tracks with no HiScore under that key get no top list, so the panel shows only tracks
        /// that have loaded scores.
        /// </summary>
        private void PopulateTopLists()
        {
            WrapPanel lst = lstTrackRankings;
            lst.Children.Clear();
            foreach (string trknum in LibCalvevik.Tracks.diceTracks)
            {
                string index = hiscoresDetailsFilter.Laps + trknum;
                index = index.ToLower();

                if (HiScores.Index.ContainsKey(index))
                {
                    HiScore hs = HiScores.Index[index];
                    // Each top list gets the same filter and row count; its Tag holds the HiScore
                    // it was built from.
                    HighscoreTrackTopList toplist = new HighscoreTrackTopList(hs, hiscoresDetailsFilter, howMany)
                    { 
                        Name = "trkHighScoreRankings" + trknum, 
                        Tag = hs,
                        Margin = new Thickness(0,10,30,10),
                        Width = 350
                    };
                    lst.Children.Add(toplist);
                }
            }
        }
        private void BtnHighscoresDetailsImportFolder_MouseClick(object sender, EventArgs e)
        {
            ImportHighscores();
        }
        /// <summary>
        /// A multi-select file dialog returns files from a single folder. Only that folder is used:
        /// BLTs, BRTs and HiScores each load the whole folder, so files there that were not picked
        /// are loaded too. A cancelled dialog leaves all state unchanged.
        /// </summary>
        private void ImportHighscores()
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog()
            {
                InitialDirectory = AppState.lastImportedFolder,
                Filter = "Calvevik Highscores (*.cl;*.cr;*.mhi)|*.cl;*.cr;*.mhi",
                Multiselect = true
            };

            if (ofd.ShowDialog() == true)
            {
                // The folder is remembered in AppState so the next import opens in the same place.
                AppState.lastImportedFolder = Path.GetDirectoryName(ofd.FileNames[0]);
                BLTs.LoadFolder(AppState.lastImportedFolder);
                BRTs.LoadFolder(AppState.lastImportedFolder);
                HiScores.LoadFolder(AppState.lastImportedFolder);


                // The keys are copied out before the Refresh calls, so the loop does not enumerate
                // Index.Keys directly. That keeps the loop valid even if a Refresh adds or removes
                // entries in Index.
                List<string> keys = new List<string>();
                foreach (var key in HiScores.Index.Keys) keys.Add(key);
                foreach (var key in keys)
                {
                    HiScores.Index[key].Refresh();
                }

                // The panel is rebuilt last, so it reflects the refreshed entries.
                PopulateTopLists();
            }

        }

        private void BtnHighscoresDetailsConsolidate_MouseClick(object sender, EventArgs e)
        {
            ConsolidateHighscores();
        }
        /// <summary>
        /// Consolidate changes HiScores in memory, and the top lists are rebuilt straight after so
        /// the panel matches it.
        /// </summary>
        private void ConsolidateHighscores()
        {
            HiScores.Consolidate();
            PopulateTopLists();
        }
        private async void BtnHighscoresDetailsUpload_MouseClick(object sender, EventArgs e)
        {
            await UploadHighscores();
        }
        /// <summary>
        /// Uploads from Game.HiScoresFolder. Only a failed result is logged, with this method as
        /// the source; a successful one produces nothing here.
        /// </summary>
        private async Task UploadHighscores()
        {
            var rs = await HiScores.Upload(Game.HiScoresFolder);
            if (!rs.Success) Log.Message(MethodBase.GetCurrentMethod(), rs.Message);
        }
        private void BtnHighscoresDetailsSave_MouseClick(object sender, EventArgs e)
        {
            SaveHighscores();
        }
        /// <summary>
        /// Writes the in-memory highscores through HiScores.Save; the panel is not rebuilt, since
        /// saving does not change what it shows.
        /// </summary>
        private void SaveHighscores()
        {
            HiScores.Save();
        }
        /// <summary>
        /// Each click flips the local filter panel between visible and collapsed. Collapsed frees
        /// its layout space, unlike Hidden.
        /// </summary>
        private void BtnHighscoresDetailsFilters_MouseClick(object sender, EventArgs e)
        {
            filtersHighscoresDetails.Visibility = filtersHighscoresDetails.Visibility == Visibility.Visible
                    ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// The online filter panel toggles in the same way as the local one.
        /// </summary>
        private void BtnHighscoresOnlineFilters_MouseClick(object sender, EventArgs e)
        {
            filtersHighscoresOnline.Visibility = filtersHighscoresOnline.Visibility == Visibility.Visible
                    ? Visibility.Collapsed : Visibility.Visible;
        }
        private void UnSelectHiScoresDetailsLapFilters()
        {
            SetLabelStackFontFamily(filterHighscoresDetailsTimes);
        }
        private void UnSelectHiScoresDetailsCarFilters()
        {
            SetLabelStackFontFamily(filterHighscoresDetailsCar);
        }
        private void UnSelectHiScoresDetailsTopFilters()
        {
            SetLabelStackFontFamily(filterHighscoresDetailsHowMany);
        }
        /// <summary>
        /// The label's Tag becomes the Laps prefix of every lookup key in PopulateTopLists, so a
        /// lap choice with no stored scores leaves the panel empty.
        /// </summary>
        private void FilterHighscoresDetailsTimes_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnSelectHiScoresDetailsLapFilters();
            TextBlock tb = sender as TextBlock;
            tb.FontFamily = new FontFamily("Segoe UI SemiBold");
            hiscoresDetailsFilter.Laps = (string)tb.Tag;
            PopulateTopLists();
        }

        /// <summary>
        /// The car value travels inside hiscoresDetailsFilter to every HighscoreTrackTopList when
        /// PopulateTopLists builds the panel again.
        /// </summary>
        private void FilterHighscoresDetailsCar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnSelectHiScoresDetailsCarFilters();
            TextBlock tb = sender as TextBlock;
            tb.FontFamily = new FontFamily("Segoe UI SemiBold");
            hiscoresDetailsFilter.Car = (string)tb.Tag;
            PopulateTopLists();
        }

        /// <summary>
        /// howMany is handed to each top list as it is built, so the row count changes only through
        /// the rebuild below.
        /// </summary>
        private void filterHighscoresDetailsTop10_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnSelectHiScoresDetailsTopFilters();
            (sender as TextBlock).FontFamily = new FontFamily("Segoe UI SemiBold");
            howMany = 10;
            PopulateTopLists();
        }

        /// <summary>
        /// Same as the top 10 filter, with 3 rows per track.
        /// </summary>
        private void filterHighscoresDetailsTop3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            UnSelectHiScoresDetailsTopFilters();
            (sender as TextBlock).FontFamily = new FontFamily("Segoe UI SemiBold");
            howMany = 3;
            PopulateTopLists();
        }

        /// <summary>
        /// Unlike the local panel, every dice track gets a list here, whether or not scores exist
        /// for it. The lap count comes from the two characters at index 4 and 5 of the Laps value,
        /// parsed with ToInt, so that value must be at least six characters long. For example,
        /// "xxxx05" gives 5.
        /// </summary>
        private void PopulateOnlineTopLists()
        {
            WrapPanel lst = lstOnlineTrackRankings;
            lst.Children.Clear();
            foreach (string trknum in LibCalvevik.Tracks.diceTracks)
            {
                OnlineHighscoreTrackTopList toplist = new OnlineHighscoreTrackTopList(trknum, onlineHiscoresDetailsFilter.Laps.Substring(4,2).ToInt(), onlineHiscoresDetailsFilter.Car, "all")
                { 
                    Name = "trkOnlineHighScoreRankings" + trknum, 
                    Margin = new Thickness(0,10,30,10),
                    Width = 350
                };
                lst.Children.Add(toplist);
            }
        }

        private void BtnHighscoresOnlineFetchFromLeaderboard_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        private void PopulateHighscoresList()
        {
            WrapPanel lst = frmTrackBestTimes;
            lst.Children.Clear();
            foreach (string trknum in LibCalvevik.Tracks.diceTracks)
            {
                // The lap count comes from the track's TSL default, not from any filter, so each
                // summary always shows the default race length.
                int laps = LibCalvevik.Tracks.GetTSLDefaultLaps(trknum);
                HighScoreTrackBestTimeSummary summary = new HighScoreTrackBestTimeSummary(trknum, laps)
                {
                    Name = "trkHighScoreSummary" + trknum
                };
                lst.Children.Add(summary);
            }
        }

        /// <summary>
        /// The track number is read back from each summary's lblTrackName text. This works only
        /// while that label holds exactly the track number passed in at creation, because it is
        /// looked up again with GetTSLDefaultLaps.
        /// </summary>
        private void RefreshHighscoresList()
        {
            foreach (HighScoreTrackBestTimeSummary ctl in frmTrackBestTimes.Children.OfType<HighScoreTrackBestTimeSummary>())
            {
                string trknum = ctl.lblTrackName.Text;
                int laps = LibCalvevik.Tracks.GetTSLDefaultLaps(trknum);
                ctl.LoadData(trknum, laps);
            }
        }
        /// <summary>
        /// Events whose args are not LoadingEventArgs are ignored. Dispatcher.Invoke runs the
        /// update on the UI thread and blocks the raising thread until the message is set.
        /// </summary>
        private void HiScore_StatusChanged(object sender, EventArgs e)
        {
            var args = e as LoadingEventArgs;
            if (args == null) return;

            this.Dispatcher.Invoke(() =>
            {
                SetStatusMessage(args.Message);
            });
        }
        /// <summary>
        /// Same marshalling as HiScore_StatusChanged, for the string-based event.
        /// </summary>
        private void HiScores_StatusChanged(string message)
        {
            this.Dispatcher.Invoke(() =>
            {
                SetStatusMessage(message);
            });
        }

        /// <summary>
        /// Only one package can be picked. A cancelled dialog does nothing.
        /// </summary>
        private void BtnModdingInstallPackage_MouseClick(object sender, EventArgs e)
        {
            var fd = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Mod to install...",
                Filter = "Calvevik Mod Packages (*.mhpk)|*.mhpk",
                Multiselect = false
            };

            if (fd.ShowDialog() == true)
            {
                ShowModInstallationWindow(fd.FileName);
            }
        }
        private void ShowModInstallationWindow(string filePath)
        {
            ShowModsWorkspace();
        }

        /// <summary>
        /// The outer Modding tab is selected before its inner tab, so the inner page is the one
        /// that shows.
        /// </summary>
        private void ShowAIOpponentWorkspace()
        {
            tabModding.IsSelected = true;
            tabModdingAIDrivers.IsSelected = true;
        }

        /// <summary>
        /// Rebuilds the list from AIOpponents.Index, with each opponent in its item's Tag for the
        /// handlers.
        /// </summary>
        public void PopulateAIOpponentList()
        {
            ListView lv = lstModdingAIOpponents;
            lv.Items.Clear();
            foreach (AIOpponent aiOpponent in AIOpponents.Index)
            {
                var item = new AIOpponentListViewItem(aiOpponent);
                var listViewItem = new ListViewItem() { Content = item, Tag = aiOpponent };
                lv.Items.Add(listViewItem);
            }
        }
        /// <summary>
        /// The handler is unhooked around UnselectAll, so clearing the list does not run the
        /// unsaved-changes prompt a first time. WorkspaceShowAIOpponent then asks once for the new
        /// opponent. FromScratch does not add an item to the list; the list gains an item only when
        /// the Changed sync finds the opponent in AIOpponents.Index.
        /// </summary>
        private void BtnModdingAINewOpponent_MouseClick(object sender, EventArgs e)
        {
            ListView lst = lstModdingAIOpponents;
            if (lst == null) return;

            lst.SelectionChanged -= LstModdingAIOpponents_SelectionChanged;
            lst.UnselectAll();
            lst.SelectionChanged += LstModdingAIOpponents_SelectionChanged;

            var aio = AIOpponent.FromScratch();

            WorkspaceShowAIOpponent(aio);
            workspaceAIOpponent.FocusFirstField();
        }
        /// <summary>
        /// Delete needs exactly one selected item. Any other selection count clears the workspace
        /// by passing null, which still goes through the unsaved-changes check.
        /// </summary>
        private void LstModdingAIOpponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;
            btnModdingAIOpponentDelete.IsEnabled = list.SelectedItems.Count == 1;

            if (list.SelectedItems.Count != 1)
            {
                WorkspaceShowAIOpponent(null);
                return;
            }

            AIOpponent aio = (list.SelectedItem as ListViewItem).Tag as AIOpponent;
            WorkspaceShowAIOpponent(aio, sender, e);
        }
        /// <summary>
        /// An AskToSave result of -1 cancels, 1 saves the current workspace first, and any other
        /// answer discards its changes and moves on. Result blocks the UI thread until the user
        /// answers. On cancel, and only when called from the list handler, the selection is set
        /// back to the removed item without re-entering the handler; a cancel from the New button
        /// leaves the workspace unchanged.
        /// </summary>
        private void WorkspaceShowAIOpponent(AIOpponent aiOpponent, object sender = null, SelectionChangedEventArgs e = null)
        {
            bool proceed = true;
            if (WorkingItems.AIOpponent.UnsavedChanges)
            {
                var result = App.AskToSaveUnsavedChangesBefore("moving on to a different AI opponent").Result;
                if (result == -1)
                {
                    proceed = false;
                }
                else if (result == 1) // save
                {
                    (WorkingItems.AIOpponent.Workspace as AIOpponentWorkspace).Save();
                }
            }

            if (proceed)
            {
                // The workspace and WorkingItems are pointed at the same opponent, so the next
                // unsaved-changes check looks at this one.
                workspaceAIOpponent.AIOpponent = aiOpponent;
                WorkingItems.AIOpponent.WorkingFile = aiOpponent;
                WorkingItems.AIOpponent.Workspace = (workspaceAIOpponent);
                workspaceAIOpponent.AIOpponentChanged += WorkspaceAIOpponent_AIOpponentChanged;
                // The direct call with null args reuses the event handler, so the list picks up a
                // new or renamed opponent right away.
                WorkspaceAIOpponent_AIOpponentChanged(this, null); // causes sync process with list
            }
            else if (sender != null)
            {
                (sender as ListView).SelectionChanged -= LstModdingAIOpponents_SelectionChanged;
                // With nothing selected before, as while a new opponent is open, the added items
                // are removed again.
                if (e.RemovedItems.Count > 0)
                    (sender as ListView).SelectedItem = e.RemovedItems[0];
                else
                    foreach (ListViewItem item in e.AddedItems) item.IsSelected = false;
                (sender as ListView).SelectionChanged += LstModdingAIOpponents_SelectionChanged;
            }
        }
        /// <summary>
        /// For each opponent in the Index, the loop finds its list item by reference and updates
        /// the nickname, full name and image. The item showing in the workspace is selected and
        /// scrolled into view. Opponents without an item, such as a new one once it is in the
        /// Index, are appended and selected the same way. Items whose opponent is no longer in the
        /// Index are left alone.
        /// </summary>
        private void WorkspaceAIOpponent_AIOpponentChanged(object sender, EventArgs e)
        {
            // Invoke moves the work to the UI thread, because the event may be raised on another
            // thread.
            this.Dispatcher.Invoke(() =>
            {
                var list = lstModdingAIOpponents;
                foreach (var aio in AIOpponents.Index)
                {
                    bool exists = false;
                    foreach (ListViewItem lvi in list.Items)
                    {
                        var linkedAIOpponent = lvi.Tag as AIOpponent;
                        if (linkedAIOpponent == aio)
                        {
                            exists = true;
                            var content = lvi.Content as AIOpponentListViewItem;
                            content.AIOpponentNickname = linkedAIOpponent.PlayerNickname;
                            content.AIOpponentFullname = linkedAIOpponent.PlayerName;
                            content.MenuImage = linkedAIOpponent.MenuImage;

                            if (workspaceAIOpponent.AIOpponent == linkedAIOpponent && lvi.IsSelected == false)
                            {
                                // UnsavedChanges is cleared while selecting and then restored. The
                                // selection handler sees no unsaved changes, so it does not
                                // prompt, yet the pending changes are still tracked afterwards.
                                var tmp = WorkingItems.AIOpponent.UnsavedChanges;
                                WorkingItems.AIOpponent.UnsavedChanges = false;
                                lvi.IsSelected = true;
                                WorkingItems.AIOpponent.UnsavedChanges = tmp;
                                list.ScrollIntoView(lvi);
                            }
                        }
                    }

                    if (!exists)
                    {
                        var item = new AIOpponentListViewItem(aio);
                        var listViewItem = new ListViewItem() { Content = item, Tag = aio };
                        list.Items.Add(listViewItem);
                        if (workspaceAIOpponent.AIOpponent == aio && listViewItem.IsSelected == false)
                        {
                            // Same masking as for an existing item, so selecting a newly appended
                            // opponent does not prompt either.
                            var tmp = WorkingItems.AIOpponent.UnsavedChanges;
                            WorkingItems.AIOpponent.UnsavedChanges = false;
                            listViewItem.IsSelected = true;
                            WorkingItems.AIOpponent.UnsavedChanges = tmp;
                            list.ScrollIntoView(listViewItem);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Only a confirmation Result of 1 deletes. The file is deleted before the list and Index
        /// are touched, so if File.Delete throws, the entry stays listed. The handler is unhooked
        /// so that removing and unselecting do not prompt about the entry being deleted.
        /// </summary>
        private void BtnModdingAIOpponentDelete_MouseClick(object sender, EventArgs e)
        {
            var lst = lstModdingAIOpponents;
            if (lst.SelectedItems.Count != 1) return;

            ListViewItem lvi = lst.SelectedItem as ListViewItem;
            AIOpponent aio = lvi.Tag as AIOpponent;
            string name = aio.PlayerNickname;
            if (ConfirmAIOpponentDeletion(name).Result == 1)
            {
                File.Delete(aio.FilePath);
                lst.SelectionChanged -= LstModdingAIOpponents_SelectionChanged;
                lst.Items.Remove(lvi);
                AIOpponents.Index.Remove(aio);
                lst.UnselectAll();
                workspaceAIOpponent.AIOpponent = null;
                // The deleted entry's unsaved changes go with it, so the next selection does not
                // offer to save it.
                WorkingItems.AIOpponent.UnsavedChanges = false;
                lst.SelectionChanged += LstModdingAIOpponents_SelectionChanged;
            }
        }
        /// <summary>
        /// ShowDialog is modal, so the returned box already holds the user's answer in Result.
        /// </summary>
        private MotorMessageBox ConfirmAIOpponentDeletion(string aiOpponentName)
        {
            var mb = new MotorMessageBox
            {
                MessageTitle = "But it was a good AI opponent...",
                MessageHeading = "Really delete?",
                Message = "Are you sure you want to delete the entry for '" +
                    aiOpponentName + "'? If you want to use it later, you will have to re-create it!",
                Buttons = MessageBoxButtons.YesNo,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mb.ShowDialog();
            return mb;
        }

        private void BtnModdingCarsNewMod_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }
        private void BtnModdingCarsUnlock_MouseClick(object sender, EventArgs e)
        {
            UnlockTracksAndCars();
        }
        private void ShowCarWorkspace()
        {
            tabModding.IsSelected = true;
            tabModdingCars.IsSelected = true;
        }
        /// <summary>
        /// Each item's Tag holds its Car for the selection handler.
        /// </summary>
        private void PopulateCarsList()
        {
            ListView lv = lstModdingCars;
            lv.Items.Clear();
            foreach (Car car in Cars.Index)
            {
                var listViewItem = new ListViewItem() { Content = new CarListViewItem(car), Tag = car };
                lv.Items.Add(listViewItem);
            }
        }
        /// <summary>
        /// Only an answer of -1 cancels; no save is called here before moving on. The TexturePack
        /// is built lazily from the first track's Tex1Path under Game.Folder and then reused for
        /// every car. Clearing the selection sets the workspace car to null.
        /// </summary>
        private void LstModdingCars_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool proceed = true;
            if (WorkingItems.Car.UnsavedChanges)
            {
                var result = App.AskToSaveUnsavedChangesBefore("moving on to a different car").Result;
                if (result == -1)
                {
                    proceed = false;
                }
            }

            if (proceed)
            {
                var list = sender as ListView;
                if (list.SelectedItem == null)
                {
                    workspaceCar.Car = null;
                    return;
                }
                var imgPath = Game.Folder + "\\" + Tracks.Index[0].Tex1Path;
                if (carTextures == null) carTextures = new TexturePack(imgPath);
                Car car = (list.SelectedItem as ListViewItem).Tag as Car;
                workspaceCar.TexturePack = carTextures;
                workspaceCar.Car = car;
            }
            else if (sender != null)
            {
                (sender as ListView).SelectionChanged -= LstModdingCars_SelectionChanged;
                // A change that only added items, such as a second selected car, is undone by
                // removing them again.
                if (e.RemovedItems.Count > 0)
                    (sender as ListView).SelectedItem = e.RemovedItems[0];
                else
                    foreach (ListViewItem item in e.AddedItems) item.IsSelected = false;
                (sender as ListView).SelectionChanged += LstModdingCars_SelectionChanged;
            }
        }
        /// <summary>
        /// A cancelled folder dialog does nothing. Each listed file is written into the chosen
        /// folder under its own file name, so two listed files with the same name overwrite each
        /// other there.
        /// </summary>
        private void BtnModdingDeveloperTBLProcess_MouseClick(object sender, EventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "Process TBL files into folder..." };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            foreach (string file in lstModdingDeveloperTBLFiles.Items)
                ProcessTBLFile(file, dialog.SelectedPath + "\\" + Path.GetFileName(file));
        }
        /// <summary>
        /// Each file is overwritten with its processed bytes.
        /// </summary>
        private void BtnModdingDeveloperTBLProcessInPlace_MouseClick(object sender, EventArgs e)
        {
            foreach (string file in lstModdingDeveloperTBLFiles.Items)
                ProcessTBLFile(file, file);
        }
        /// <summary>
        /// An encrypted file is decrypted and a plain one encrypted with the key of the output name.
        /// </summary>
        private static void ProcessTBLFile(string file, string outputPath)
        {
            // The input is fully read before WriteAllBytes, so outputPath may be the same path as
            // file, as in-place processing needs. Whether a file is decrypted or encrypted is
            // decided per file by TBL.IsEncrypted.
            byte[] data = TBL.IsEncrypted(file) ? TBL.DecryptTBLFile(file) : TBL.EncryptTBL(File.ReadAllBytes(file), outputPath);
            File.WriteAllBytes(outputPath, data);
        }
        private void BtnModdingDeveloperTBLAddFiles_MouseClick(object sender, EventArgs e)
        {
            // TBL files are added without a file-type filter.
            BrowseForFilesToList(lstModdingDeveloperTBLFiles, "Add TBL files...", FileDialogFilters.All);
        }
        private void BtnModdingDeveloperTBLClear_MouseClick(object sender, EventArgs e)
        {
            lstModdingDeveloperTBLFiles.Items.Clear();
        }
        private void LstModdingDeveloperTBLFiles_Drop(object sender, DragEventArgs e)
        {
            AddDroppedFilesToList(lstModdingDeveloperTBLFiles, e);
        }
        private void LstModdingDeveloperTBLFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The pattern match skips the call when nothing is selected.
            if (lstModdingDeveloperTBLFiles.SelectedItem is string file) Shell.ExplorerSelectFile(file);
        }

        private void LstModdingDeveloperLobbyTGAFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the selected screenshot in the program registered for its file type.
            if (lstModdingDeveloperLobbyTGAFiles.SelectedItem is string file) Shell.OpenWithDefault(file);
        }

        private void BtnModdingDeveloperLobbyTGAClearFiles_MouseClick(object sender, EventArgs e)
        {
            lstModdingDeveloperLobbyTGAFiles.Items.Clear();
        }

        private void LstModdingDeveloperLobbyTGAFiles_Drop(object sender, DragEventArgs e)
        {
            AddDroppedFilesToList(lstModdingDeveloperLobbyTGAFiles, e);
        }
        private void BtnModdingDeveloperLobbyTGAAddFiles_MouseClick(object sender, EventArgs e)
        {
            // The filter shows only TGA files whose names begin with "lobby".
            BrowseForFilesToList(lstModdingDeveloperLobbyTGAFiles, "Add lobby screenshots...", "Lobby screenshots (lobby*.tga)|lobby*.tga");
        }
        private void BtnModdingDeveloperLobbyTGAConvert_MouseClick(object sender, EventArgs e)
        {
            // Converts without cropping.
            ConvertLobbyScreenshots(false);
        }
        private void BtnModdingDeveloperLobbyTGAConvertCrop_MouseClick(object sender, EventArgs e)
        {
            // Same conversion, with automatic cropping on.
            ConvertLobbyScreenshots(true);
        }
        /// <summary>
        /// Each screenshot becomes a PNG beside it and the TGA is deleted, so the list is emptied.
        /// </summary>
        private void ConvertLobbyScreenshots(bool crop)
        {
            // AutoCrop is set on LobbyScreenshots itself, not per call, so the choice stays in
            // effect after this conversion.
            LobbyScreenshots.AutoCrop = crop;
            foreach (string file in lstModdingDeveloperLobbyTGAFiles.Items)
                LobbyScreenshots.ConvertLobbyImageFile(file);
            lstModdingDeveloperLobbyTGAFiles.Items.Clear();
        }
        private void LstModdingDeveloperMenuImgFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstModdingDeveloperMenuImgFiles.SelectedItem is string file) Shell.OpenWithDefault(file);
        }

        private void BtnModdingDeveloperMenuImgClearFiles_MouseClick(object sender, EventArgs e)
        {
            lstModdingDeveloperMenuImgFiles.Items.Clear();
        }

        private void LstModdingDeveloperMenuImgFiles_Drop(object sender, DragEventArgs e)
        {
            AddDroppedFilesToList(lstModdingDeveloperMenuImgFiles, e);
        }
        private void BtnModdingDeveloperMenuImgAddFiles_MouseClick(object sender, EventArgs e)
        {
            BrowseForFilesToList(lstModdingDeveloperMenuImgFiles, "Add menu images...", "Images (*.png;*.bmp;*.tga)|*.png;*.bmp;*.tga");
        }
        /// <summary>
        /// Each image that can be a menu image is written beside it as name_menuimg.tga.
        /// </summary>
        private void BtnModdingDeveloperMenuImgProcess_MouseClick(object sender, EventArgs e)
        {
            // Counts the files actually written, so the status line can report how many were
            // skipped.
            int written = 0;
            foreach (string file in lstModdingDeveloperMenuImgFiles.Items)
            {
                System.Drawing.Bitmap bitmap = GenericBitmap.GetBitmapFromFile(file);
                // Files that fail TGA.IsMenuImgAble at 324 by 270 are skipped without a message of
                // their own.
                if (!TGA.IsMenuImgAble(bitmap, 324, 270)) continue;
                TGA.SaveAsMenuImage(bitmap, Path.GetDirectoryName(file) + "\\" + Path.GetFileNameWithoutExtension(file) + "_menuimg.tga");
                written++;
            }
            // For example, five listed files of which three qualify give "Wrote 3 of 5 menu
            // image(s)". The list is left as it is.
            SetStatusMessage($"Wrote {written} of {lstModdingDeveloperMenuImgFiles.Items.Count} menu image(s); the others are not 324x270 with at most 64 colours.");
        }
        /// <summary>
        /// Paths are added as plain strings, duplicates included. A cancelled dialog adds nothing.
        /// </summary>
        private static void BrowseForFilesToList(ListView list, string title, string filter)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = filter, Multiselect = true };
            if (dialog.ShowDialog() == true)
                foreach (string file in dialog.FileNames) list.Items.Add(file);
        }
        /// <summary>
        /// A drop that is not a file list gives null, fails the type test and adds nothing.
        /// </summary>
        private static void AddDroppedFilesToList(ListView list, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
                foreach (string file in files) list.Items.Add(file);
        }
        /// <summary>
        /// Selects the outer tab first, as the other Show methods do.
        /// </summary>
        private void ShowHornWorkspace()
        { 
            tabModding.IsSelected = true;
            tabModdingHorns.IsSelected = true;
        }

        /// <summary>
        /// Rebuilds the horn list with each Horn in its item's Tag.
        /// </summary>
        public void PopulateHornsList()
        {
            ListView lv = lstModdingHorns;
            lv.Items.Clear();
            foreach (Horn horn in Horns.Index)
            {
                var listViewItem = new ListViewItem() { Content = new HornListViewItem(horn), Tag = horn };
                lv.Items.Add(listViewItem);
            }
        }

        /// <summary>
        /// Follows the same save prompt as the AI opponents. A cancel restores the previously
        /// selected item, or clears the selection when there was none, as after the New button.
        /// </summary>
        private void WorkspaceShowHorn(Horn horn, object previouslySelectedItem = null)
        {
            bool proceed = true;
            if (WorkingItems.Horn.UnsavedChanges)
            {
                var result = App.AskToSaveUnsavedChangesBefore("moving on to a different horn").Result;
                if (result == -1)
                {
                    proceed = false;
                }
                else if (result == 1) // save
                {
                    (WorkingItems.Horn.Workspace as HornWorkspace).Save();
                }
            }

            if (proceed)
            {
                workspaceHorn.Horn = horn;
                WorkingItems.Horn.WorkingFile = horn;
                WorkingItems.Horn.Workspace = (workspaceHorn);
                workspaceHorn.HornChanged += WorkspaceHorn_HornChanged;
                WorkspaceHorn_HornChanged(this, null); // causes sync process with list
            }
            else
            {
                CancelListViewSelectionChange(previouslySelectedItem);
            }
        }
        /// <summary>
        /// The handler is unhooked while the old selection is restored, so the restore does not run
        /// WorkspaceShowHorn and prompt a second time.
        /// </summary>
        private void CancelListViewSelectionChange(object previouslySelectedItem)
        {
            var lst = lstModdingHorns;
            lst.SelectionChanged -= LstModdingHorns_SelectionChanged;
            if (previouslySelectedItem == null) lst.UnselectAll();
            else lst.SelectedItem = previouslySelectedItem;
            lst.SelectionChanged += LstModdingHorns_SelectionChanged;
        }
        /// <summary>
        /// Refreshes the content of every listed horn that is in Horns.Index and selects the
        /// workspace horn, with UnsavedChanges masked so that selecting does not prompt. Horns
        /// missing from the list are appended but not selected by this pass. A new horn is
        /// therefore selected on the next HornChanged, once its item exists.
        /// </summary>
        private void WorkspaceHorn_HornChanged(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                var list = lstModdingHorns;
                foreach (var horn in Horns.Index)
                {
                    bool exists = false;
                    foreach (ListViewItem lvi in list.Items)
                    {
                        var linkedHorn = lvi.Tag as Horn;
                        if (linkedHorn == horn)
                        {
                            exists = true;
                            (lvi.Content as HornListViewItem).Refresh();
                            if (workspaceHorn.Horn == linkedHorn && lvi.IsSelected == false)
                            {
                                var tmp = WorkingItems.Horn.UnsavedChanges;
                                WorkingItems.Horn.UnsavedChanges = false;
                                lvi.IsSelected = true;
                                WorkingItems.Horn.UnsavedChanges = tmp;
                            }
                        }
                    }

                    if (!exists)
                    {
                        var item = new HornListViewItem(horn);
                        var listViewItem = new ListViewItem() { Content = item, Tag = horn };
                        list.Items.Add(listViewItem);
                    }
                }
            });
        }
        /// <summary>
        /// With no item selected, null is passed on, which clears the workspace through the same
        /// unsaved-changes check. The first removed item is what a cancel restores.
        /// </summary>
        private void LstModdingHorns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;
            if (list == null) return;

            var listViewItem = list.SelectedItem as ListViewItem;
            var itemIsSelected = listViewItem != null;

            btnModdingHornsDelete.IsEnabled = itemIsSelected;

            var horn = itemIsSelected ? listViewItem.Tag as Horn : null;
            var itemPreviouslySelected = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;

            WorkspaceShowHorn(horn, itemPreviouslySelected);
        }
        /// <summary>
        /// As with new AI opponents, unselecting with the handler unhooked keeps the prompt to the
        /// single check in WorkspaceShowHorn.
        /// </summary>
        private void BtnModdingHornsNew_MouseClick(object sender, EventArgs e)
        {
            ListView lst = lstModdingHorns;
            if (lst == null) return;

            lst.SelectionChanged -= LstModdingHorns_SelectionChanged;
            lst.UnselectAll();
            lst.SelectionChanged += LstModdingHorns_SelectionChanged;

            var horn = Horn.FromScratch();
            WorkspaceShowHorn(horn);
        }
        /// <summary>
        /// Returns early when nothing is selected or the selected item has no Horn in its Tag.
        /// Deleting needs a confirmation Result of 1 and deletes the file before changing the list.
        /// </summary>
        private void BtnModdingHornsDelete_MouseClick(object sender, EventArgs e)
        {
            ListView lst = lstModdingHorns;
            if (lst == null) return;
    
            ListViewItem lvi = lst.SelectedItem as ListViewItem;
            if (lvi == null) return;

            Horn horn = lvi.Tag as Horn;
            if (horn == null) return;

            string hornName = horn.Name;
            if (ConfirmHornDeletion(hornName).Result == 1)
            {
                File.Delete(horn.FilePath);
                // Detached so that removing the item does not run the selection handler, which
                // would prompt about unsaved changes for the horn being deleted and list it again;
                // its unsaved changes go with it.
                lst.SelectionChanged -= LstModdingHorns_SelectionChanged;
                lst.Items.Remove(lvi);
                Horns.Index.Remove(horn);
                workspaceHorn.Horn = null;
                WorkingItems.Horn.UnsavedChanges = false;
                lst.SelectionChanged += LstModdingHorns_SelectionChanged;
            }
        }
        /// <summary>
        /// Modal, like the AI opponent prompt; the caller reads Result after it closes.
        /// </summary>
        private MotorMessageBox ConfirmHornDeletion(string hornName)
        {
            var mb = new MotorMessageBox
            {
                MessageTitle = "But it was a good horn...",
                MessageHeading = "Really delete?",
                Message = "Are you sure you want to delete the entry for '" +
                    hornName + "'? If you want to use it later, you will have to re-create it!",
                Buttons = MessageBoxButtons.YesNo,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            mb.ShowDialog();
            return mb;
        }

        private void BtnModNew_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }
        
        private void BtnModDelete_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }
        /// <summary>
        /// There is no unsaved-changes check here. Clearing the selection clears the workspace, and
        /// an item whose Tag is not a ModPack leaves the previous package shown.
        /// </summary>
        private void LstMods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView lst = sender as ListView;
            if (lst == null) return;
        
            var lvi = lst.SelectedItem as ListViewItem;
            if (lvi == null)
            {
                workspaceMod.ModPackage = null;
                return;
            }
        
            ModPack pak = lvi.Tag as ModPack;
            if (pak == null) return;
        
            workspaceMod.ModPackage = pak;
        }
        private void ShowModsWorkspace()
        {
            tabModding.IsSelected = true;
            tabMods.IsSelected = true;
        }
        /// <summary>
        /// Rebuilds the mod list from ModPackages.Index, with each package in its item's Tag.
        /// </summary>
        public void PopulateModsList()
        {
            ListView lv = lstMods;
            lv.Items.Clear();
            foreach (var pak in ModPackages.Index)
            {
                var item = new ModPackListViewItem(pak);
                var listViewItem = new ListViewItem() { Content = item, Tag = pak };
                lv.Items.Add(listViewItem);
            }
        }
        private void BtnModdingPAKOpen_MouseClick(object sender, EventArgs e)
        {
            BrowseForMoviePackToOpen();
        }
        private void BtnModdingPAKExtract_MouseClick(object sender, EventArgs e)
        {
            BrowseToExtractSelectedClips();
        }
        private void BtnModdingPAKInsert_MouseClick(object sender, EventArgs e)
        {
            BrowseForClipsToInsert();
        }
        private void BtnModdingPAKReplace_MouseClick(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when no clip is selected.
            BrowseForClipToReplace(lstModdingPAKContents.SelectedIndex);
        }
        private void BtnModdingPAKRemove_MouseClick(object sender, EventArgs e)
        {
            RemoveSelectedClips();
        }
        private void BtnModdingPAKSave_MouseClick(object sender, EventArgs e)
        {
            BrowseToSaveMoviePack();
        }
        private void BtnModdingPAKPlay_MouseClick(object sender, EventArgs e)
        {
            PlaySelectedClips();
        }
        private void LstModdingPAKContents_Drop(object sender, DragEventArgs e)
        {
            // Null when the drop is not a file list, which inserts nothing.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return;
            InsertClips(files);
        }
    }
}
