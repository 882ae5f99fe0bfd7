/*
 * Drives the main window's texture-pack, material, league and backup tabs. Texture commands for
 * the hi- and lo-colour packs share helpers that take a WorkItem bundling the pack, its ListView
 * and an unsaved-changes flag; edits go through TexturePack.InjectTexture and
 * LoadTexturePackAndSelect then rebuilds the list. Materials and leagues follow one pattern: a
 * list selection calls WorkspaceShow*, which may ask to save, and either loads the workspace or
 * puts the old selection back. The workspace's change event then syncs the list with the index.
 * Backup copies the chosen data into a temp folder and zips it, and restore unpacks it back under
 * the game folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibCalvevik;
using Extensions;
using PowerTool_WPF.Windows.HelperDialogs;
using System.IO.Compression;

namespace PowerTool_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the texture behind the selection only when exactly one row is selected; a null
        /// list, no selection or several selected rows all give null.
        /// </summary>
        private static IFF GetSelectedIFFItem(ListView list)
        {
            if (list == null) return null;
            if (list.SelectedItems.Count != 1) return null;
            return (list.SelectedItem as ListViewItem).Tag as IFF;
        }

        /// <summary>
        /// Builds a newline-separated list of the selected texture names, with a newline after each
        /// one. For example, A.IFF and B.IFF selected gives "A.IFF\nB.IFF\n". No selection gives an
        /// empty string, and more than ten selected rows give a fixed message.
        /// </summary>
        private static string GetSelectedItemNames(ListView list)
        {
            string selectedNamesList = "";
            if (list.SelectedItems.Count > 10)
            {
                selectedNamesList = "Too many to display ;-)";
            }
            else
            {
                foreach (ListViewItem item in list.SelectedItems)
                {
                    IFF iff = item.Tag as IFF;
                    selectedNamesList += iff.Name + Environment.NewLine;
                }
            }

            return selectedNamesList;
        }

        private void LstModdingTrackTextures_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click previews the single selected texture; with zero or several rows
            // selected, nothing opens.
            IFF texture = GetSelectedIFFItem(sender as ListView);
            if (texture == null) return;
            OpenTextureForTemporaryView(texture);
        }

        private void OpenTextureForTemporaryView(IFF texture)
        {
            // The texture is written to a temp file that is recorded in App.TemporaryFiles. Only
            // the copy is opened, so the pack itself is not changed by viewing.
            var path = texture.ExtractToTemp();
            App.TemporaryFiles.Add(path);
            Shell.OpenWithDefault(path);
        }

        private void OpenTextureForTemporaryEdit(IFF texture, WorkItem workItem)
        {
            // The extracted temp file is recorded like a preview, but it is also watched, so
            // saving it in the external editor can feed it back into the pack.
            var path = texture.ExtractToTemp();
            App.TemporaryFiles.Add(path);
            // Open a FileSystemWatcher to allow monitoring external changes to the image
            FileSystemWatcher watcher = new FileSystemWatcher
            {
                Path = Path.GetTempPath(),
                Filter = Path.GetFileName(path),
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            // Watcher events arrive on a thread-pool thread, so the handlers, which show a dialog
            // owned by this window, are run on the UI thread. The edit goes back into workItem,
            // the pack the texture came from.
            watcher.Changed += (s, e) => Dispatcher.Invoke(new Action(() => TextureWatcher_Changed(workItem, e)));
            watcher.Renamed += (s, e) => Dispatcher.Invoke(new Action(() => TextureWatcher_Renamed(workItem, e)));
            watcher.EnableRaisingEvents = true;
            // Watchers are kept in TextureEditWatchers so they stay reachable after this method
            // returns and keep raising events.
            TextureEditWatchers.Add(watcher);
            Shell.OpenWithEditor(Properties.Settings.Default.TextureEditorPath, path);
        }

        /// <summary>
        /// Handles editors that save by renaming over the temp file. e.Name is the file's name
        /// after the rename, and the same name is used as the texture name when it is injected.
        /// </summary>
        private void TextureWatcher_Renamed(WorkItem workItem, RenamedEventArgs e)
        {
            var dialog = new MotorMessageBox()
            {
                MessageTitle = "Just one question...",
                MessageHeading = "Update texture?",
                Message = e.Name + " has been changed externally. Do you want to update it in the texture pack?",
                Buttons = MessageBoxButtons.YesNo,
                Owner = this
            };
            dialog.ShowDialog();
            // Any dialog result other than 1 leaves the pack unchanged, and the edited temp file
            // is ignored.
            if (dialog.Result != 1) return;

            ((TexturePack)workItem.WorkingFile).InjectTexture(e.Name, e.FullPath);
            // Already on the UI thread, so this Invoke runs the list rebuild at once.
            Dispatcher.Invoke(new Action(() =>
            {
                LoadTexturePackAndSelect(workItem, e.Name);
            }));
        }

        /// <summary>
        /// Re-injects the watched temp file under its file name once the user agrees, then rebuilds
        /// the list with that texture selected.
        /// </summary>
        private void TextureWatcher_Changed(WorkItem workItem, FileSystemEventArgs e)
        {
            var dialog = new MotorMessageBox()
            {
                MessageTitle = "Just one question...",
                MessageHeading = "Update texture?",
                Message = e.Name + " has been changed externally. Do you want to update it in the texture pack?",
                Buttons = MessageBoxButtons.YesNo,
                Owner = this
            };
            dialog.ShowDialog();
            if (dialog.Result != 1) return;

            ((TexturePack)workItem.WorkingFile).InjectTexture(e.Name, e.FullPath);
            Dispatcher.Invoke(new Action(() =>
            {
                LoadTexturePackAndSelect(workItem, e.Name);
            }));
        }

        private void BtnModdingTracksTex1RefreshMappings_MouseClick(object sender, EventArgs e)
        {
            // Deletes the stored remaps of the hi-colour pack. The pack is changed in memory, but
            // this handler does not set the unsaved flag.
            RefreshTextureRemaps(WorkingItems.HiColorTextures);

            lblStatusMessage.Content = "Cleaned old remaps for texture pack.";
        }

        private void BtnModdingTracksTex2RefreshMappings_MouseClick(object sender, EventArgs e)
        {
            RefreshTextureRemaps(WorkingItems.LoColorTextures);

            lblStatusMessage.Content = "Cleaned old remaps for texture pack.";
        }

        /// <summary>
        /// Both refresh buttons come here. The pack inside workItem.WorkingFile is cast to
        /// TexturePack, so it must already be loaded as one.
        /// </summary>
        private void RefreshTextureRemaps(WorkItem workItem)
        {
            var texturePack = (TexturePack)workItem.WorkingFile;
            texturePack.DeleteRemaps();
        }

        private void BtnModdingTracksTex1SaveChanges_MouseClick(object sender, EventArgs e)
        {
            var fileName = SaveTexturePack(WorkingItems.HiColorTextures);

            lblStatusMessage.Content = "Saved to " + fileName + ".";
        }

        private void BtnModdingTracksTex2SaveChanges_MouseClick(object sender, EventArgs e)
        {
            var fileName = SaveTexturePack(WorkingItems.LoColorTextures);

            lblStatusMessage.Content = "Saved to " + fileName + ".";
        }

        /// <summary>
        /// Saves the pack and clears the unsaved flag. It returns the path with every occurrence of
        /// Game.Folder removed, for the status bar; for example, Game.Folder "C:\Game" and FilePath
        /// "C:\Game\tex.pak" give "\tex.pak".
        /// </summary>
        private string SaveTexturePack(WorkItem workItem)
        {
            var texturePack = (TexturePack)workItem.WorkingFile;
            texturePack.Save();
            workItem.UnsavedChanges = false;
            return texturePack.FilePath.Replace(Game.Folder, "");
        }

        private void LstModdingTrackTex1Textures_Drop(object sender, DragEventArgs e)
        {
            // Drops that carry no files are ignored. Dropped paths go through the same import as
            // the Insert button.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
            WorkItem workItem = WorkingItems.HiColorTextures;
            var numImported = ImportMultipleTextures(filePaths, workItem);
            lblStatusMessage.Content = $"Inserted {numImported} textures.";
        }

        private void LstModdingTrackTex2Textures_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
            WorkItem workItem = WorkingItems.LoColorTextures;
            var numImported = ImportMultipleTextures(filePaths, workItem);
            lblStatusMessage.Content = $"Inserted {numImported} textures.";
        }

        /// <summary>
        /// Imports each dropped or chosen path that ends in .iff, in any letter case, and returns
        /// how many such paths were processed. That count includes textures the user declined to
        /// replace. For example, a.iff, b.png and C.IFF give 2, and lastFileName is "C.IFF".
        /// </summary>
        private int ImportMultipleTextures(string[] filePaths, WorkItem workItem)
        {
            var pack = (TexturePack)workItem.WorkingFile;
            int numImported = 0;
            bool anyImported = false;
            string lastFileName = "";
            foreach (string filePath in filePaths)
            {
                if (!filePath.ToLower().EndsWith(".iff")) continue;
                // ImportTexture runs for every file. anyImported turns true once any call injects
                // and then stays true.
                anyImported = ImportTexture(pack, filePath) | anyImported;
                // The last accepted file name is upper-cased and is later compared exactly with
                // the texture names in the rebuilt list to choose the row to select.
                lastFileName = new FileInfo(filePath).Name.ToUpper();
                numImported++;
            }

            // The list is rebuilt and the pack marked unsaved only if at least one texture was
            // actually injected; if every replace was declined, both are skipped.
            if (anyImported)
            {
                LoadTexturePackAndSelect(workItem, lastFileName);
                workItem.UnsavedChanges = true;
            }
            return numImported;
        }

        /// <summary>
        /// Clears and refills the pack's ListView from pack.Textures. The row whose texture name
        /// equals selectTextureName exactly is selected and scrolled into view; a null name selects
        /// nothing.
        /// </summary>
        private void LoadTexturePackAndSelect(WorkItem workItem, string selectTextureName=null)
        {
            ListView list = workItem.WorkingList;
            TexturePack pack = (TexturePack)workItem.WorkingFile;
            list.Items.Clear();
            // First pass: every row is added with its texture in Tag, so later code can get back
            // from a row to its IFF.
            foreach (KeyValuePair<string, IFF> texture in pack.Textures) {
                TextureListViewItem textureItem = new TextureListViewItem(texture.Value, true);
                ListViewItem listItem = new ListViewItem
                {
                    Content = textureItem,
                    Width = 96,
                    Tag = texture.Value,
                };
                list.Items.Add(listItem);
                if (selectTextureName != null && texture.Value.Name == selectTextureName)
                {
                    list.ScrollIntoView(listItem);
                    listItem.IsSelected = true;
                }
            }
            list.Refresh();

            // Second pass: images load only after all rows exist, one row at a time, with
            // list.Refresh called after each.
            foreach (ListViewItem listItem in list.Items)
            {
                TextureListViewItem textureItem = listItem.Content as TextureListViewItem;
                IFF texture = listItem.Tag as IFF;
                textureItem.LoadImage(texture);
                list.Refresh();
            }
        }

        /// <summary>
        /// Returns false only when a texture with the same name is already in the pack and the user
        /// does not confirm; otherwise the texture is injected, replacing any old one, and true is
        /// returned.
        /// </summary>
        private bool ImportTexture(TexturePack pack, string texturePath)
        {
            IFF texture = new IFF(texturePath);
            // The name comes from the IFF built from the file, so two files with the same texture
            // name collide even if they sit in different folders.
            if (pack.Contains(texture.Name))
            {
                var dialog = new MotorMessageBox()
                {
                    MessageTitle = "Just one question...",
                    MessageHeading = "Replace?",
                    Message = $"A texture with the name '{texture.Name}' already exists. Would you like to replace it?",
                    Buttons = MessageBoxButtons.YesNo,
                    Owner = this
                };
                dialog.ShowDialog();
                if (dialog.Result != 1) return false;
            }
            pack.InjectTexture(texture.Name, texture);
            return true;
        }

        private void BtnModdingTracksTex1Extract_MouseClick(object sender, EventArgs e)
        {
            ExtractSelectedTextures(WorkingItems.HiColorTextures);
        }

        private void BtnModdingTracksTex2Extract_MouseClick(object sender, EventArgs e)
        {
            ExtractSelectedTextures(WorkingItems.LoColorTextures);
        }

        /// <summary>
        /// One selected texture gets a normal save dialog. Several selected textures use the save
        /// dialog as a folder picker. With nothing selected, nothing happens.
        /// </summary>
        private void ExtractSelectedTextures(WorkItem workItem)
        {
            ListView list = workItem.WorkingList;
            if (list.SelectedItems.Count == 1)
            {
                IFF texture = ((ListViewItem)list.SelectedItem).Tag as IFF;
                var dialog = new Microsoft.Win32.SaveFileDialog()
                {
                    FileName = texture.Name,
                    Filter = "IFF textures (*.iff)|*.iff"
                };
                var result = dialog.ShowDialog();
                if (result == true)
                    texture.ExtractTo(dialog.FileName);
            }
            else if (list.SelectedItems.Count > 1)
            {
                // CheckFileExists and ValidateNames are off so the placeholder name "Multiple
                // Files" can be accepted; only the folder of the chosen path is used.
                var dialog = new Microsoft.Win32.SaveFileDialog()
                {
                    FileName = "Multiple Files",
                    Filter = "IFF textures (*.iff)|*.iff",
                    CheckPathExists = true,
                    CheckFileExists = false,
                    ValidateNames = false
                };
                var result = dialog.ShowDialog();
                if (result == true)
                {
                    string folderPath = Directory.GetParent(dialog.FileName).FullName;
                    foreach (ListViewItem selectedItem in list.SelectedItems)
                    {
                        IFF texture = selectedItem.Tag as IFF;
                        // Each texture is written under its own name in the chosen folder, so the
                        // placeholder file name never appears on disk.
                        string filename = folderPath + "\\" + texture.Name;
                        texture.ExtractTo(filename);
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
        /// Replaces the one selected texture with a file the user picks. Several selected rows only
        /// show the not-implemented message, and no selection does nothing.
        /// </summary>
        private void ReplaceTextures(WorkItem workItem)
        {
            var list = workItem.WorkingList;
            if (list.SelectedItems.Count > 1)
            {
                App.ShowNotImplementedYet();
                return;
            }
            else if (list.SelectedItems.Count == 1)
            {

                IFF texture = ((ListViewItem)list.SelectedItem).Tag as IFF;
                var dialog = new Microsoft.Win32.OpenFileDialog()
                {
                    Filter = "IFF textures (*.iff)|*.iff",
                    Title = "Replace texture " + texture.Name + "...",
                    Multiselect = false
                };
                var result = dialog.ShowDialog();
                // The picked file is injected under the selected texture's existing name, whatever
                // the file is called, so the texture's entry in the pack keeps its name. The list
                // is then rebuilt with that texture reselected.
                if (result == true)
                {
                    ((TexturePack)workItem.WorkingFile).InjectTexture(texture.Name, dialog.FileName);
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
        /// Lets the user pick several IFF files and routes them through ImportMultipleTextures, the
        /// same path as a drop; cancelling the dialog changes nothing.
        /// </summary>
        private void InsertTextures(WorkItem workItem)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "IFF textures (*.iff)|*.iff",
                Title = "Insert textures...",
                Multiselect = true
            };
            var result = dialog.ShowDialog();
            if (result == true)
            {
                string[] filePaths = dialog.FileNames;
                int numImported = ImportMultipleTextures(filePaths, workItem);
                lblStatusMessage.Content = $"Inserted {numImported} textures.";
            }
        }

        private void LstModdingTrackTex1Textures_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = (sender as ListView);
            // The preview pane changes only for a single selection; a multi-selection keeps
            // showing the texture that was shown before.
            if (list.SelectedItems.Count != 1) return;
            IFF texture = (list.SelectedItem as ListViewItem).Tag as IFF;
            LoadTextureWorkspace(texture, iffModdingTracksHiColorIFF);
        }

        private void LstModdingTrackTex2Textures_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = (sender as ListView);
            if (list.SelectedItems.Count != 1) return;
            IFF texture = (list.SelectedItem as ListViewItem).Tag as IFF;
            LoadTextureWorkspace(texture, iffModdingTracksLoColorIFF);
        }

        /// <summary>
        /// Setting Texture on the full-size control is what shows the texture;
        /// CloseTextureWorkspace clears it through CloseTexture.
        /// </summary>
        private void LoadTextureWorkspace(IFF texture, ControlTextureFull textureControl)
        {
            textureControl.Texture = texture;
        }

        private void CloseTextureWorkspace(ControlTextureFull textureControl)
        {
            textureControl.CloseTexture();
        }

        /* 
         * Materials
         */
        private void ShowMaterialsWorkspace()
        {
            // The outer tab is selected before the materials sub-tab inside it.
            tabProfiles.IsSelected = true;
            tabModdingMaterials.IsSelected = true;
        }

        /* for each Material in Material.Index, add a new ListViewItem that references it to the XAML object */
        public void PopulateMaterialList()
        {
            ListView list = LstMaterials;
            if (list == null) return;
            list.Items.Clear();
            // Materials.Index is keyed by material name, and DeleteMaterial removes entries by
            // that key. Each row keeps its Material in Tag for the selection handlers.
            foreach (var entry in Materials.Index)
            {
                Material material = entry.Value;
                ListViewItem listItem = new ListViewItem()
                {
                    Content = material.MaterialName,
                    Tag = material
                };
                list.Items.Add(listItem);
            }
        }

        /* store the selected material in the workspace */
        private void WorkspaceShowMaterial(Material material, object previouslySelectedItem = null)
        {
            // App.AskToSaveUnsavedChangesBefore returns -1 to cancel, 1 to save the current
            // workspace first, and any other value to drop the changes. Only -1 stops the switch.
            bool ok = true;
            if (WorkingItems.Material.UnsavedChanges)
            {
                int save = App.AskToSaveUnsavedChangesBefore("moving on to a different material").Result;
                if (save == -1) ok = false;
                else if (save == 1)
                {
                    var materialWorkspace = (MaterialWorkspace)WorkingItems.Material.Workspace;
                    materialWorkspace.Save();
                }
            }

            if (ok)
            {
                workspaceMaterial.Material = material;
                WorkingItems.Material.WorkingFile = material;
                WorkingItems.Material.Workspace = workspaceMaterial;
                // While the lists are being populated, the workspace is filled but its change
                // event is not hooked. Otherwise the handler is hooked and then called once at
                // once so the list matches the index right away.
                if (!IsPopulating)
                {
                    workspaceMaterial.MaterialChanged += WorkspaceMaterial_MaterialChanged;
                    WorkspaceMaterial_MaterialChanged(this, null);
                }
            }
            else
            {
                // On cancel, the list is put back to the row that was selected before, so the list
                // and the workspace keep showing the same material.
                CancelMaterialListViewSelectionChange(previouslySelectedItem);
            }
        }

        private void CancelMaterialListViewSelectionChange(object previouslySelectedItem)
        {
            ListView list = LstMaterials;
            // SelectionChanged is unhooked while the old selection is restored. Otherwise the
            // restore would re-enter LstMaterials_SelectionChanged and ask to save again.
            list.SelectionChanged -= LstMaterials_SelectionChanged;
            if (previouslySelectedItem == null) list.UnselectAll();
            else list.SelectedItem = previouslySelectedItem;
            list.SelectionChanged += LstMaterials_SelectionChanged;
        }

        /* populate the visible ListView with changes to the materials */
        private void WorkspaceMaterial_MaterialChanged(object sender, EventArgs e)
        {
            // Runs through the Dispatcher, so the event may be raised from any thread. It adds a
            // row for each indexed material that has no row yet and highlights the workspace's
            // material; rows are never removed here.
            this.Dispatcher.Invoke(new Action(() =>
            {
                ListView list = LstMaterials;
                foreach (var entry in Materials.Index)
                {
                    Material material = entry.Value;
                    bool exists = false;
                    foreach (ListViewItem listItem in list.Items)
                    {
                        Material linkedMaterial = listItem.Tag as Material;
                        if (linkedMaterial == material)
                        {
                            exists = true;
                            if (workspaceMaterial.Material == linkedMaterial && !listItem.IsSelected)
                            {
                                // Setting IsSelected raises SelectionChanged, which would ask to
                                // save if the flag were set. The flag is cleared just for the
                                // selection and then put back, so the highlight moves without a
                                // prompt and without losing the unsaved state.
                                bool unsavedChanges = WorkingItems.Material.UnsavedChanges;
                                WorkingItems.Material.UnsavedChanges = false;
                                listItem.IsSelected = true;
                                WorkingItems.Material.UnsavedChanges = unsavedChanges;
                            }
                        }
                    }
                    // Rows are matched by reference to the Material object, so a new index entry
                    // gets a row even if another row shows the same name.
                    if (!exists)
                    {
                        ListViewItem listItem = new ListViewItem()
                        {
                            Content = material.MaterialName,
                            Tag = material
                        };
                        list.Items.Add(listItem);
                    }
                }
            }));
        }

        private void BtnMaterialNew_MouseClick(object sender, EventArgs e)
        { CreateNewMaterial(); }

        private void BtnMaterialDelete_MouseClick(object sender, EventArgs e)
        { DeleteMaterial(); }

        private void BtnMaterialDuplicate_MouseClick(object sender, EventArgs e)
        { DuplicateMaterial(); }

        private void LstMaterials_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = LstMaterials;
            if (list == null) return;
            BtnMaterialDelete.IsEnabled = (list.SelectedItems.Count == 1);
            BtnMaterialDuplicate.IsEnabled = (list.SelectedItems.Count == 1);

            // An empty or multiple selection clears the workspace through
            // WorkspaceShowMaterial(null), which can still ask to save first. Delete and Duplicate
            // are enabled only for exactly one selected row.
            if (list.SelectedItems.Count != 1)
            {
                WorkspaceShowMaterial(null);
                return;
            }

            var listItem = list.SelectedItem as System.Windows.Controls.ListViewItem;
            // RemovedItems[0] is the row that was selected before; it is passed on so a cancelled
            // switch can restore it.
            object prevSelectedListItem = (e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null);
            var material = listItem.Tag as Material;
            WorkspaceShowMaterial(material, prevSelectedListItem);
        }

        private void CreateNewMaterial()
        {
            var list = LstMaterials;
            if (list == null) return;
            list.UnselectAll();
        }

        private void DuplicateMaterial()
        {
            var list = lstProfiles;
            if (list == null) return;
            if (list.SelectedItems.Count != 1) return;
            ListViewItem item = (ListViewItem)list.SelectedItem;
            if (item == null) return;
            if (!(item.Tag is Material)) return;
            
            list.UnselectAll();
        }

        private void DeleteMaterial()
        {
            var list = LstMaterials;
            if (list == null) return;
            if (list.SelectedItems.Count != 1) return;
            ListViewItem listItem = (ListViewItem)list.SelectedItem;
            if (listItem == null) return;
            Material material = listItem.Tag as Material;
            if (material == null) return;
            string materialName = material.MaterialName;
            // A dialog result other than 1 cancels the delete, and nothing is changed.
            var deleteDialogResult = ConfirmMaterialDeletion(materialName);
            if (deleteDialogResult.Result != 1) return;
            // The entry is removed from the index by name before its row, then the workspace is
            // cleared, and App.Materials.Save writes the smaller index.
            Materials.Index.Remove(materialName);
            // The deleted material's unsaved changes go with it, so removing its row does not ask
            // to save it.
            WorkingItems.Material.UnsavedChanges = false;
            list.Items.Remove(listItem);
            workspaceMaterial.Material = null;
            App.Materials.Save();
        }

        /// <summary>
        /// Shows a modal Yes/No box centred on this window and returns the closed dialog, so the
        /// caller can read Result.
        /// </summary>
        private MotorMessageBox ConfirmMaterialDeletion(string materialName)
        {
            var dialog = new MotorMessageBox()
            {
                MessageTitle = "But it was a good material...",
                MessageHeading = "Really delete?",
                Message = $"Are you sure you want to delete the material '{materialName}'? If you want to use it later, you will have to re-create it!",
                Buttons = MessageBoxButtons.YesNo,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.ShowDialog();
            return dialog;
        }

        /* 
         * Leagues
         */
        private void ShowLeaguesWorkspace()
        {
            // The outer tab is selected before the leagues sub-tab inside it.
            tabProfiles.IsSelected = true;
            tabLeagues.IsSelected = true;
        }

        /* for each League in League.Index, add a new ListViewItem that references it to the XAML object */
        public void PopulateLeagueList()
        {
            ListView list = LstModdingLeagues;
            if (list == null) return;
            list.Items.Clear();
            // Leagues.Index holds League objects directly, and each row keeps its league in Tag
            // for the selection and delete handlers.
            foreach (League league in Leagues.Index)
            {
                ListViewItem listItem = new ListViewItem()
                {
                    Content = league.LeagueName,
                    Tag = league
                };
                list.Items.Add(listItem);
            }
        }

        /* store the selected league in the workspace */

        private void WorkspaceShowLeague(League league, object previouslySelectedItem = null)
        {
            // Same save-or-cancel flow as materials: -1 cancels and restores the old selection, 1
            // saves the current league workspace first, and any other value drops the changes.
            bool ok = true;
            if (WorkingItems.League.UnsavedChanges)
            {
                int save = App.AskToSaveUnsavedChangesBefore("moving on to a different league").Result;
                if (save == -1) ok = false;
                else if (save == 1)
                {
                    var leagueWorkspace = (LeagueWorkspace)WorkingItems.League.Workspace;
                    leagueWorkspace.Save();
                }
            }

            if (ok)
            {
                workspaceLeague.League = league;
                WorkingItems.League.WorkingFile = league;
                WorkingItems.League.Workspace = workspaceLeague;
                if (!IsPopulating)
                {
                    workspaceLeague.LeagueChanged += WorkspaceLeague_LeagueChanged;
                    WorkspaceLeague_LeagueChanged(this, null);
                }
            }
            else
            {
                CancelLeagueListViewSelectionChange(previouslySelectedItem);
            }
        }

        /// <summary>
        /// The handler is unhooked while the old selection is restored, so the restore does not
        /// start another save prompt.
        /// </summary>
        private void CancelLeagueListViewSelectionChange(object previouslySelectedItem)
        {
            ListView list = LstModdingLeagues;
            list.SelectionChanged -= LstModdingLeagues_SelectionChanged;
            if (previouslySelectedItem == null) list.UnselectAll();
            else list.SelectedItem = previouslySelectedItem;
            list.SelectionChanged += LstModdingLeagues_SelectionChanged;
        }

        /* populate the visible ListView with changes to the leagues */
        private void WorkspaceLeague_LeagueChanged(object sender, EventArgs e)
        {
            // Adds a row for any league in the index that has no row yet and highlights the active
            // one. A league that has not been added to the index gets no row.
            this.Dispatcher.Invoke(new Action(() =>
            {
                var list = LstModdingLeagues;
                foreach (League league in Leagues.Index)
                {
                    bool exists = false;
                    foreach (ListViewItem listItem in list.Items)
                    {
                        League linkedLeague = listItem.Tag as League;
                        if (linkedLeague == league)
                        {
                            exists = true;
                            // Check if this is the active league:
                            // If so, trigger that it is selected so the highlighting is right
                            if (workspaceLeague.League == linkedLeague && !listItem.IsSelected)
                            {
                                bool unsavedChanges = WorkingItems.League.UnsavedChanges;
                                WorkingItems.League.UnsavedChanges = false;
                                listItem.IsSelected = true;
                                WorkingItems.League.UnsavedChanges = unsavedChanges;
                            }
                        }
                    }
                    // if the league is not already in the list, add a new ListViewItem
                    if (!exists)
                    {
                        ListViewItem listItem = new ListViewItem()
                        {
                            Content = league.LeagueName,
                            Tag = league
                        };
                        list.Items.Add(listItem);
                    }
                }
            }));
        }

        private void BtnNewLeague_MouseClick(object sender, EventArgs e)
        { CreateNewLeague(); }

        private void BtnDeleteLeague_MouseClick(object sender, EventArgs e)
        { DeleteLeague(); }

        private void BtnDuplicateLeague_MouseClick(object sender, EventArgs e)
        { DuplicateLeague(); }

        /// <summary>
        /// Mirrors the material handler: Delete and Duplicate are enabled only for exactly one
        /// selected row, and any other count clears the workspace.
        /// </summary>
        private void LstModdingLeagues_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = LstModdingLeagues;
            if (list == null) return;
            BtnDeleteLeague.IsEnabled = (list.SelectedItems.Count == 1);
            BtnDuplicateLeague.IsEnabled = (list.SelectedItems.Count == 1);

            if (list.SelectedItems.Count != 1)
            {
                WorkspaceShowLeague(null);
                return;
            }

            var listItem = list.SelectedItem as System.Windows.Controls.ListViewItem;
            object prevSelectedListItem = (e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null);
            var league = listItem.Tag as League;
            WorkspaceShowLeague(league, prevSelectedListItem);
        }

        private void CreateNewLeague()
        {
            var list = LstModdingLeagues;
            if (list == null) return;
            // UnselectAll raises SelectionChanged, which calls WorkspaceShowLeague(null) and may
            // ask to save, before the new league is shown.
            list.UnselectAll();
            // The new league goes only into the workspace; this method does not add it to
            // Leagues.Index, so the list gains a row only once the index holds it.
            League newLeague = League.FromScratch();
            WorkspaceShowLeague(newLeague);
        }

        private void DuplicateLeague()
        {
            var list = LstModdingLeagues;
            if (list == null) return;
            if (list.SelectedItems.Count != 1) return;
            ListViewItem item = (ListViewItem)list.SelectedItem;
            if (item == null) return;
            League originalLeague = item.Tag as League;
            if (originalLeague == null) return;
            list.UnselectAll();
            // The copy goes into the workspace the same way as a new league, after the original's
            // row is unselected.
            League newLeague = League.CopyOf(originalLeague);
            WorkspaceShowLeague(newLeague);
        }

        private void DeleteLeague()
        {
            var list = LstModdingLeagues;
            if (list == null) return;
            if (list.SelectedItems.Count != 1) return;
            ListViewItem listItem = (ListViewItem)list.SelectedItem;
            if (listItem == null) return;
            League league = listItem.Tag as League;
            if (league == null) return;
            string leagueName = league.LeagueName;
            var deleteDialogResult = ConfirmLeagueDeletion(leagueName);
            if (deleteDialogResult.Result != 1) return;
            // The file goes first; if its delete throws, the league stays in the index and the
            // list.
            File.Delete(league.FilePath);
            // League files are deleted one by one, so no index save follows; removing the league
            // from the in-memory list keeps the index in line with the disk.
            Leagues.Index.Remove(league);
            // The deleted league's unsaved changes go with it, so removing its row does not ask
            // to save it.
            WorkingItems.League.UnsavedChanges = false;
            list.Items.Remove(listItem);
            workspaceLeague.League = null;
        }

        /// <summary>
        /// Same modal confirmation as for materials; the caller treats Result 1 as yes.
        /// </summary>
        private MotorMessageBox ConfirmLeagueDeletion(string leagueName)
        {
            var dialog = new MotorMessageBox()
            {
                MessageTitle = "But it was a good league...",
                MessageHeading = "Really delete?",
                Message = $"Are you sure you want to delete the league '{leagueName}'? If you want to use it later, you will have to re-create it!",
                Buttons = MessageBoxButtons.YesNo,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            dialog.ShowDialog();
            return dialog;
        }

        /* 
         * Create and restore from backup archives
         */
        private void BtnBackup_MouseClick(object sender, EventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog()
            {
                Title = "Create Backup File...",
                Filter = "Calvevik Backups (*.mhbak)|*.mhbak"
            };
            var result = dialog.ShowDialog();
            // Only an explicit false from the dialog stops the backup here.
            if (result == false) return;

            BackupToZip(dialog.FileName);
        }

        private void BtnRestore_MouseClick(object sender, EventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog()
            {
                Title = "Restore from Backup...",
                Multiselect = false,
                Filter = "Calvevik Backups (*.mhbak)|*.mhbak"
            };
            if (dialog.ShowDialog() != true) return;

            RestoreBackupFromZip(dialog.FileName);
        }

        private void RestoreBackupFromZip(string backupFilePath)
        {
            // Score and ghost watching are stopped before files are overwritten. This method does
            // not start them again; it reloads everything through LoadData afterwards.
            HiScores.StopWatching();
            Ghosts.StopWatching();

            // An empty game folder falls back to the current directory. A trailing separator is
            // added so the prefix check below matches whole folders: "C:\Game\" does not match
            // "C:\GameOld\x", but "C:\Game" would.
            string baseFolder = Path.GetFullPath(string.IsNullOrEmpty(Game.Folder) ? "." : Game.Folder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFolder += Path.DirectorySeparatorChar;

            int failed = 0;
            using (var zip = ZipFile.OpenRead(backupFilePath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // A failing entry (locked file, bad name) is counted and skipped so the rest
                    // of the archive still restores; the count is reported once it is done.
                    try
                    {
                        // Each entry is resolved against the base folder, so an entry such as
                        // "..\x.dat" ends up outside it and is skipped by the next check.
                        string targetPath = Path.GetFullPath(Path.Combine(baseFolder, entry.FullName));
                        // The prefix test ignores case, since paths on Windows do; only entries
                        // inside the game folder are written.
                        if (!targetPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase)) continue;
                        // ExtractToFile makes no folders, so the entry's folder is created first; a
                        // folder entry has no name and needs nothing more.
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                        if (entry.Name.Length == 0) continue;
                        entry.ExtractToFile(targetPath, true);
                    }
                    catch (Exception) { failed++; }
                }
            }

            // Data is reloaded even if some entries failed, and the failure count is shown only
            // when it is above zero.
            LoadData();
            if (failed > 0) SetStatusMessage($"Restore incomplete: {failed} file(s) from the backup could not be written.");
        }

        /// <summary>
        /// Creates a temp folder whose name includes a fresh GUID, fills it with the sections whose
        /// switches read "on" in any letter case, zips its contents and then deletes it.
        /// </summary>
        private void BackupToZip(string saveFilePath)
        {
            string guid = Guid.NewGuid().ToString();
            string tempFolder = Path.GetTempPath() + "\\mhpowertool_" + guid;
            Directory.CreateDirectory(tempFolder);

            if (sliBackupProfiles.StringValue.EqualsNoCase("on")) BackupProfilesAndControllerSetups(tempFolder);
            if (sliBackupHighscores.StringValue.EqualsNoCase("on")) BackupHighscores(tempFolder);
            if (sliBackupGhosts.StringValue.EqualsNoCase("on")) BackupGhosts(tempFolder);
            if (sliBackupServerBookmarks.StringValue.EqualsNoCase("on")) BackupServerBookmarks(tempFolder);

            // CreateFromDirectory throws if saveFilePath already exists. The save dialog's
            // overwrite prompt does not remove the old file, so a file the user chose to
            // overwrite is deleted here first.
            File.Delete(saveFilePath);
            // Entries are stored relative to the temp folder, which is the same layout the restore
            // extracts relative to the game folder.
            ZipFile.CreateFromDirectory(tempFolder, saveFilePath);

            // The temp copy is removed only after the archive is written; the file browser then
            // shows the new archive selected.
            Directory.Delete(tempFolder, true);
            Shell.ExplorerSelectFile(saveFilePath);
        }

        /// <summary>
        /// Copies the .npc files from every distinct address-book folder used by any profile. Each
        /// file keeps its relative folder, so a restore puts it back in the same place under the
        /// game folder.
        /// </summary>
        private static void BackupServerBookmarks(string tempFolder)
        {
            List<string> bookmarkFolders = new List<string>();
            foreach (Profile profile in Profiles.Index)
            {
                // Profiles that share an address book give that folder once; for example, two
                // profiles both using "players\a" copy it a single time. That matters because
                // File.Copy without overwrite throws if the target already exists.
                if (!bookmarkFolders.Contains(profile.AddressBookPath))
                    bookmarkFolders.Add(profile.AddressBookPath);
            }

            foreach (string folder in bookmarkFolders)
            {
                // CreateDirectory also makes any missing parent folders, so nested address-book
                // paths work inside the temp folder.
                DirectoryInfo folderInTemp = Directory.CreateDirectory(tempFolder + "\\" + folder);
                var bookmarkFilePaths = Directory.EnumerateFiles(Game.Folder + "\\" + folder, "*.npc");
                foreach (string bookmarkFilePath in bookmarkFilePaths)
                {
                    string bookmarkFilename = Path.GetFileName(bookmarkFilePath);
                    File.Copy(bookmarkFilePath, folderInTemp.FullName + "\\" + bookmarkFilename);
                }
            }
        }
    }
}
