/*
 * Drives the movie-pack workspace: a ListView whose Tag holds the loaded MoviePack, and whose
 * items each carry one SMK clip in their Tag with a titled MovieListViewItem as content. Mouse,
 * key and button handlers lead to browse methods that show file dialogs and then call
 * LoadMoviePack, InsertClips, ReplaceClip, extraction or removal. Edits change both the pack's
 * Clips list and the ListView items, so the two stay matched by position, and then mark the
 * workspace unsaved; loading and saving mark it saved. Clip titles come from clipTitles by 1-based
 * clip number.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using LibCalvevik;
using PowerTool_WPF.Windows.HelperDialogs;

using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace PowerTool_WPF
{
    /// <summary>
    /// Methods related to the PowerTool user interface.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Extract, remove, play and replace all act on the selection, so their buttons are enabled
        /// only while at least one clip is selected; Insert and Save are enabled instead by
        /// LoadMoviePack.
        /// </summary>
        private void LstModdingPAKContents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ListView lstModdingPAKContents))
                return;

            bool hasSelection = lstModdingPAKContents.SelectedItems.Count > 0;
            this.btnModdingPAKExtract.IsEnabled = hasSelection;
            this.btnModdingPAKRemove.IsEnabled = hasSelection;
            this.btnModdingPAKPlay.IsEnabled = hasSelection;
            this.btnModdingPAKReplace.IsEnabled = hasSelection;
        }

        private void LstModdingPAKContents_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListView lstModdingPAKContents))
                return;

            // An empty list means no clips are shown, so a double-click there opens the pack
            // browser instead of trying to play.
            if (lstModdingPAKContents.Items.Count == 0)
            {
                this.BrowseForMoviePackToOpen();
                return;
            }

            if (lstModdingPAKContents.SelectedItems.Count > 0)
                this.PlaySelectedClips();
        }

        private void LstModdingPAKContents_KeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            if (e.Key == Key.Delete)
                this.RemoveSelectedClips();

            else if ((ctrl && e.Key == Key.E))
                this.BrowseToExtractSelectedClips();

            else if ((ctrl && e.Key ==Key.I) || e.Key == Key.Insert)
                this.BrowseForClipsToInsert();

            else if ((ctrl && e.Key == Key.O))
                this.BrowseForMoviePackToOpen();

            else
                if (e.Key == Key.Return)
                this.PlaySelectedClips();
        }

        private void ShowMoviePackWorkspace()
        {
            this.tabModding.IsSelected = true;
            this.tabModdingMovies.IsSelected = true;
        }

        private void BrowseForMoviePackToOpen()
        {
            OpenFileDialog openMoviePackDialog = new OpenFileDialog
                {
                    Title = "Open Movie Pack...",
                    Filter = "Calvevik Movie Packs (*.pak)|*.pak",
                    Multiselect = false
                };

            // Cancelling the dialog leaves the current pack and list untouched.
            if (openMoviePackDialog.ShowDialog() == true)
                this.LoadMoviePack(openMoviePackDialog.FileName);
        }

        private void BrowseForClipsToInsert()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Insert Clip(s)...",
                    Filter = "Smacker videos (*.smk)|*.smk",
                    Multiselect = true
                };

            // Every chosen file is inserted in the order the dialog returns them, each becoming a
            // new entry appended to the list view.
            if (openFileDialog.ShowDialog() == true)
            {
                string[] filesToInsert = openFileDialog.FileNames;
                this.InsertClips(filesToInsert);
            }
        }

        /// <summary>
        /// indexToReplace is the position shared by the pack's Clips list and the ListView items.
        /// </summary>
        private void BrowseForClipToReplace(int indexToReplace)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
                {
                    Title = "Replace With Clip...",
                    Filter = "Smacker videos (*.smk)|*.smk",
                    Multiselect = false
                };

            if (openFileDialog.ShowDialog() == true)
                this.ReplaceClip(indexToReplace, openFileDialog.FileName);
        }

        private void BrowseToSaveMoviePack()
        {
            SaveFileDialog saveMoviePackDialog = new SaveFileDialog
                {
                    Title = "Save Movie Pack As...",
                    Filter = "Calvevik Movie Packs (*.pak)|*.pak",
                    DefaultExt = "Calvevik Movie Packs (*.pak)|*.pak"
                };

            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            // The pack comes from the list's Tag, set by LoadMoviePack; the save writes that
            // in-memory pack, with any inserts, replacements and removals made since loading, to
            // the chosen path.
            MoviePack moviePack = (MoviePack)lstModdingPAKContents.Tag;

            if (saveMoviePackDialog.ShowDialog() == true)
            {
                moviePack.SaveAs(saveMoviePackDialog.FileName);
                this.SetMoviePackWorkspaceSaved();
            }
        }

        private void BrowseToExtractSelectedClips()
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            if (lstModdingPAKContents.SelectedItems.Count < 1)
                return;

            // Each selected clip gets its own save dialog, one after another; cancelling one skips
            // only that clip.
            foreach (ListViewItem Item in lstModdingPAKContents.SelectedItems)
            {
                SMK smk = (SMK)Item.Tag;
                MovieListViewItem content = (MovieListViewItem)Item.Content;
                BrowseToExtractClip(smk, content);
            }
        }

        private static void BrowseToExtractClip(SMK smk, MovieListViewItem content)
        {
               // The suggested file name drops spaces and turns colons, which Windows file names
               // cannot hold, into " - "; the title "Intro: Part 1" becomes "Intro:Part1" and then
               // "Intro - Part1".
               SaveFileDialog saveClipDialog = new SaveFileDialog
                {
                    Title = "Extract Clip...",
                    Filter = "Smacker videos (*.smk)|*.smk",
                    DefaultExt = "Smacker videos (*.smk)|*.smk",
                    FileName = content.Title.Replace(" ", "").Replace(":", " - ")
                };

            if (saveClipDialog.ShowDialog() == true)
                smk.WriteToFile(saveClipDialog.FileName);
        }

        private void PlaySelectedClips()
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            // Each clip is first written to its own temp file and then handed to the system's
            // default program for that file type.
            foreach (ListViewItem item in lstModdingPAKContents.SelectedItems)
                Shell.OpenWithDefault(this.ExtractClipToTemp(item));
        }

        private void LoadMoviePack(string fileName)
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            // Clearing first makes the list show only the new pack's clips.
            lstModdingPAKContents.Items.Clear();

            MoviePack moviePack = new MoviePack(fileName);

            // Tag is where the other methods in this workspace find the pack, so it must be set
            // before clips are listed or edited.
            lstModdingPAKContents.Tag = moviePack;

            WorkingItems.MoviePack.WorkingFile = moviePack.Path;
            WorkingItems.MoviePack.FileLoaded = true;

            // Clip numbers are 1-based: the first clip gets number 1 and so clipTitles[1], while
            // entry 0 serves as GetClipTitle's fallback.
            int index = 0;
            foreach (SMK smk in moviePack.Clips)
            {
                index++;
                this.InsertClipToUIList(smk, index);
            }

            this.lblModdingMoviesHeader.Text = "Clips in movie pack";

            this.btnModdingPAKInsert.IsEnabled = WorkingItems.MoviePack.FileLoaded;
            this.btnModdingPAKSave.IsEnabled = WorkingItems.MoviePack.FileLoaded;

            // A freshly loaded pack matches its file, so the workspace starts as saved.
            this.SetMoviePackWorkspaceSaved();
        }

        private void InsertClips(string[] filesToInsert)
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            // Before a pack is loaded there is nothing to insert into.
            if (!(lstModdingPAKContents.Tag is MoviePack moviePack))
                return;

            foreach (string fileName in filesToInsert)
            {
                // The pack's Clips.Count after the insert is passed as the clip number; with three
                // clips loaded, the new one is titled from clipTitles[4].
                SMK smk = moviePack.Insert(fileName);

                InsertClipToUIList(smk, moviePack.Clips.Count);

                this.SetMoviePackWorkspaceUnsaved();
            }
        }

        /// <summary>
        /// Builds the list entry for a clip and appends it; the SMK in Tag is what extraction,
        /// playing and removal read back.
        /// </summary>
        private void InsertClipToUIList(SMK smk, int index)
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            string clipTitle = this.GetClipTitle(index);
            MovieListViewItem movieListViewItemContent = new MovieListViewItem(smk, clipTitle);

            ListViewItem movieListViewItem =
                new ListViewItem
                {
                    Tag = smk,
                    Content = movieListViewItemContent,
                    Width = 256
                };

            lstModdingPAKContents.Items.Add(movieListViewItem);
        }

        private void ReplaceClip(int indexToRemove, string fileToInsert)
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            MoviePack moviePack = (MoviePack)lstModdingPAKContents.Tag;
            // The SMK is read from the new file before anything is removed, so if reading it
            // throws, pack and list are left as they were.
            SMK smk = new SMK(fileToInsert);

            // Removing and then inserting at the same index keeps the replacement in the old
            // clip's position in the pack.
            moviePack.Clips.RemoveAt(indexToRemove);
            moviePack.Clips.Insert(indexToRemove, smk);

            lstModdingPAKContents.Items.RemoveAt(indexToRemove);

            // The title number is index + 1 to match LoadMoviePack's 1-based numbering; replacing
            // the clip at position 0 gives it clipTitles[1].
            InsertClipToUIList(smk, indexToRemove + 1, indexToRemove);

            this.SetMoviePackWorkspaceUnsaved();
        }

        /// <summary>
        /// Works like the two-argument overload but inserts at insertIndex instead of appending, so
        /// the entry takes the replaced clip's place in the list.
        /// </summary>
        private void InsertClipToUIList(SMK smk, int index, int insertIndex)
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            string clipTitle = this.GetClipTitle(index);
            MovieListViewItem movieListViewItemContent = new MovieListViewItem(smk, clipTitle);

            ListViewItem movieListViewItem =
                new ListViewItem
                {
                    Tag = smk,
                    Content = movieListViewItemContent,
                    Width = 256
                };

            lstModdingPAKContents.Items.Insert(insertIndex, movieListViewItem);
        }

        /// <summary>
        /// Returns the title for a 1-based clip number, falling back to clipTitles[0] once the
        /// number reaches the array length; with ten titles, numbers 10 and up all get
        /// clipTitles[0].
        /// </summary>
        private string GetClipTitle(int index)
        {
            string clipTitle = this.clipTitles[0];

            if (this.clipTitles.Length > index)
                clipTitle = this.clipTitles[index];

            return clipTitle;
        }

        private void RemoveSelectedClips()
        {
            if (!(this.lstModdingPAKContents is ListView lstModdingPAKContents))
                return;

            if (lstModdingPAKContents.SelectedItems.Count < 1)
                return;

            // Nothing is removed unless the user answers Yes.
            var dlgResult = this.ConfirmClipDeletion();
            if (dlgResult.Result == MessageDialogResult.YES)
            {
                MoviePack moviePack = (MoviePack)lstModdingPAKContents.Tag;

                // Each pass removes the first selected item; the ListView then reports the next
                // selected index, and the loop ends when SelectedIndex becomes -1 after the last
                // selected item is gone.
                while (lstModdingPAKContents.SelectedIndex >= 0)
                {
                    ListViewItem Item = (ListViewItem)lstModdingPAKContents.Items[lstModdingPAKContents.SelectedIndex];
                    SMK smk = (SMK)Item.Tag;

                    // The clip is removed from the pack by reference, and the pack's Items count
                    // is decremented with each removal.
                    moviePack.Clips.Remove(smk);
                    moviePack.Items--;

                    lstModdingPAKContents.Items.RemoveAt(lstModdingPAKContents.SelectedIndex);

                    this.SetMoviePackWorkspaceUnsaved();
                }
            }
        }

        /// <summary>
        /// Shows the dialog modally, centred on this window, and returns it so the caller can read
        /// Result.
        /// </summary>
        private MotorMessageBox ConfirmClipDeletion()
        {
            MotorMessageBox result = new MotorMessageBox
                {
                    MessageTitle = "But it was a good clip...",
                    MessageHeading = "Really delete?",
                    Message = "Are you sure you want to delete the selected clip(s)?",
                    Buttons =  MessageBoxButtons.YesNo,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

            result.ShowDialog();

            return result;
        }

        private string ExtractClipToTemp(ListViewItem item)
        {
            // A fresh GUID name in the temp folder keeps clips played together, or played again,
            // from overwriting one another.
            string tempPath = Path.GetTempPath() + Guid.NewGuid() + ".smk";

            ((SMK)item.Tag).WriteToFile(tempPath);

            // Each temp clip path written here is recorded in App.TemporaryFiles.
            App.TemporaryFiles.Add(tempPath);

            return tempPath;
        }

        /// <summary>
        /// The flag in WorkingItems and the Save button's colour and label are changed together
        /// here and in SetMoviePackWorkspaceUnsaved, so the button shows whether the pack has
        /// unsaved edits.
        /// </summary>
        private void SetMoviePackWorkspaceSaved()
        {
            WorkingItems.MoviePack.UnsavedChanges = false;

            this.btnModdingPAKSave.Background = AppColors.ButtonChangesSaved;
            this.btnModdingPAKSave.Label = "Saved";
        }

        /// <summary>
        /// Called after each insert, replacement and removal.
        /// </summary>
        private void SetMoviePackWorkspaceUnsaved()
        {
            WorkingItems.MoviePack.UnsavedChanges = true;

            this.btnModdingPAKSave.Background = AppColors.ButtonChangesUnsaved;
            this.btnModdingPAKSave.Label = "Save?";
        }
    }
}
