/*
 * Provides an editor panel for one Horn record. It shows a placeholder title until a record is
 * assigned through the Horn property. Any edit to the thirty rank text boxes or the sliders marks
 * the work unsaved, both in the shared WorkingItems.HighscoreTable.UnsavedChanges flag and in the
 * save button's label and colour. Saving takes one of two paths: the button and Ctrl+S start a 500
 * ms timer, while the public Save method writes at once through the same elapsed handler. That
 * handler writes the file, raises HighscoreTableChanged and sends the button update back to the UI
 * thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class HighScoreWorkspace : UserControl
    {
        /// <summary>
        /// Raised after every save by SaveTimer_Elapsed. When the timer triggers the save, it is
        /// raised on a timer thread rather than the UI thread, so subscribers that touch controls
        /// must marshal themselves.
        /// </summary>
        public event EventHandler HighscoreTableChanged;

        /// <summary>
        /// Delay in milliseconds, as System.Timers.Timer.Interval uses, between a save request and
        /// the actual write. Repeated requests within this window restart it, so they end in one
        /// write.
        /// </summary>
        private const int SAVE_TIMER_INTERVAL = 500;
        private const string SELECT_ITEM = "Select a highscore table";
        /// <summary>
        /// One timer per workspace, so an elapse runs only this workspace's handler.
        /// </summary>
        private System.Timers.Timer SaveTimer = new System.Timers.Timer();
        /// <summary>
        /// Backing field for Horn; null means nothing is selected and the workspace is hidden.
        /// </summary>
        private Horn horn;

        /// <summary>
        /// Application.Current is null in the designer, so controls and the timer are only set up
        /// at run time.
        /// </summary>
        public HighScoreWorkspace()
        {
            // if component not loaded in software design mode
            if (Application.Current != null)
            {
                InitializeComponent();
                SaveTimer.Elapsed += new System.Timers.ElapsedEventHandler(SaveTimer_Elapsed);
                // The timer only runs after TriggerUpSaveTimer starts it.
                SaveTimer.Stop();
                ShowSelectItem();
            }
        }
        public Horn Horn
        {
            get
            {
                return this.horn;
            }
            // Loading a record detaches the text-change handlers first, so filling the boxes does
            // not mark the workspace unsaved. Reattaching after each load keeps exactly one
            // subscription per box. Assigning null leaves the handlers detached.
            set
            {
                DisableFormValidationEvents();
                this.horn = value;
                if (this.horn == null)
                {
                    ShowSelectItem();
                }
                else
                {
                    // Builds the sample path by joining the sounds folder and the record's sample
                    // name with a backslash, for example Sounds\x.wav.
                    WorkingItems.Horn.WavPath = Game.SoundsFolder + "\\" + horn.SampleName;
                    wrkSpace.Visibility = Visibility.Visible;
                    ReflectToInterface();
                    ValidateForm();
                    EnableFormValidationEvents();

                    // A record with no file path has never been written to disk, so it opens as
                    // unsaved. One with a path opens as saved.
                    if (this.horn.FilePath != null)
                    {
                        SetWorkspaceSaved();
                    }
                    else
                    {
                        SetWorkspaceUnsaved();
                    }
                }
            }
        }
        private void ValidateForm()
        {
        }
        private void ShowSelectItem()
        {
            wrkSpace.Visibility = Visibility.Hidden;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }
        /// <summary>
        /// Wires all thirty boxes (ten ranks times player, car and time). It must be paired with
        /// DisableFormValidationEvents, because calling it twice without a detach would make each
        /// edit run its handler twice.
        /// </summary>
        private void EnableFormValidationEvents()
        {
            this.txtRank1Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank2Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank3Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank4Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank5Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank6Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank7Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank8Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank9Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank10Player.TextChanged += txtRankPlayer_TextChanged;
            this.txtRank1Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank2Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank3Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank4Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank5Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank6Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank7Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank8Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank9Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank10Car.TextChanged += txtRankCar_TextChanged;
            this.txtRank1Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank2Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank3Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank4Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank5Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank6Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank7Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank8Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank9Time.TextChanged += txtRankTime_TextChanged;
            this.txtRank10Time.TextChanged += txtRankTime_TextChanged;
        }
        /// <summary>
        /// Slider moves only flag unsaved changes; they don't start a save.
        /// </summary>
        private void SliHornPitchChange_ValueChanged(object sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }
        private void SliHHornVolumeChange_ValueChanged(object sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void DisableFormValidationEvents()
        {
            this.txtRank1Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank2Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank3Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank4Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank5Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank6Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank7Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank8Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank9Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank10Player.TextChanged -= txtRankPlayer_TextChanged;
            this.txtRank1Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank2Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank3Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank4Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank5Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank6Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank7Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank8Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank9Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank10Car.TextChanged -= txtRankCar_TextChanged;
            this.txtRank1Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank2Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank3Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank4Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank5Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank6Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank7Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank8Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank9Time.TextChanged -= txtRankTime_TextChanged;
            this.txtRank10Time.TextChanged -= txtRankTime_TextChanged;
        }

        /// <summary>
        /// The player, car and time handlers are attached only to TextBoxes, so the cast yields the
        /// edited box. Each paints that box with the valid-data background and flags unsaved
        /// changes.
        /// </summary>
        private void txtRankPlayer_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txtSender = sender as TextBox;
            bool valid = true;

            FormatTextBoxValidation(txtSender, valid);
            SetWorkspaceUnsaved();
        }
        private void txtRankCar_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txtSender = sender as TextBox;
            bool valid = true;

            FormatTextBoxValidation(txtSender, valid);
            SetWorkspaceUnsaved();
        }

        private void txtRankTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txtSender = sender as TextBox;
            bool valid = true;

            FormatTextBoxValidation(txtSender, valid);
            SetWorkspaceUnsaved();
        }
        /// <summary>
        /// Needs a non-null horn; the Horn setter calls it only in its non-null branch.
        /// </summary>
        private void ReflectToInterface()
        {
            txtWorkspaceTitle.Text = this.horn.Name;
        }
        private void ReflectToStructure()
        {
        }
        /// <summary>
        /// The flag lives on the shared WorkingItems object, so code outside this control sees the
        /// same unsaved state as the button.
        /// </summary>
        private void SetWorkspaceUnsaved()
        {
            WorkingItems.HighscoreTable.UnsavedChanges = true;
            btnSave.Label = "Save?";
            btnSave.Background = AppColors.ButtonChangesUnsaved;
        }
        private void SetWorkspaceSaved()
        {
            WorkingItems.HighscoreTable.UnsavedChanges = false;
            btnSave.Label = "Saved";
            btnSave.Background = AppColors.ButtonChangesSaved;
        }
        private void FormatTextBoxValidation(TextBox textBox, bool valid)
        {
            textBox.Background = valid ? AppColors.TextBoxValidDataBackground : AppColors.TextBoxInvalidDataBackground;
        }
        private bool IsValidForm()
        {
            bool valid = true;
            return valid;
        }
        /// <summary>
        /// Stopping before setting the interval and starting again resets a pending countdown. A
        /// second click within 500 ms therefore delays the write instead of adding another. The
        /// label reads "Saving..." until the elapsed handler sets it to "Saved".
        /// </summary>
        private void TriggerUpSaveTimer()
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Start();
            btnSave.Label = "Saving...";
        }
        /// <summary>
        /// System.Timers.Timer repeats by default, so stopping first prevents another save every
        /// 500 ms. This handler runs on a thread-pool thread when the timer fires, which is why the
        /// button update goes through Dispatcher.Invoke.
        /// </summary>
        private void SaveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SaveTimer.Stop();
            SaveFile();
            this.HighscoreTableChanged?.Invoke(this, System.EventArgs.Empty);

            this.Dispatcher.Invoke(
                new System.Action(
                    () =>
                    {
                        SetWorkspaceSaved();
                    }
                )
            );

            WorkingItems.HighscoreTable.UnsavedChanges = false; // overkill, but safe

        }
        /// <summary>
        /// A record without a file path gets a new auto-incremented .chf name in the horns folder.
        /// It is written unencrypted and added to Horns.Index, and only this branch adds it to the
        /// index. A record with a path is saved in place.
        /// </summary>
        private void SaveFile()
        {
            if(this.horn.FilePath == null)
            {
                string filename = App.GetAutoIncrementedFileName(Game.HornsFolder, horn.Name, ".chf");
                this.horn.Save(filename, ConfigFile.OutputType.Unencrypted);
                Horns.Index.Add(this.horn);
            }
            else
            {
                horn.Save();
            }
        }
        /// <summary>
        /// Synchronous save for callers: it skips the delay and runs the elapsed handler directly
        /// on the caller's thread. That also stops any pending timed save. From the UI thread,
        /// Dispatcher.Invoke runs the button update inline.
        /// </summary>
        public void Save()
        {
            if (IsValidForm())
            {
                ReflectToStructure();
                SaveTimer_Elapsed(this, null);
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("highscore table");
            }
        }

        /// <summary>
        /// Delayed save path: the write happens only when the timer elapses.
        /// </summary>
        private void btnSave_MouseClick(object sender, EventArgs e)
        {
            if (IsValidForm())
            {
                ReflectToStructure();
                TriggerUpSaveTimer();
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("highscore table");
            }
        }

        /// <summary>
        /// Ctrl+S with either Ctrl key acts like a button click. Marking the event handled stops it
        /// from routing further.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.S)
            {
                if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                {
                    btnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }
    }
}
