/*
 * Drives the track workspace: it fills two track lists from Tracks.Index, loads a chosen track's
 * sky, properties and two texture packs into the editors, and handles keys and buttons for the
 * hi-colour and 256-colour texture lists. Before switching tracks it asks about unsaved changes in
 * the track or either texture pack, and on cancel it restores the list selection with the handler
 * detached. Each texture pack lives in a WorkItem that pairs the TexturePack with its ListView and
 * an unsaved flag, and is stored in WorkingItems. Both texture lists use the same type-ahead
 * scheme: typed keys build a buffer that a timer clears two seconds after the last key.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using LibCalvevik;
using PowerTool_WPF.Windows.HelperDialogs;

using Microsoft.Win32;

namespace PowerTool_WPF
{
    /// <summary>
    /// Methods related to the PowerTool user interface.
    /// </summary>
    public partial class MainWindow
    {
        private void BtnModdingTracksUnlock_MouseClick(object sender, EventArgs e)
        {
            this.UnlockTracksAndCars();
        }

        /// <summary>
        /// The library has nothing that unlocks tracks or cars yet.
        /// </summary>
        private void UnlockTracksAndCars()
        {
            App.ShowNotImplementedYet();
        }

        private void ShowTrackWorkspace()
        {
            this.tabModding.IsSelected = true;
            this.tabModdingTracks.IsSelected = true;
        }

        private void PopulateTracksList()
        {
            // Both lists show the same tracks, but each needs its own ListViewItem objects because
            // a WPF element can belong to only one parent list.
            ListView list1 = this.lstModdingTracks;
            ListView list2 = this.lstModdingTracks2;

            // The sort reorders Tracks.Index itself by Division; List.Sort is not stable, so
            // tracks that share a division may come out in any order among themselves.
            Tracks.Index.Sort(delegate (Track t1, Track t2) { return t1.Division.CompareTo(t2.Division); });

            list1.Items.Clear();
            foreach (Track track in Tracks.Index)
            {
                // The track is also stored in the ListViewItem's Tag, which is the one the
                // selection handlers read back.
                TrackListViewItem trackItem = new TrackListViewItem(track)
                {
                    Tag = track,
                };

                var listItem = new ListViewItem
                {
                    Content = trackItem,
                    Tag = track
                };

                list1.Items.Add(listItem);
            }

            // The second list is filled the same way; its selection feeds WorkspaceShowTrack
            // rather than the property and texture editors.
            list2.Items.Clear();
            foreach (Track track in Tracks.Index)
            {
                TrackListViewItem trackItem = new TrackListViewItem(track)
                {
                    Tag = track,
                };

                var listItem = new ListViewItem
                {
                    Content = trackItem,
                    Tag = track
                };

                list2.Items.Add(listItem);
            }
        }

        private void lstModdingTracks2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var trackList = sender as ListView;
            // Anything other than exactly one selected track, including none, asks
            // WorkspaceShowTrack to show no track.
            if (trackList.SelectedItems.Count != 1)
            {
                this.WorkspaceShowTrack(null);
                return;
            }

            Track track = (Track)((ListViewItem)trackList.SelectedItem).Tag;
            this.WorkspaceShowTrack(track, trackList, e);
        }

        /// <summary>
        /// The switch goes ahead unless there are unsaved changes and the user cancels; sender and
        /// e are needed only to undo the selection change on cancel, and when they are null nothing
        /// is restored.
        /// </summary>
        private void WorkspaceShowTrack(Track track, object sender = null, SelectionChangedEventArgs e = null)
        {
            bool switchTracks = true;

            if (WorkingItems.Track.UnsavedChanges || WorkingItems.HiColorTextures.UnsavedChanges || WorkingItems.LoColorTextures.UnsavedChanges)
            {
                MotorMessageBoxResult userResponse = App.AskToSaveUnsavedChangesBefore("moving on to a different track");

                // A Result of -1 is taken as cancel; any other answer lets the switch go ahead.
                if (userResponse.Result == -1)
                {
                    // Cancel.
                    switchTracks = false;
                }
                else if (userResponse.Result == 1)
                {
                    // Yes.
                }
            }

            if (switchTracks)
            {
                // With a null track, as from an empty selection, both the workspace's track and
                // WorkingItems.Track.WorkingFile become null.
                this.workspaceTrack.Track = track;
                WorkingItems.Track.WorkingFile = track;
                WorkingItems.Track.Workspace = this.workspaceTrack;
            }
            else if (sender != null)
            {
                ((ListView)sender).SelectionChanged -= lstModdingTracks2_SelectionChanged;
                // A change that only added items, as from nothing selected, is undone by removing
                // them again.
                if (e.RemovedItems.Count > 0)
                    ((ListView)sender).SelectedItem = e.RemovedItems[0];
                else
                    foreach (ListViewItem item in e.AddedItems) item.IsSelected = false;
                ((ListView)sender).SelectionChanged += lstModdingTracks2_SelectionChanged;
            }
        }

        /// <summary>
        /// Runs the same unsaved-changes check as WorkspaceShowTrack, then either loads the
        /// selected track into the sky, property and texture editors or restores the previous
        /// selection.
        /// </summary>
        private void LstModdingTracks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool switchTracks = true;

            if (WorkingItems.HiColorTextures.UnsavedChanges || WorkingItems.LoColorTextures.UnsavedChanges || WorkingItems.Track.UnsavedChanges)
            {
                MotorMessageBoxResult userResponse = App.AskToSaveUnsavedChangesBefore("moving on to a different track");

                if (userResponse.Result == -1)
                {
                    // Cancel.
                    switchTracks = false;
                }
            }

            var lstModdingTracks = sender as ListView;
            if (switchTracks)
            {
                // Only a single selected track is loaded; zero or several hide the workspace and
                // reset the heading.
                if (lstModdingTracks.SelectedItems.Count == 1)
                {
                    wrkSpaceTrackModding.Visibility = Visibility.Visible;

                    Track track = ((ListViewItem)lstModdingTracks.SelectedItem).Tag as Track;

                    // Each stage sets the status text and calls App.DoEvents so the label can
                    // update before the next load runs.
                    lblStatusMessage.Content = "Loading sky...";
                    App.DoEvents();
                    this.LoadTrackSky(track);

                    lblStatusMessage.Content = "Loading properties...";
                    App.DoEvents();
                    this.LoadTrackProperties(track);

                    lblStatusMessage.Content = "Loading hicolor textures...";
                    App.DoEvents();
                    // The new WorkItem replaces the previous one in WorkingItems before loading,
                    // so later key handlers and buttons act on this track's pack.
                    WorkingItems.HiColorTextures = this.CreateTexturePackWorkspace(track.Tex1Path, this.lstModdingTrackTex1Textures);
                    this.LoadTexturePackWorkspace(WorkingItems.HiColorTextures);

                    lblStatusMessage.Content = "Loading 256-color textures...";
                    App.DoEvents();
                    WorkingItems.LoColorTextures = this.CreateTexturePackWorkspace(track.Tex2Path, this.lstModdingTrackTex2Textures);
                    this.LoadTexturePackWorkspace(WorkingItems.LoColorTextures);

                    lblStatusMessage.Content = "Loading complete.";
                    App.DoEvents();
                    return;
                }

                wrkSpaceTrackModding.Visibility = Visibility.Hidden;
                ModdingTracksTrackNameLabel.Text = "Select a track";
            }
            else
            {
                // The handler is detached while the selection is put back, so restoring it does
                // not run this method again and ask a second time.
                lstModdingTracks.SelectionChanged -= LstModdingTracks_SelectionChanged;
                // A change that only added items, such as a second selected track, is undone by
                // removing them again.
                if (e.RemovedItems.Count > 0)
                    lstModdingTracks.SelectedItem = e.RemovedItems[0];
                else
                    foreach (ListViewItem item in e.AddedItems) item.IsSelected = false;
                lstModdingTracks.SelectionChanged += LstModdingTracks_SelectionChanged;
            }
        }

        private void LoadTrackSky(Track track)
        {
            // The sky file path is BackgroundName relative to the game folder; the one decoded
            // image is shared by the centre, left and right skybox views.
            TGA skyTexture = new TGA(Game.Folder + "\\" + track.BackgroundName);
            this.imgModdingTracksSkybox.Source = App.GetImageStream(skyTexture.Image);
            this.imgModdingTracksSkyboxLeft.Source = this.imgModdingTracksSkybox.Source;
            this.imgModdingTracksSkyboxRight.Source = this.imgModdingTracksSkybox.Source;
            // These cue brushes are what ModdingTrackSkyCue_MouseDown reads back as the starting
            // colour.
            colorTopCue.Background = track.TopColour.ToBrush();
            colorBottomCue.Background = track.BottomColour.ToBrush();
        }

        /// <summary>
        /// Copies the track's fields into the text boxes, menu image and raw config view, and sets
        /// the workspace heading to the track name.
        /// </summary>
        private void LoadTrackProperties(Track track)
        {
            this.ModdingTracksTrackNameLabel.Text = track.TrackName;

            this.txtTrackName.Text = track.TrackName;
            this.txtTrackDivision.Text = track.Division.ToString();
            this.txtTrackLocation.Text = track.Location;
            this.txtTrackLength.Text = track.Length;
            this.txtTrackLengthUS.Text = track.LengthUS;
            this.txtTrackLaps.Text = track.Laps.ToString();

            this.txtTrackBasePath.Text = track.BasePath;
            this.txtTrackFileName.Text = track.FileName;
            this.txtTrackCollisionName.Text = track.CollisionName;
            this.txtTrackTexturePath.Text = track.TexturePath;
            this.txtTrackSplineName.Text = track.SplineName;

            this.imgTrackMenuImage.Source = App.GetImageStream(track.MenuImage);

            this.txtTrackRawConfig.Text = track.RawConfig;
            // The file path is shown relative to the game folder; a track with no path leaves the
            // label null.
            this.btnTrackFilename.Label = track.FilePath?.Replace(Game.Folder + "\\", "");
        }

        private void BtnModdingTracksNewMod_MouseClick(object sender, EventArgs e)
        {
            NewTrackMod newTrackModDialog = new NewTrackMod
            {
                Owner = this,
            };

            // After a new mod is created, the track index is reloaded from the profiles folder and
            // both lists are rebuilt so the new track shows up.
            if (newTrackModDialog.ShowDialog() == true)
            {
                Tracks.Load(Game.ProfilesFolder);
                this.PopulateTracksList();
            }
        }

        private void ModdingTrackSkyCue_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock cue = (TextBlock) sender;
            // The cue's Background must be a SolidColorBrush; its colour is the picker's starting
            // colour.
            var color = ( (SolidColorBrush) cue.Background).Color;

            MotorColorPicker colorPicker = new MotorColorPicker
            {
                Color = color,
                Owner = Application.Current.MainWindow,
            };

            colorPicker.ShowDialog();

            if (colorPicker.Result == true)
            {
                // Only the cue's displayed colour changes; the track object is not touched here.
                cue.Background = new SolidColorBrush(colorPicker.ColorResult);

                App.ShowNotImplementedYet();
            }
        }

        private void imgModdingTracksSkybox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OpenFileDialog openNewSkyboxImage = new OpenFileDialog
                {
                    Title = "Select new skydome image",
                    Multiselect = false,
                    Filter = "TGA files (*.tga)|*.tga"
                };

            if (openNewSkyboxImage.ShowDialog() != true)
                return;

            // The chosen file is read as a bitmap and shown in all three skybox views; nothing is
            // written to the track here.
            System.Drawing.Bitmap bitmap = GenericBitmap.GetBitmapFromFile(openNewSkyboxImage.FileName);

            this.imgModdingTracksSkybox.Source = App.GetImageStream(bitmap);
            this.imgModdingTracksSkyboxLeft.Source = this.imgModdingTracksSkybox.Source;
            this.imgModdingTracksSkyboxRight.Source = this.imgModdingTracksSkybox.Source;

            App.ShowNotImplementedYet();
        }

        /// <summary>
        /// The pack path is taken relative to the game folder; the WorkItem ties the TexturePack to
        /// the list that displays it and starts with no unsaved changes.
        /// </summary>
        private WorkItem CreateTexturePackWorkspace(string texturePackPath, ListView list)
        {
            return new WorkItem
            {
                WorkingFile = new TexturePack(Game.Folder + "\\" + texturePackPath),
                WorkingList = list,
                UnsavedChanges = false
            };
        }

        private void LoadTexturePackWorkspace(WorkItem workItem)
        {
            // The flag is reset after LoadTexturePackAndSelect so a freshly loaded pack starts as
            // saved.
            this.LoadTexturePackAndSelect(workItem, null);
            workItem.UnsavedChanges = false;
        }

        private void LstModdingTrackTex1Textures_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                this.BtnModdingTracksTex1Remove_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.S && (Keyboard.IsKeyDown (Key.LeftCtrl ) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                this.BtnModdingTracksTex1SaveChanges_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.Insert || (e.Key == Key.I && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))))
            {
                this.BtnModdingTracksTex1Insert_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.E)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    this.BtnModdingTracksTex1Extract_MouseClick(sender, e);
                    return;
                }
            }

            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                this.BtnModdingTracksTex1Replace_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.M && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                this.BtnModdingTracksTex1RefreshMappings_MouseClick(sender, e);
                return;
            }
            
            if (e.Key == Key.Return || e.Key == Key.F3)
            {
                // The double-click handler is reused with this list as the sender and no mouse
                // event args.
                this.LstModdingTrackTextures_MouseDoubleClick(this.lstModdingTrackTex1Textures, null);
                return;
            }

            if (e.Key == Key.F12)
            {
                // F12 selects the hi-colour pack's own file in Explorer, whichever texture is
                // selected.
                Shell.ExplorerSelectFile(((TexturePack)WorkingItems.HiColorTextures.WorkingFile).FilePath);
                return;
            }

            if (e.Key == Key.F4)
            {
                // F4 does nothing when GetSelectedIFFItem finds no texture.
                IFF iff = GetSelectedIFFItem(sender as ListView);
                if (iff == null)
                    return;

                this.OpenTextureForTemporaryEdit(iff, WorkingItems.HiColorTextures);
                return;
            }

            // Backspace clears the whole type-ahead buffer rather than one character.
            if (e.Key == Key.Back)
            {
                this.bfrHiColorTextureListTyping = "";
                return;
            }

            // Any other key is appended as the key converter's text for it, so typing R and then O
            // builds a buffer that matches names starting with "ro" in any case.
            this.bfrHiColorTextureListTyping = this.bfrHiColorTextureListTyping + new KeyConverter().ConvertToString(e.Key);

            // Disabling and then re-enabling the timer restarts its 2000 ms countdown, so the
            // buffer is cleared two seconds after the last keystroke.
            this.tmrHiColorTextureListTypingBuffer.Enabled = false;
            this.tmrHiColorTextureListTypingBuffer.Interval = 2000;
            this.tmrHiColorTextureListTypingBuffer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimerHiColorTextureListBufferClearTimer_Elapsed);
            this.tmrHiColorTextureListTypingBuffer.Enabled = true;

            // Focus moves to the first texture, in list order, whose name starts with the buffer;
            // if none matches, focus stays where it was.
            foreach (ListViewItem listItem in ((ListView)sender).Items)
            {
                if ( ((IFF)listItem.Tag).Name.ToLower().StartsWith(this.bfrHiColorTextureListTyping.ToLower()))
                {
                    listItem.Focus();
                    break;
                }
            }
                    
        }

        /// <summary>
        /// Empties the buffer, stops the timer and detaches this handler, so the next keystroke
        /// starts a new search.
        /// </summary>
        private void TimerHiColorTextureListBufferClearTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.bfrHiColorTextureListTyping = "";
            this.tmrHiColorTextureListTypingBuffer.Enabled = false;

             this.tmrHiColorTextureListTypingBuffer.Elapsed -= new System.Timers.ElapsedEventHandler(this.TimerHiColorTextureListBufferClearTimer_Elapsed);
        }

        /// <summary>
        /// Uses the same shortcuts and type-ahead as the hi-colour list, but acts on the 256-colour
        /// pack, its buttons, and its own buffer and timer.
        /// </summary>
        private void LstModdingTrackTex2Textures_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                this.BtnModdingTracksTex2Remove_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.S && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                this.BtnModdingTracksTex2SaveChanges_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.Insert || (e.Key == Key.I && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))))
            {
                this.BtnModdingTracksTex2Insert_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.E)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    this.BtnModdingTracksTex2Extract_MouseClick(sender, e);
                    return;
                }
            }

            if (e.Key == Key.R && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                this.BtnModdingTracksTex2Replace_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.M && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                this.BtnModdingTracksTex2RefreshMappings_MouseClick(sender, e);
                return;
            }

            if (e.Key == Key.Return || e.Key == Key.F3)
            {
                this.LstModdingTrackTextures_MouseDoubleClick(this.lstModdingTrackTex2Textures, null);
                return;
            }

            if (e.Key == Key.F12)
            {
                Shell.ExplorerSelectFile(((TexturePack)WorkingItems.LoColorTextures.WorkingFile).FilePath);
                return;
            }

            if (e.Key == Key.F4)
            {
                IFF iff = GetSelectedIFFItem(sender as ListView);
                if (iff == null)
                    return;

                this.OpenTextureForTemporaryEdit(iff, WorkingItems.LoColorTextures);
                return;
            }

            if (e.Key == Key.Back)
            {
                this.bfrLoColorTextureListTyping = "";
                return;
            }

            this.bfrLoColorTextureListTyping = this.bfrLoColorTextureListTyping + new KeyConverter().ConvertToString(e.Key);

            this.tmrLoColorTextureListTypingBuffer.Enabled = false;
            this.tmrLoColorTextureListTypingBuffer.Interval = 2000;
            this.tmrLoColorTextureListTypingBuffer.Elapsed += new System.Timers.ElapsedEventHandler(this.TimerLoColorTextureListBufferClearTimer_Elapsed);
            this.tmrLoColorTextureListTypingBuffer.Enabled = true;

            foreach (ListViewItem listItem in ((ListView)sender).Items)
            {
                if (((IFF)listItem.Tag).Name.ToLower().StartsWith(this.bfrLoColorTextureListTyping.ToLower()))
                {
                    listItem.Focus();
                    break;
                }
            }

        }

        /// <summary>
        /// Clears the 256-colour list's buffer the same way the hi-colour handler clears its own.
        /// </summary>
        private void TimerLoColorTextureListBufferClearTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            this.bfrLoColorTextureListTyping = "";
            this.tmrLoColorTextureListTypingBuffer.Enabled = false;

            this.tmrLoColorTextureListTypingBuffer.Elapsed -= new System.Timers.ElapsedEventHandler(this.TimerLoColorTextureListBufferClearTimer_Elapsed);
        }

        /// <summary>
        /// After a removal the hi-colour texture view is closed, since the texture it showed may no
        /// longer be in the pack.
        /// </summary>
        private void BtnModdingTracksTex1Remove_MouseClick(object sender, EventArgs e)
        {
            int removed = this.RemoveSelectedTextures(WorkingItems.HiColorTextures);

            if (removed > 0)
            {
                this.CloseTextureWorkspace(this.iffModdingTracksHiColorIFF);
                this.lblStatusMessage.Content = $"Removed {removed} texture(s) from the pack.";
            }
        }

        /// <summary>
        /// Same as the hi-colour removal, but for the 256-colour pack and its texture view.
        /// </summary>
        private void BtnModdingTracksTex2Remove_MouseClick(object sender, EventArgs e)
        {
            int removed = this.RemoveSelectedTextures(WorkingItems.LoColorTextures);

            if (removed > 0)
            {
                this.CloseTextureWorkspace(this.iffModdingTracksLoColorIFF);
                this.lblStatusMessage.Content = $"Removed {removed} texture(s) from the pack.";
            }
        }

        /// <summary>
        /// Returns how many textures were removed: 0 when the work item, its list or its pack is
        /// missing, when nothing is selected, or when the user does not answer Yes.
        /// </summary>
        private int RemoveSelectedTextures(WorkItem workItem)
        {
            if (workItem == null)
                return 0;

            if (!(workItem.WorkingList is ListView workingList))
                return 0;

            if (!(workItem.WorkingFile is TexturePack workingPack))
                return 0;

            if (workingList.SelectedItems.Count == 0)
                return 0;

            // The question gives the count and the names of each selected texture, so the user
            // sees what will be removed.
            MotorMessageBox ask = new MotorMessageBox
                {
                    MessageTitle = "Just one question...",
                    MessageHeading = "Remove textures?",
                    Message = $"Are you sure you want to remove the following {workingList.SelectedItems.Count} file(s) from the texture pack?" + Environment.NewLine + Environment.NewLine + GetSelectedItemNames(workingList),
                    Buttons = MessageBoxButtons.YesNo,
                    Owner = this
                };

            ask.ShowDialog();

            if (ask.Result != MessageDialogResult.YES)
                return 0;

            int removed = 0;
            // The loop runs backwards because removing an item from Items also drops it from
            // SelectedItems; going from the end keeps the indices still to be visited valid. With
            // three selected, indices 2, 1 and 0 are taken in turn.
            for (int i = workingList.SelectedItems.Count- 1; i >= 0 ; --i)
            {
                ListViewItem listItem = (ListViewItem)workingList.SelectedItems[i];
                string name = ((IFF)listItem.Tag).Name;

                // The list entry is removed only when the pack reports the texture as removed, so
                // pack and list stay in step and the count covers only actual removals.
                if (workingPack.RemoveTexture(name))
                {
                    workingList.Items.Remove(listItem);
                    removed += 1;
                }
            }
            
            // Once the user has confirmed, the pack is marked unsaved even if no texture was
            // actually removed.
            workItem.UnsavedChanges = true;

            return removed;
        }
    }
}
