/*
 * Shows one Track for editing: assigning the Track property fills the sky preview, the property
 * boxes, the raw config text and two texture-pack lists (hicolor and 256-color). Each list is
 * paired with its TexturePack in a WorkItem held by WorkingItems. Texture actions come in
 * Tex1/Tex2 handler pairs that pass the matching WorkItem to shared helpers. Those helpers change
 * the pack, rebuild the list through LoadTexturePackAndSelect and set UnsavedChanges. Status text
 * goes out through WorkspaceStatusUpdated, followed by App.DoEvents. Raw-config saves and external
 * texture edits run on timer or watcher threads and hop back to the UI thread through
 * Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LibCalvevik;
using PowerTool_WPF.Windows.HelperDialogs;
using MotorColorPicker = PowerTool_WPF.Windows.HelperDialogs.MotorColorPicker;
using Timer = System.Timers.Timer;
using Microsoft.Win32;

namespace PowerTool_WPF
{
    public partial class TrackWorkspace : UserControl
    {
        /// <summary>
        /// Subscribers get only a status text per notification: one for each loading step of the
        /// Track setter, and one after removals, inserts and pack saves.
        /// </summary>
        public delegate void WorkspaceStatusUpdatedHandler(object sender, WorkspaceStatusUpdateEventArgs e);

        /// <summary>
        /// Every raise uses ?. so the control works with no subscriber, and most raises are
        /// followed by App.DoEvents so the text can render before more work runs.
        /// </summary>
        public event WorkspaceStatusUpdatedHandler WorkspaceStatusUpdated;

        /// <summary>
        /// System.Timers.Timer intervals are in milliseconds, so a raw-config save runs half a
        /// second after its button is clicked, while the button reads "Saving...".
        /// </summary>
        private const int SAVE_TIMER_INTERVAL = 500;
        /// <summary>
        /// Shown as the workspace title whenever no track is loaded.
        /// </summary>
        private const string SELECT_ITEM = "Select a track";

        /// <summary>
        /// One timer per TrackWorkspace, so both of its raw-config save buttons share one schedule
        /// and one set of Elapsed handlers.
        /// </summary>
        private Timer SaveTimer = new Timer();

        /// <summary>
        /// Registered without metadata, so there is no change callback and all loading lives in the
        /// CLR setter below; a binding or a direct SetValue stores the value without filling the
        /// workspace.
        /// </summary>
        public static readonly DependencyProperty TrackProperty = DependencyProperty.Register("Track", typeof(Track), typeof(TrackWorkspace));

        /// <summary>
        /// When Application.Current is null, InitializeComponent is skipped, so the named controls
        /// stay null and the Track setter must not be used on such an instance.
        /// </summary>
        public TrackWorkspace()
        {
            if (Application.Current != null)
            {
                InitializeComponent();
                ShowSelectItem();
            }
        }
        public Track Track
        {
            get 
            {
                return (Track)this.GetValue(TrackProperty); 
            }
            set
            {
                this.SetValue(TrackProperty, value);
                // Assigning null hides the editing area and restores the placeholder title instead
                // of clearing each field.
                if (Track == null)
                    ShowSelectItem();
                else
                {
                    // Loading order is sky, properties, hicolor pack, 256-color pack, then the
                    // saved flag; each step is announced first and DoEvents lets the message paint
                    // before the slow part runs.
                    wrkSpace.Visibility = Visibility.Visible;
                    WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs("Loading sky..."));
                    App.DoEvents();
                    LoadTrackSky(Track);
                    WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs("Loading properties..."));
                    App.DoEvents();
                    LoadTrackProperties(Track);
                    WorkspaceStatusUpdated?.Invoke(this, 
                        new WorkspaceStatusUpdateEventArgs("Loading hicolor textures..."));
                    App.DoEvents();
                    // Both pack paths are relative to Game.Folder; each pack gets a fresh WorkItem
                    // bound to its own ListView, replacing whatever the previous track left in
                    // WorkingItems.
                    WorkingItems.HiColorTextures = CreateTexturePackWorkspace(Track.Tex1Path,
                        lstModdingTrackTex1Textures);
                    LoadTexturePackWorkspace(WorkingItems.HiColorTextures);
                    WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs("Loading 256-color textures..."));
                    App.DoEvents();
                    WorkingItems.LoColorTextures = CreateTexturePackWorkspace(Track.Tex2Path,
                        lstModdingTrackTex2Textures);
                    LoadTexturePackWorkspace(WorkingItems.LoColorTextures);
                    WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs("Loading complete."));
                    App.DoEvents();
                    // A track read from a file starts as saved and one with no FilePath starts as
                    // unsaved; both calls flag WorkingItems.Track, not this property's value.
                    if (Track.FilePath != null)
                        SetWorkspaceSaved();
                    else
                        SetWorkspaceUnsaved();
                }
            }
        }

        /// <summary>
        /// Hiding wrkSpace hides every editor at once; the title block stays visible to show the
        /// prompt.
        /// </summary>
        private void ShowSelectItem()
        {
            wrkSpace.Visibility = Visibility.Hidden;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            return;
        }

        /// <summary>
        /// Keeps the unsaved flag, the save button's label and its colour in step, so these three
        /// are only changed together here and in SetWorkspaceUnsaved.
        /// </summary>
        private void SetWorkspaceSaved()
        {
            WorkingItems.Track.UnsavedChanges = false;
            btnTrackSave.Label = "Saved";
            btnTrackSave.Background = AppColors.ButtonChangesSaved;
        }

        private void SetWorkspaceUnsaved()
        {
            WorkingItems.Track.UnsavedChanges = true;
            btnTrackSave.Label = "Save?";
            btnTrackSave.Background = AppColors.ButtonChangesUnsaved;
        }

        /// <summary>
        /// The sky file is read from Game.Folder joined with BackgroundName, and the same image
        /// source is reused for all three previews. The cue backgrounds set here are cast back to
        /// SolidColorBrush by ModdingTrackSkyCue_MouseDown, so ToBrush must yield a solid brush.
        /// </summary>
        private void LoadTrackSky(Track track)
        {
            TGA bitmap = new TGA(Game.Folder + "\\" + track.BackgroundName);
            this.imgModdingTracksSkybox.Source = App.GetImageStream(bitmap.Image);
            this.imgModdingTracksSkyboxLeft.Source = this.imgModdingTracksSkybox.Source;
            this.imgModdingTracksSkyboxRight.Source = this.imgModdingTracksSkybox.Source;
            this.colorTopCue.Background = track.TopColour.ToBrush();
            this.colorBottomCue.Background = track.BottomColour.ToBrush();
        }
        /// <summary>
        /// Copies track values into the controls one way only; apart from the raw config text at
        /// save time, nothing in this file reads these boxes back into the Track.
        /// </summary>
        private void LoadTrackProperties(Track track)
        {
            this.txtWorkspaceTitle.Text = track.TrackName;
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
            this.txtRawConfig.Text = track.RawConfig;
            // Strips the game folder and its trailing backslash. For example,
            // "C:\Game\tracks\a.cfg" with folder "C:\Game" shows as "tracks\a.cfg". A track with no
            // file path leaves the label null.
            this.btnFilename.Label = track.FilePath?.Replace(Game.Folder + "\\", "");
        }

        /// <summary>
        /// Scrolls by the raw wheel delta, so one notch up (Delta 120) moves the view 120 units
        /// toward the top. Marking the event handled stops the child lists from scrolling as well.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scv = (ScrollViewer)sender;
            scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        /// <summary>
        /// Opens the pack at Game.Folder\texturePackPath and pairs it with its ListView; the
        /// ListView is what the later helpers read selections from.
        /// </summary>
        private WorkItem CreateTexturePackWorkspace(string texturePackPath, ListView list)
        {
            var item = new WorkItem
            {
                WorkingFile = new TexturePack(Game.Folder + "\\" + texturePackPath),
                WorkingList = list,
                UnsavedChanges = false
            };
            return item;
        }

        /// <summary>
        /// Fills the list with no selection, then clears UnsavedChanges, because filling the list
        /// is not an edit.
        /// </summary>
        private void LoadTexturePackWorkspace(WorkItem workItem)
        {
            LoadTexturePackAndSelect(workItem, null);
            workItem.UnsavedChanges = false;
        }

        #region hicolor texture listview functions

        /// <summary>
        /// Type-to-find for the hicolor list: the buffer collects key names and the timer empties
        /// it 2000 ms after the last key.
        /// </summary>
        readonly Timer tmrHiColorTextureListTypingBuffer = new Timer();
        string bfrHiColorTextureListTyping = "";

        /// <summary>
        /// Ctrl is read from the live keyboard state rather than the event. Shortcuts route to the
        /// same handlers as the buttons; any key not listed below falls through to type-to-find.
        /// </summary>
        private void LstModdingTrackTex1Textures_KeyDown(object sender, KeyEventArgs e)
        {
            bool control = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (e.Key == Key.Delete)
            {
                BtnModdingTracksTex1Remove_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.S)
            {
                BtnModdingTracksTex1SaveChanges_MouseClick(sender, e);
            }
            else if (e.Key == Key.Insert || (control && e.Key == Key.I))
            {
                BtnModdingTracksTex1Insert_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.E)
            {
                BtnModdingTracksTex1Extract_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.R)
            {
                BtnModdingTracksTex1Replace_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.M)
            {
                BtnModdingTracksTex1RefreshMappings_MouseClick(sender, e);
            }
            else if (e.Key == Key.Return || e.Key == Key.F3)
            {
                // Enter and F3 act like a double-click and open the selected texture in its
                // default viewer.
                LstModdingTrackTextures_MouseDoubleClick(lstModdingTrackTex1Textures, null);
            }
            else if (e.Key == Key.F12)
            {
                var pack = WorkingItems.HiColorTextures.WorkingFile as TexturePack;
                // F12 reveals the hicolor pack file in the system file browser.
                Shell.ExplorerSelectFile(pack.FilePath);
            }
            else if (e.Key == Key.F4)
            {
                // F4 needs exactly one selected texture; with none or several, GetSelectedIFFItem
                // returns null and the key does nothing.
                var workingTexture = GetSelectedIFFItem(sender as ListView);
                if (workingTexture == null) return;
                OpenTextureForTemporaryEdit(workingTexture, WorkingItems.HiColorTextures);
            }
            else if (e.Key == Key.Back)
            {
                bfrHiColorTextureListTyping = "";
            }
            else
            {
                // Appends the key's name, for example "A" for Key.A. Typing R then O within two
                // seconds builds "RO".
                bfrHiColorTextureListTyping += new KeyConverter().ConvertToString(e.Key);

                // Disabling and re-enabling the timer restarts its countdown, so the buffer lives
                // until two seconds after the most recent key, not the first.
                tmrHiColorTextureListTypingBuffer.Enabled = false;
                tmrHiColorTextureListTypingBuffer.Interval = 2000;
                tmrHiColorTextureListTypingBuffer.Elapsed += new System.Timers.ElapsedEventHandler(TimerHiColorTextureListBufferClearTimer_Elapsed);
                tmrHiColorTextureListTypingBuffer.Enabled = true;

                // The match ignores case, so "RO" finds "road1.iff" as well as "ROAD1.IFF". Only
                // the first match in list order gets keyboard focus, and the selection is not
                // changed.
                foreach (ListViewItem item in (sender as ListView).Items)
                {
                    if ((item.Tag as IFF).Name.ToLower().StartsWith(bfrHiColorTextureListTyping.ToLower()))
                    {
                        item.Focus();
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Runs on a timer thread, not the UI thread, and touches only the buffer string and the
        /// timer.
        /// </summary>
        void TimerHiColorTextureListBufferClearTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bfrHiColorTextureListTyping = "";
            tmrHiColorTextureListTypingBuffer.Enabled = false;
            tmrHiColorTextureListTypingBuffer.Elapsed -= new System.Timers.ElapsedEventHandler(TimerHiColorTextureListBufferClearTimer_Elapsed);
        }


        #endregion
        #region lowcolor texture listview functions

        /// <summary>
        /// Same type-to-find state as the hicolor fields, kept separate so each list has its own
        /// buffer and countdown.
        /// </summary>
        readonly Timer tmrLoColorTextureListTypingBuffer = new Timer();
        string bfrLoColorTextureListTyping = "";

        /// <summary>
        /// Mirrors the hicolor key handler key for key, but acts on LoColorTextures and
        /// lstModdingTrackTex2Textures.
        /// </summary>
        private void LstModdingTrackTex2Textures_KeyDown(object sender, KeyEventArgs e)
        {
            bool control = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            if (e.Key == Key.Delete)
            {
                BtnModdingTracksTex2Remove_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.S)
            {
                BtnModdingTracksTex2SaveChanges_MouseClick(sender, e);
            }
            else if (e.Key == Key.Insert || (control && e.Key == Key.I))
            {
                BtnModdingTracksTex2Insert_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.E)
            {
                BtnModdingTracksTex2Extract_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.R)
            {
                BtnModdingTracksTex2Replace_MouseClick(sender, e);
            }
            else if (control && e.Key == Key.M)
            {
                BtnModdingTracksTex2RefreshMappings_MouseClick(sender, e);
            }
            else if (e.Key == Key.Return || e.Key == Key.F3)
            {
                LstModdingTrackTextures_MouseDoubleClick(lstModdingTrackTex2Textures, null);
            }
            else if (e.Key == Key.F12)
            {
                var pack = WorkingItems.LoColorTextures.WorkingFile as TexturePack;
                Shell.ExplorerSelectFile(pack.FilePath);
            }
            else if (e.Key == Key.F4)
            {
                var workingTexture = GetSelectedIFFItem(sender as ListView);
                if (workingTexture == null) return;
                OpenTextureForTemporaryEdit(workingTexture, WorkingItems.LoColorTextures);
            }
            else if (e.Key == Key.Back)
            {
                bfrLoColorTextureListTyping = "";
            }
            else
            {
                // Key names accumulate exactly as in the hicolor buffer; matching ignores case.
                bfrLoColorTextureListTyping += new KeyConverter().ConvertToString(e.Key);

                tmrLoColorTextureListTypingBuffer.Enabled = false;
                tmrLoColorTextureListTypingBuffer.Interval = 2000;
                tmrLoColorTextureListTypingBuffer.Elapsed += new System.Timers.ElapsedEventHandler(TimerLoColorTextureListBufferClearTimer_Elapsed);
                tmrLoColorTextureListTypingBuffer.Enabled = true;

                foreach (ListViewItem item in (sender as ListView).Items)
                {
                    if ((item.Tag as IFF).Name.ToLower().StartsWith(bfrLoColorTextureListTyping.ToLower()))
                    {
                        item.Focus();
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Timer-thread counterpart of the hicolor buffer reset.
        /// </summary>
        void TimerLoColorTextureListBufferClearTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bfrLoColorTextureListTyping = "";
            tmrLoColorTextureListTypingBuffer.Enabled = false;
            tmrLoColorTextureListTypingBuffer.Elapsed -= new System.Timers.ElapsedEventHandler(TimerLoColorTextureListBufferClearTimer_Elapsed);
        }


        #endregion

        /// <summary>
        /// The preview control is closed only when something was removed, because the texture it
        /// shows may no longer be in the pack.
        /// </summary>
        private void BtnModdingTracksTex1Remove_MouseClick(object sender, EventArgs e)
        {
            int count = RemoveSelectedTextures(WorkingItems.HiColorTextures);
            if (count > 0)
            {
                CloseTextureWorkspace(iffModdingTracksHiColorIFF);
                WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs($"Removed {count} texture(s) from the pack."));
                App.DoEvents();
            }
        }

        private void BtnModdingTracksTex2Remove_MouseClick(object sender, EventArgs e)
        {
            int count = RemoveSelectedTextures(WorkingItems.LoColorTextures);
            if (count > 0)
            {
                CloseTextureWorkspace(iffModdingTracksLoColorIFF);
                WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs($"Removed {count} texture(s) from the pack."));
                App.DoEvents();
            }
        }

        /// <summary>
        /// Returns 0 without asking anything when the work item, its list or its pack is missing,
        /// or when nothing is selected. Declining the confirmation also returns 0.
        /// </summary>
        private int RemoveSelectedTextures(WorkItem workItem)
        {
            if (workItem == null)
                return 0;
            var list = workItem.WorkingList;
            if (list == null) return 0;
            if (!(workItem.WorkingFile is TexturePack pack))
                return 0;
            if (list.SelectedItems.Count == 0) return 0;
            var title = $"Remove textures";
            if (MessageBox.Show($"Are you sure you want to remove the following " +
                    $"{list.SelectedItems.Count} file(s) from the texture pack?" +
                    Environment.NewLine + Environment.NewLine + GetSelectedItemNames(list),
                    title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return 0;
            int count = 0;
            // Walks the selection backwards because removing a ListViewItem also drops it from
            // SelectedItems. With A, B and C selected, it handles C at index 2, then B, then A, so
            // no index shifts under the loop.
            for (int i = list.SelectedItems.Count - 1; i >= 0; i--)
            {
                var item = list.SelectedItems[i] as ListViewItem;
                var name = (item.Tag as IFF).Name;
                // Only names that the pack reports as removed leave the list and count toward the
                // total.
                if (pack.RemoveTexture(name))
                {
                    list.Items.Remove(item);
                    count++;
                }
            }

            WorkspaceStatusUpdated?.Invoke(this,
                        new WorkspaceStatusUpdateEventArgs($"Successfully removed {count} texture(s) from the pack."));
            App.DoEvents();

            // Set once the user has confirmed, so the pack shows as changed until SaveTexturePack
            // clears the flag.
            workItem.UnsavedChanges = true;
            return count;
        }

        /// <summary>
        /// Returns null unless exactly one item is selected, so view, edit and F4 never act on a
        /// multi-selection.
        /// </summary>
        private static IFF GetSelectedIFFItem(ListView list)
        {
            if (list == null) return null;
            if (list.SelectedItems.Count != 1) return null;
            return (list.SelectedItem as ListViewItem).Tag as IFF;
        }

        /// <summary>
        /// Builds the name list for the removal prompt, one name per line. Up to 10 names are
        /// listed; an 11th selected item switches the whole text to the fixed line.
        /// </summary>
        static string GetSelectedItemNames(ListView list)
        {
            string names = "";
            if (list.SelectedItems.Count > 10)
            {
                names = "Too many to display ;-)";
            }
            else
            {
                foreach (var item in list.SelectedItems)
                {
                    var litem = item as ListViewItem;
                    var iff = litem.Tag as IFF;
                    names += iff.Name + Environment.NewLine;
                }
            }
            return names;
        }

        private void LstModdingTrackTextures_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var workingTexture = GetSelectedIFFItem(sender as ListView);
            if (workingTexture == null) return;
            OpenTextureForTemporaryView(workingTexture);
        }

        /// <summary>
        /// The temp copy is registered in App.TemporaryFiles and opened with the default program;
        /// no watcher is attached, so edits made in that viewer do not return to the pack.
        /// </summary>
        private void OpenTextureForTemporaryView(IFF texture)
        {
            string tempFilePath = texture.ExtractToTemp();
            App.TemporaryFiles.Add(tempFilePath);
            Shell.OpenWithDefault(tempFilePath);
        }

        /// <summary>
        /// Like the viewer path, but a watcher is attached and the file opens in the editor set in
        /// the TextureEditorPath setting.
        /// </summary>
        void OpenTextureForTemporaryEdit(IFF texture, WorkItem workItem)
        {
            var tempFilePath = texture.ExtractToTemp();
            App.TemporaryFiles.Add(tempFilePath);
            // The watcher looks only at this one temp file by name. Renames and writes are
            // reported, so editors that save through a rename-swap are caught as well as in-place
            // writes. Either way the texture goes back into workItem, the pack it came from.
            var fileWatcher = new FileSystemWatcher
            {
                Path = Path.GetTempPath(),
                Filter = Path.GetFileName(tempFilePath),
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            // The lambdas capture workItem, so a change is injected into the pack the texture was
            // opened from, even if the other list has the focus by then.
            fileWatcher.Changed += (s, e) => TextureWatcher_Changed(workItem, e);
            fileWatcher.Renamed += (s, e) => TextureWatcher_Renamed(workItem, e);
            fileWatcher.EnableRaisingEvents = true;
            // The list holds a reference to each watcher for as long as this control lives.
            TextureEditWatchers.Add(fileWatcher);
            Shell.OpenWithEditor(PowerTool_WPF.Properties.Settings.Default.TextureEditorPath, tempFilePath);
        }

        /// <summary>
        /// Watcher events arrive off the UI thread. The prompt and InjectTexture run there, and
        /// only the list rebuild is marshalled to the dispatcher, because it touches the ListView.
        /// The texture is stored under e.Name, the temp file's name after the rename.
        /// </summary>
        private void TextureWatcher_Renamed(WorkItem workItem, RenamedEventArgs e)
        {
            var title = "Update texture";
            if (MessageBox.Show(e.Name + " has been changed externally. " +
                    "Do you want to update it in the texture pack?", 
                    title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;
            (workItem.WorkingFile as TexturePack).InjectTexture(e.Name, e.FullPath);
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoadTexturePackAndSelect(workItem, e.Name);
            }));
        }

        /// <summary>
        /// Same flow as the rename handler for in-place writes; e.Name is the watched temp file's
        /// name, and it is also the name used to reselect the texture after the rebuild.
        /// </summary>
        private void TextureWatcher_Changed(WorkItem workItem, FileSystemEventArgs e)
        {
            var title = "Update texture";
            if (MessageBox.Show(e.Name + " has been changed externally. " +
                    "Do you want to update it in the texture pack?", 
                    title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;
            (workItem.WorkingFile as TexturePack).InjectTexture(e.Name, e.FullPath);
            this.Dispatcher.Invoke(new Action(() =>
            {
                LoadTexturePackAndSelect(workItem, e.Name);
            }));
        }

        /// <summary>
        /// Asks the pack to delete its remaps, then shows the notice; UnsavedChanges is not
        /// touched.
        /// </summary>
        private void BtnModdingTracksTex1RefreshMappings_MouseClick(object sender, EventArgs e)
        {
            RefreshTextureRemaps(WorkingItems.HiColorTextures);
            ShowRemapCleanedMessage();
        }

        /// <summary>
        /// Owned by the main window so the notice stays in front of it; Buttons uses the dialog's
        /// single Super choice.
        /// </summary>
        private static void ShowRemapCleanedMessage()
        {
            var win = new MotorMessageBox
            {
                MessageTitle = "Congratulations!",
                MessageHeading = "Old remaps are gone!",
                Message = "It was dirty work, but somebody had to do it. " +
                "This track's old texture remaps have been wiped. " +
                "They will be regenerated the next time you load the track in-game.",
                Buttons = MessageBoxButtons.Super,
                Owner = Application.Current.MainWindow
            };
            win.ShowDialog();
        }

        private void BtnModdingTracksTex2RefreshMappings_MouseClick(object sender, EventArgs e)
        {
            RefreshTextureRemaps(WorkingItems.LoColorTextures);
            ShowRemapCleanedMessage();
        }

        /// <summary>
        /// The pack returns from WorkingFile through an as-cast, so the work item must hold a
        /// TexturePack here.
        /// </summary>
        private void RefreshTextureRemaps(WorkItem workItem)
        {
            (workItem.WorkingFile as TexturePack).DeleteRemaps();
        }

        /// <summary>
        /// Saves the hicolor pack and reports its path relative to the game folder.
        /// </summary>
        private void BtnModdingTracksTex1SaveChanges_MouseClick(object sender, EventArgs e)
        {
            var path = SaveTexturePack(WorkingItems.HiColorTextures);
            WorkspaceStatusUpdated?.Invoke(this,
                    new WorkspaceStatusUpdateEventArgs($"Saved to {path}."));
            App.DoEvents();
        }

        private void BtnModdingTracksTex2SaveChanges_MouseClick(object sender, EventArgs e)
        {
            var path = SaveTexturePack(WorkingItems.LoColorTextures);
            WorkspaceStatusUpdated?.Invoke(this,
                    new WorkspaceStatusUpdateEventArgs($"Saved to {path}."));
            App.DoEvents();
        }

        /// <summary>
        /// Saves the pack, clears its unsaved flag, and returns the path with Game.Folder removed.
        /// "C:\Game\tracks\a.tex" with folder "C:\Game" becomes "\tracks\a.tex", keeping the
        /// leading backslash, unlike the file name button.
        /// </summary>
        private string SaveTexturePack(WorkItem workItem)
        {
            var pack = workItem.WorkingFile as TexturePack;
            pack.Save();
            workItem.UnsavedChanges = false;
            return pack.FilePath.Replace(Game.Folder, "");
        }

        /// <summary>
        /// Accepts only file drops, and other data formats are ignored. The reported count comes
        /// from ImportMultipleTextures, so it includes .iff files whose replacement was declined.
        /// </summary>
        private void LstModdingTrackTex1Textures_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
            var workItem = WorkingItems.HiColorTextures;
            var count = ImportMultipleTextures(filePaths, workItem);
            WorkspaceStatusUpdated?.Invoke(this,
                    new WorkspaceStatusUpdateEventArgs($"Inserted {count} textures."));
            App.DoEvents();
        }

        private void LstModdingTrackTex2Textures_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return;
            var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
            var workItem = WorkingItems.LoColorTextures;
            var count = ImportMultipleTextures(filePaths, workItem);
            WorkspaceStatusUpdated?.Invoke(this,
                    new WorkspaceStatusUpdateEventArgs($"Inserted {count} textures."));
            App.DoEvents();
        }

        /// <summary>
        /// Only paths ending in .iff, in any case, are handled. Dropping "a.iff", "b.png" and
        /// "c.IFF" yields a count of 2 and selects "C.IFF", the last .iff name uppercased.
        /// </summary>
        private int ImportMultipleTextures(string[] filePaths, WorkItem workItem)
        {
            var pack = workItem.WorkingFile as TexturePack;
            int count = 0;
            bool inserted = false;
            string selectName = "";
            foreach (var path in filePaths)
            {
                if (path.ToLower().EndsWith(".iff"))
                {
                    // ImportTexture comes before the || so that it runs for every file; with the
                    // operands swapped, the first success would short-circuit and every later file
                    // would be skipped.
                    inserted = ImportTexture(pack, path) || inserted;
                    selectName = new FileInfo(path).Name.ToUpper();
                    count++;
                }
            }
            // The list is rebuilt and the pack marked unsaved only if at least one texture
            // actually went in; all-declined replacements leave both untouched.
            if (inserted == true)
            {
                LoadTexturePackAndSelect(workItem, selectName);
                workItem.UnsavedChanges = true;
            }
            return count;
        }

        /// <summary>
        /// Rebuilds the list from scratch in pack.Textures order. Each ListViewItem's Tag holds its
        /// IFF, which every other handler reads back.
        /// </summary>
        private void LoadTexturePackAndSelect(WorkItem workItem, string selectTextureName = null)
        {
            var list = workItem.WorkingList;
            var pack = workItem.WorkingFile as TexturePack;

            list.Items.Clear();
            foreach (var iffItem in pack.Textures)
            {
                var listItem = new TextureListViewItem(iffItem.Value, true);
                var lvItem = new ListViewItem
                {
                    Content = listItem,
                    Width = 96,
                    Tag = iffItem.Value
                };
                list.Items.Add(lvItem);
                // The match is exact and case-sensitive, which is why imports pass uppercased file
                // names. Setting IsSelected raises SelectionChanged, which loads the texture into
                // the preview control.
                if (selectTextureName != null)
                {
                    if (iffItem.Value.Name == selectTextureName)
                    {
                        list.ScrollIntoView(lvItem);
                        lvItem.IsSelected = true;
                    }
                }
            }

            // The items are all added first, and the images are loaded in a second pass, with a
            // Refresh call after each one.
            list.Refresh();

            foreach (ListViewItem lvItem in list.Items)
            {
                var listItem = lvItem.Content as TextureListViewItem;
                var iffItem = lvItem.Tag as IFF;
                listItem.LoadImage(iffItem);
                list.Refresh();
            }
        }

        /// <summary>
        /// Reads the file as an IFF to get its name. For a name already in the pack, a No answer
        /// returns false and leaves the pack unchanged. A Yes answer, or a new name, injects the
        /// texture and returns true.
        /// </summary>
        private bool ImportTexture(TexturePack pack, string texturePath)
        {
            var iffItem = new IFF(texturePath, null);
            if (pack.Contains(iffItem.Name))
            {
                string titleText = "Replace?";
                string messageText = "A texture with the name '" + iffItem.Name + "' already exists." +
                    "Would you like to replace it?";
                if (MessageBox.Show(messageText, titleText,
                    MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return false;
            }
            pack.InjectTexture(iffItem.Name, iffItem);
            return true;
        }

        /// <summary>
        /// Holds the watchers created by OpenTextureForTemporaryEdit so they stay referenced while
        /// their editors are open.
        /// </summary>
        List<FileSystemWatcher> TextureEditWatchers = new List<FileSystemWatcher>();

        private void BtnModdingTracksTex1Extract_MouseClick(object sender, EventArgs e)
        {
            ExtractSelectedTextures(WorkingItems.HiColorTextures);
        }

        private void BtnModdingTracksTex2Extract_MouseClick(object sender, EventArgs e)
        {
            ExtractSelectedTextures(WorkingItems.LoColorTextures);
        }

        /// <summary>
        /// With no selection nothing happens. One selected texture is saved under a name the user
        /// picks, starting from the texture's own name.
        /// </summary>
        private void ExtractSelectedTextures(WorkItem workItem)
        {
            var list = workItem.WorkingList;
            if (list.SelectedItems.Count == 1)
            {
                var texture = (list.SelectedItem as ListViewItem)
                    .Tag as IFF;
                var saveFileDialog = new SaveFileDialog
                {
                    FileName = texture.Name,
                    Filter = "IFF textures (*.iff)|*.iff"
                };
                if ((bool)saveFileDialog.ShowDialog())
                    texture.ExtractTo(saveFileDialog.FileName);
            }
            else if (list.SelectedItems.Count > 1)
            {
                // For several textures the dialog only picks a folder: "Multiple Files" is a
                // placeholder, and with CheckFileExists and ValidateNames off, any name is
                // accepted.
                var saveFileDialog = new SaveFileDialog()
                {
                    FileName = "Multiple Files",
                    Filter = "IFF textures (*.iff)|*.iff",
                    CheckPathExists = true,
                    CheckFileExists = false,
                    ValidateNames = false
                };
                if ((bool)saveFileDialog.ShowDialog())
                {
                    // Only the chosen folder is kept. Choosing "D:\out\Multiple Files.iff" writes
                    // each texture as "D:\out\" plus its own name, such as "D:\out\ROAD.IFF".
                    string savePath = Directory.GetParent(saveFileDialog.FileName).FullName;
                    foreach (var item in list.SelectedItems)
                    {
                        var texture = (item as ListViewItem)
                            .Tag as IFF;
                        string filePath = savePath + "\\" + texture.Name;
                        texture.ExtractTo(filePath);
                    }
                }
            }
        }

        private void BtnModdingTracksTex1Replace_MouseClick(object sender, EventArgs e)
        {
            ReplaceTextures(WorkingItems.HiColorTextures);
        }

        private void BtnModdingTracksTex2Replace_MouseClick(object sender, EventArgs e)
        {
            ReplaceTextures(WorkingItems.LoColorTextures);
        }

        /// <summary>
        /// A multi-selection shows the not-implemented notice; no selection does nothing.
        /// </summary>
        private void ReplaceTextures(WorkItem workItem)
        {
            var list = workItem.WorkingList;
            if (list.SelectedItems.Count > 1)
            {
                App.ShowNotImplementedYet();
                return;
            }
            if (list.SelectedItems.Count == 1)
            {
                var texture = (list.SelectedItem as ListViewItem)
                    .Tag as IFF;
                var openFileDialog = new OpenFileDialog
                {
                    Filter = "IFF textures (*.iff)|*.iff",
                    Title = "Replace texture " + texture.Name + "...",
                    Multiselect = false
                };
                if ((bool)openFileDialog.ShowDialog())
                {
                    (workItem.WorkingFile as TexturePack).InjectTexture(texture.Name, openFileDialog.FileName);
                    LoadTexturePackAndSelect(workItem, texture.Name);
                    workItem.UnsavedChanges = true;
                }
            }
        }

        private void BtnModdingTracksTex1Insert_MouseClick(object sender, EventArgs e)
        {
            InsertTextures(WorkingItems.HiColorTextures);
        }

        private void BtnModdingTracksTex2Insert_MouseClick(object sender, EventArgs e)
        {
            InsertTextures(WorkingItems.LoColorTextures);
        }

        /// <summary>
        /// Any number of .iff files can be picked at once, and they go through the same import path
        /// as drag and drop.
        /// </summary>
        private void InsertTextures(WorkItem workItem)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "IFF textures (*.iff)|*.iff",
                Title = "Insert textures...",
                Multiselect = true
            };
            if ((bool)openFileDialog.ShowDialog())
            {
                var filePaths = openFileDialog.FileNames;
                int count = ImportMultipleTextures(filePaths, workItem);
                WorkspaceStatusUpdated?.Invoke(this,
                    new WorkspaceStatusUpdateEventArgs($"Inserted {count} textures."));
                App.DoEvents();
            }
        }

        /// <summary>
        /// Remove, Replace and Extract are enabled by any selection. The preview changes only for a
        /// single selection, so with several or none it keeps the last texture shown.
        /// </summary>
        private void LstModdingTrackTex1Textures_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;
            btnModdingTracksTex1Remove.IsEnabled = list.SelectedItems.Count > 0;
            btnModdingTracksTex1Replace.IsEnabled = list.SelectedItems.Count > 0;
            btnModdingTracksTex1Extract.IsEnabled = list.SelectedItems.Count > 0;
            if (list.SelectedItems.Count != 1)
                return;
            var item = list.SelectedItem as ListViewItem;
            var texture = item.Tag as IFF;
            LoadTextureWorkspace(texture, iffModdingTracksHiColorIFF);
        }

        /// <summary>
        /// Same rules as the hicolor handler, wired to the 256-color buttons and preview control.
        /// </summary>
        private void LstModdingTrackTex2Textures_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = sender as ListView;
            btnModdingTracksTex2Remove.IsEnabled = list.SelectedItems.Count > 0;
            btnModdingTracksTex2Replace.IsEnabled = list.SelectedItems.Count > 0;
            btnModdingTracksTex2Extract.IsEnabled = list.SelectedItems.Count > 0;
            if (list.SelectedItems.Count != 1)
                return;
            var item = list.SelectedItem as ListViewItem;
            var texture = item.Tag as IFF;
            LoadTextureWorkspace(texture, iffModdingTracksLoColorIFF);
        }

        /// <summary>
        /// Assigning Texture is all it takes to show a texture; the control does its own loading.
        /// </summary>
        private void LoadTextureWorkspace(IFF texture, ControlTextureFull textureControl)
        {
            textureControl.Texture = texture;
        }

        private void CloseTextureWorkspace(ControlTextureFull textureControl)
        {
            textureControl.CloseTexture();
        }

        /// <summary>
        /// Opens the picker with the cue's current colour. On accept only the cue's brush changes
        /// and the workspace is flagged unsaved; the Track's colours are not assigned in this
        /// handler.
        /// </summary>
        private void ModdingTrackSkyCue_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var cue = (TextBlock)sender;
            var brush = (SolidColorBrush)cue.Background;
            var dialog = new MotorColorPicker
            {
                Color = brush.Color,
                Owner = Application.Current.MainWindow
            };
            dialog.ShowDialog();
            if (dialog.Result == true)
            {
                cue.Background = new SolidColorBrush(dialog.ColorResult);
                SetWorkspaceUnsaved();
            }
        }

        /// <summary>
        /// Uses the full Track.FilePath, not the shortened label text.
        /// </summary>
        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            Shell.ExplorerSelectFile(Track.FilePath);
        }

        /// <summary>
        /// Setting SelectedItem to null clears the whole selection, which fires SelectionChanged
        /// and disables the Remove, Replace and Extract buttons.
        /// </summary>
        private void lstModdingTrackTextures_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            (sender as ListView).SelectedItem = null;
        }

        /// <summary>
        /// Stop, then Start, restarts the shared timer, so a second click within the interval
        /// pushes the save back by another 500 ms.
        /// </summary>
        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Elapsed += SaveTimerRawConfig_Elapsed;
            SaveTimer.Start();
            btnRawConfigSave.Label = "Saving...";
        }

        /// <summary>
        /// Runs on a timer thread. The handler detaches itself so the shared timer will not repeat
        /// this save when the other button starts it. The text box read, the save and the label
        /// reset all go through Dispatcher.Invoke because they touch UI elements.
        /// </summary>
        private void SaveTimerRawConfig_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Elapsed -= SaveTimerRawConfig_Elapsed;
            this.Dispatcher.Invoke(new Action(() =>
            {
                btnRawConfigSave.Label = "Save";
                // Copies the edited text into the Track before saving, so SaveRaw writes what the
                // user typed.
                Track.RawConfig = txtRawConfig.Text;
                Track.SaveRaw();
                SetWorkspaceSaved();
            }));
        }

        private void BtnRawConfigSaveUnencrypted_MouseClick(object sender, EventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Elapsed += SaveTimerRawConfigUnencrypted_Elapsed;
            SaveTimer.Start();
            btnRawConfigSaveUnencrypted.Label = "Saving...";
        }

        /// <summary>
        /// Same flow as the regular raw save, but it writes to the track's own FilePath with the
        /// Unencrypted output type.
        /// </summary>
        private void SaveTimerRawConfigUnencrypted_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Elapsed -= SaveTimerRawConfigUnencrypted_Elapsed;
            this.Dispatcher.Invoke(new Action(() =>
            {
                btnRawConfigSaveUnencrypted.Label = "Save Unencrypted";
                Track.RawConfig = txtRawConfig.Text;
                Track.SaveRaw(Track.FilePath, LibCalvevik.ConfigFile.OutputType.Unencrypted);
                SetWorkspaceSaved();
            }));
        }

        private void BtnTrackSave_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        private void BtnTrackChangePicture_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        private void BtnExtractMesh_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        /// <summary>
        /// A cancelled dialog changes nothing. A chosen TGA only replaces the three preview images,
        /// and the Track itself is not changed or marked unsaved before the not-implemented notice
        /// appears.
        /// </summary>
        private void imgModdingTracksSkybox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Title = "Select new skydome image",
                Multiselect = false,
                Filter = "TGA files (*.tga)|*.tga"
            };
            if (openFileDialog.ShowDialog() != true)
                return;
            var modSky = GenericBitmap.GetBitmapFromFile(openFileDialog.FileName);
            imgModdingTracksSkybox.Source = App.GetImageStream(modSky);
            imgModdingTracksSkyboxLeft.Source = imgModdingTracksSkybox.Source;
            imgModdingTracksSkyboxRight.Source = imgModdingTracksSkybox.Source;

            App.ShowNotImplementedYet();
        }
    }
}
