/*
 * Edits one league at a time. Assigning League copies its values into the properties, standings
 * and raw-config views; the user edits them; and saves write the league file from either the typed
 * fields or the raw config text. Button clicks and Ctrl+S go through a one-shot 500 ms
 * System.Timers.Timer, so those saves run on a thread-pool thread and reach the controls through
 * Dispatcher.Invoke. The name box's TextChanged handler is detached while the form is filled from
 * code, so loading does not count as an edit. Saved or unsaved state shows on the save buttons and
 * is mirrored in WorkingItems.League.UnsavedChanges, and LeagueChanged is raised after each save.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Input = System.Windows.Input;

using Extensions;
using LibCalvevik;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for LeagueWorkspace.xaml
    /// </summary>
    public partial class LeagueWorkspace : UserControl
    {
        /// <summary>
        /// Which save the timer performs when it fires. Only the latest request is kept, so a
        /// raw-config click followed within the interval by a properties click saves only the
        /// properties.
        /// </summary>
        private enum SaveKind { Properties, RawConfig, RawConfigUnencrypted }
        private SaveKind pendingSave = SaveKind.Properties;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread, which is
        /// why the save paths reach the controls through Dispatcher.Invoke.
        /// </summary>
        private readonly Timer SaveTimer = new Timer();
        private const int SAVE_TIMER_INTERVAL = 500; // ms
        public event EventHandler LeagueChanged;
        private const string SELECT_ITEM = "Select a league";

        private League league;

        public LeagueWorkspace()
        {
            // Without a running WPF Application no controls are created and the timer is never
            // wired, so the control stays empty.
            if (Application.Current != null)
            {
                InitializeComponent();

                // One-shot: each Start fires Elapsed once, and TriggerSaveTimer restarts it to
                // debounce repeated requests.
                SaveTimer.AutoReset = false;
                SaveTimer.Elapsed += SaveTimer_Elapsed;
                SaveTimer.Stop();

                tabRawConfig.Visibility = Visibility.Collapsed; // Hide by default
                
                // Until a league is assigned, only the placeholder title is shown.
                ShowSelectItem();
            }
        }

        public League League
        {
            get
            {
                return league;
            }
            set
            {
                // A properties save still waiting on the timer is written first, to the league it
                // was asked for.
                if (SaveTimer.Enabled && pendingSave == SaveKind.Properties)
                {
                    SaveTimer.Stop();
                    SaveFile();
                }

                // Detached before the controls are filled so that setting txtLeagueName.Text below
                // does not run txtLeagueName_TextChanged and mark the league unsaved; removing a
                // handler that is not attached does nothing.
                DisableFormValidationEvents();
                
                league = value;
                
                if (league == null)
                {
                    // Assigning null returns with the validation handler still detached; the next
                    // non-null league reattaches it.
                    ShowSelectItem();
                    return;
                }

                txtRawConfig.Text = league.RawConfig;

                // Shows the path relative to the game folder, so Game.Folder + "\Leagues\a.lgf"
                // becomes "Leagues\a.lgf"; a league without a file shows an empty label.
                this.btnFilename.Label = league.FilePath == null ? "" : league.FilePath.Replace(Game.Folder + "\\", "");

                wrkSpace.Visibility = Visibility.Visible;
                
                ReflectToInterface();
                
                ValidateForm();

                // Reattached only after ReflectToInterface and ValidateForm, so from here on only
                // real typing is validated and marks the workspace unsaved.
                EnableFormValidationEvents();

                // If filename isn't null, it must have been opened from a file
                if (league.FilePath != null)
                    SetWorkspaceSaved();
                else
                    SetWorkspaceUnsaved();
            }
        }

        /// <summary>
        /// Colours the name box without touching save state, which suits use right after the form
        /// is filled from code.
        /// </summary>
        private void ValidateForm()
        {
            FormatTextBoxValidation(txtLeagueName, IsValidLeagueName(txtLeagueName.Text));
        }

        #region Display handling

        private void ShowSelectItem()
        {
            wrkSpace.Visibility = Visibility.Collapsed;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }
        
        private void EnableFormValidationEvents()
        {
            this.txtLeagueName.TextChanged += txtLeagueName_TextChanged;
        }

        private void DisableFormValidationEvents()
        {
            this.txtLeagueName.TextChanged -= txtLeagueName_TextChanged;
        }

        /// <summary>
        /// Copies the league values into the text boxes and rebuilds the standings list from
        /// scratch, one row 35 units high per LeaguePlayer with the player kept in Tag; callers
        /// detach the name handler first.
        /// </summary>
        private void ReflectToInterface()
        {
            txtWorkspaceTitle.Text = league.LeagueName;
            txtLeagueName.Text = league.LeagueName;
            txtCreateDate.Text = league.CreateDate;
            txtRaceNumber.Text = league.RaceNumber.ToString();
            txtRacesDone.Text = league.RacesDone.ToString();
            txtLapsDone.Text = league.LapsDone.ToString();

            LstStandings.Items.Clear();
            foreach (LibCalvevik.LeaguePlayer leaguePlayer in league.LeaguePlayers)
            {
                LeagueStandingListViewItem item = new LeagueStandingListViewItem(leaguePlayer);
                ListViewItem listItem = new ListViewItem();
                listItem.Content = item;
                listItem.Tag = leaguePlayer;
                listItem.Height = 35;

                LstStandings.Items.Add(listItem);
            }
        }

        /// <summary>
        /// Reverse of ReflectToInterface for the editable fields only. The numeric boxes go through
        /// the ToInt extension, and the standings are not written back here.
        /// </summary>
        private void ReflectToStructure()
        {
            league.LeagueName = txtLeagueName.Text;
            league.CreateDate = txtCreateDate.Text;
            league.RaceNumber = txtRaceNumber.Text.ToInt();
            league.RacesDone = txtRacesDone.Text.ToInt();
            league.LapsDone = txtLapsDone.Text.ToInt();
        }

        /// <summary>
        /// Accepts names of 1 to 14 characters inclusive, so "" and a 15-character name both fail.
        /// </summary>
        private bool IsValidLeagueName(string name)
        {
            if (name.Length < 1)
                return false;

            if (name.Length > 14)
                return false;
            
            return true;
        }

        /// <summary>
        /// Marks only the properties and standings buttons; the raw-config buttons are marked by
        /// txtRawConfig_TextChanged instead.
        /// </summary>
        private void SetWorkspaceUnsaved()
        {
            WorkingItems.League.UnsavedChanges = true;

            BtnPropertiesSave.Label = "Save?";
            BtnPropertiesSave.Background = AppColors.ButtonChangesUnsaved;

            BtnStandingsSave.Label = "Save?";
            BtnStandingsSave.Background = AppColors.ButtonChangesUnsaved;
        }

        /// <summary>
        /// Resets all four save buttons and clears the shared unsaved flag.
        /// </summary>
        private void SetWorkspaceSaved()
        {
            WorkingItems.League.UnsavedChanges = false;

            BtnPropertiesSave.Label = "Saved";
            BtnPropertiesSave.Background = AppColors.ButtonChangesSaved;

            BtnStandingsSave.Label = "Saved";
            BtnStandingsSave.Background = AppColors.ButtonChangesSaved;

            btnRawConfigSave.Label = "Save";
            btnRawConfigSave.Background = AppColors.ButtonChangesSaved;

            btnRawConfigSaveUnencrypted.Label = "Save Unencrypted";
            btnRawConfigSaveUnencrypted.Background = AppColors.ButtonChangesSaved;
        }

        private void FormatTextBoxValidation(TextBox textBox, bool valid)
        {
            textBox.Background = valid ? AppColors.TextBoxValidDataBackground : AppColors.TextBoxInvalidDataBackground;
        }
        #endregion Display handling

        #region Form events
        /// <summary>
        /// Every keystroke in the name marks the workspace unsaved, valid or not. The title follows
        /// the name only while it is valid, so otherwise it keeps the last valid name.
        /// </summary>
        private void txtLeagueName_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txtBox = sender as TextBox;

            bool valid = IsValidLeagueName(txtBox.Text);

            FormatTextBoxValidation(txtBox, valid);

            SetWorkspaceUnsaved();

            if(valid)
                txtWorkspaceTitle.Text = txtBox.Text;
        }
        #endregion

        /// <summary>
        /// Determines if all the validations are valid.
        /// </summary>
        private bool IsValidForm()
        {
            if (!IsValidLeagueName(txtLeagueName.Text))
                return false;
            
            return true;
        }

        #region Save handling

        /// <summary>
        /// Entry point for the properties and standings save buttons: it labels both as saving and
        /// queues a properties save.
        /// </summary>
        private void TriggerUpSaveTimer()
        {
            BtnPropertiesSave.Label = "Saving...";
            BtnStandingsSave.Label = "Saving...";
            TriggerSaveTimer(SaveKind.Properties);
        }

        /// <summary>
        /// Stopping before Start restarts the 500 ms wait, so clicks within the interval collapse
        /// into one save of the last requested kind.
        /// </summary>
        private void TriggerSaveTimer(SaveKind kind)
        {
            SaveTimer.Stop();
            pendingSave = kind;
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any kind other than the two raw ones falls through to the
        /// properties save.
        /// </summary>
        private void SaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SaveTimer.Stop();

            switch (pendingSave)
            {
                case SaveKind.RawConfig:
                    SaveRawConfig(LibCalvevik.ConfigFile.OutputType.Encrypted);
                    break;
                case SaveKind.RawConfigUnencrypted:
                    SaveRawConfig(LibCalvevik.ConfigFile.OutputType.Unencrypted);
                    break;
                default:
                    SaveProperties();
                    break;
            }
        }

        /// <summary>
        /// Writes the file, then raises LeagueChanged on the calling thread. That is the timer
        /// thread when reached through SaveTimer_Elapsed, and the caller's thread when reached
        /// through Save.
        /// </summary>
        private void SaveProperties()
        {
            SaveFile();

            if (LeagueChanged != null)
                LeagueChanged(this, EventArgs.Empty);

            // WPF is crappy, User interface can't be updated unless this is done
            Dispatcher.Invoke(new Action(() => SetWorkspaceSaved()));

            WorkingItems.League.UnsavedChanges = false;
        }

        /// <summary>
        /// Saves raw configuration Save as either encrypted or unencrypted, and then updates
        /// all the interface objects accordingly.
        /// </summary>
        private void SaveRawConfig(ConfigFile.OutputType outputType)
        {
            // WPF is crappy, User interface can't be updated unless this is done
            Dispatcher.Invoke(new Action(() =>
            {
                // The whole raw save runs on the UI thread because it reads txtRawConfig.Text. The
                // unencrypted variant writes to the league's current FilePath.
                if (outputType == ConfigFile.OutputType.Unencrypted)
                {
                    btnRawConfigSaveUnencrypted.Label = "Save Unencrypted";
                    league.RawConfig = txtRawConfig.Text;
                    league.SaveRaw(league.FilePath, ConfigFile.OutputType.Unencrypted);
                }
                else
                {
                    btnRawConfigSave.Label = "Save";
                    league.RawConfig = txtRawConfig.Text;
                    league.SaveRaw();
                }
                // Parse raw config to update property GUI.
                league.ParseRawConfig();
                // Re-parsing can change the typed fields, so the form is refilled with the name
                // handler detached, as in the League setter, and then shown as saved.
                DisableFormValidationEvents();
                ReflectToInterface();
                ValidateForm();
                EnableFormValidationEvents();
                SetWorkspaceSaved();
            }));

            if (LeagueChanged != null)
                LeagueChanged(this, EventArgs.Empty);

            WorkingItems.League.UnsavedChanges = false;
        }

        /// <summary>
        /// Existing files are overwritten in place. A league with no FilePath gets a new encrypted
        /// .lgf in Game.LeaguesFolder, named from its league name through
        /// App.GetAutoIncrementedFileName, and is added to Leagues.Index.
        /// </summary>
        private void SaveFile()
        {
            if (league.FilePath != null)
            {
                league.Save();
            }
            else
            {
                string newFilename = App.GetAutoIncrementedFileName(Game.LeaguesFolder, league.LeagueName, ".lgf");
                league.Save(newFilename, LibCalvevik.ConfigFile.OutputType.Encrypted);
                LibCalvevik.Leagues.Index.Add(league);
            }
            // Refreshes the views from the saved league through the dispatcher, since this can run
            // on the timer thread. When called from the League setter it is already on the UI
            // thread, and Dispatcher.Invoke runs the action directly.
            Dispatcher.Invoke(new Action(() =>
            {
                ReflectToInterface();
                txtRawConfig.Text = league.RawConfig;
            }));
        }

        /// <summary>
        /// Saves immediately on the caller's thread without the debounce timer; invalid data only
        /// shows a message box.
        /// </summary>
        public void Save()
        {
            if (IsValidForm())
            {
                ReflectToStructure();
                SaveProperties();
            }
            else
                App.ShowCantSaveDueToInvalidDataMessageBox("league");
        }

        /// <summary>
        /// The form is copied into the league at click time, so edits typed during the 500 ms wait
        /// are not saved and are replaced when the form is refilled afterwards.
        /// </summary>
        private void btnSave_MouseClick(object sender, EventArgs e)
        {
            if (IsValidForm())
            {
                ReflectToStructure();
                TriggerUpSaveTimer();
            }
            else
                App.ShowCantSaveDueToInvalidDataMessageBox("league");
        }

        /// <summary>
        /// Ctrl+S with either Ctrl key saves what the selected tab shows: the raw config tab
        /// triggers an encrypted raw save, and any other tab a properties save.
        /// </summary>
        private void UserControl_KeyDown(object sender, Input.KeyEventArgs e)
        {
            if (e.Key == Input.Key.S)
                if (e.KeyboardDevice.IsKeyDown(Input.Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Input.Key.RightCtrl))
                {
                    if (this.tabRawConfig.IsSelected)
                    {
                        BtnRawConfigSave_MouseClick(sender, e);
                        e.Handled = true;
                    }
                    else
                    {
                        btnSave_MouseClick(sender, e);
                        e.Handled = true;
                    }
                }
        }
        #endregion
        
        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            Shell.ExplorerSelectFile(this.League.FilePath);
        }

        /// <summary>
        /// Raw config saves share the timer with properties saves, so a pending request of one kind
        /// is replaced by the other.
        /// </summary>
        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            btnRawConfigSave.Label = "Saving...";
            TriggerSaveTimer(SaveKind.RawConfig);
        }

        private void BtnRawConfigSaveUnencrypted_MouseClick(object sender, EventArgs e)
        {
            btnRawConfigSaveUnencrypted.Label = "Saving...";
            TriggerSaveTimer(SaveKind.RawConfigUnencrypted);
        }

        /// <summary>
        /// Marks only the raw config buttons and the shared flag; the properties and standings
        /// buttons keep their state.
        /// </summary>
        private void txtRawConfig_TextChanged(object sender, TextChangedEventArgs e)
        {
            WorkingItems.League.UnsavedChanges = true;

            btnRawConfigSave.Label = "Save?";
            btnRawConfigSave.Background = AppColors.ButtonChangesUnsaved;

            btnRawConfigSaveUnencrypted.Label = "Save Unencrypted?";
            btnRawConfigSaveUnencrypted.Background = AppColors.ButtonChangesUnsaved;
        }

        private void LstStandings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
