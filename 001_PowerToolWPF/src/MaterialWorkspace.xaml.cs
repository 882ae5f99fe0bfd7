/*
 * Edits one Material in a WPF user control. Setting Material copies its fields into text boxes,
 * and saving copies them back and writes App.Materials to disk. Saves go through one
 * System.Timers.Timer: the save button and Ctrl+S restart a 500 ms countdown whose Elapsed handler
 * writes the file, while Save writes at once by calling that handler directly. The two raw-config
 * buttons hook a one-shot handler onto the same timer and set rawConfigSavePending so the
 * structured save skips that tick. Edits mark the workspace unsaved through
 * WorkingItems.Material.UnsavedChanges and the save button's label and colour, and each finished
 * structured save raises MaterialChanged.
 */
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LibCalvevik;

namespace PowerTool_WPF
{
    using Extensions;

    public partial class MaterialWorkspace : UserControl
    {
        /// <summary>
        /// Delay in milliseconds before a save runs; each save click restarts it, so a burst of
        /// clicks within this span writes the file once.
        /// </summary>
        private const int SAVE_TIMER_INTERVAL = 500;
        private const string SELECT_ITEM = "Select a material";
        
        /// <summary>
        /// Raised after each structured save from SaveTimer_Elapsed; when a timer tick triggers it,
        /// it runs on a thread-pool thread, not the UI thread.
        /// </summary>
        public event EventHandler MaterialChanged;
        
        public MaterialWorkspace()
        {
            // Without a running Application, InitializeComponent and the Elapsed subscription are
            // both skipped, so the named controls are never set up.
            if (Application.Current != null)
            {
                InitializeComponent();

                // Each instance of this control has its own SaveTimer and Elapsed subscribers.
                SaveTimer.Elapsed += new ElapsedEventHandler(SaveTimer_Elapsed);

                // A new Timer starts disabled, so this only makes sure no tick fires before a save
                // is requested.
                SaveTimer.Stop();
                ShowSelectItem();
            }
        }

        Material material;
        public Material Material
        {
            get
            {
                return material;
            }
            set
            {
                // The name box's TextChanged handler is detached first, so filling the boxes in
                // ReflectToInterface doesn't mark the workspace unsaved; the saved or unsaved
                // choice at the end decides that instead.
                DisableFormValidationEvents();
                material = value;

                // On null the workspace is hidden and the method returns before re-attaching the
                // handler, so the name handler stays detached until a non-null material is set.
                if (material == null)
                {
                    ShowSelectItem();
                    return;
                }

                txtRawConfig.Text = App.Materials.RawConfig;
                // Strips the game folder prefix for display: with Game.Folder plus "\sub\file",
                // the label shows "sub\file". A null FilePath leaves the label null.
                btnFilename.Label = App.Materials.FilePath?.Replace(Game.Folder + "\\", "");

                wrkSpace.Visibility = Visibility.Visible;

                ReflectToInterface();
                ValidateForm();
                EnableFormValidationEvents();

                // Materials that already have a file path count as saved; with no path they start
                // unsaved, and the first save goes to Game.MaterialsFile.
                if (App.Materials.FilePath != null)
                    SetWorkspaceSaved();
                else
                    SetWorkspaceUnsaved();
            }
        }

        /// <summary>
        /// Colours only the name box; no other field is checked here.
        /// </summary>
        private void ValidateForm()
        {
            FormatTextBoxValidation(txtMaterialName, IsValidMaterialName(txtMaterialName.Text));
        }

        private void ShowSelectItem()
        {
            wrkSpace.Visibility = Visibility.Hidden;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }

        /// <summary>
        /// Disable validation events when nulling out Material
        /// </summary>
        private void DisableFormValidationEvents()
        {
            // Removal with a new delegate works because delegates to the same method on the same
            // instance compare equal; removing a handler that isn't attached does nothing.
            txtMaterialName.TextChanged -= new TextChangedEventHandler(txtMaterialName_TextChanged);
        }

        /// <summary>
        /// Validation event enabling
        /// </summary>
        private void EnableFormValidationEvents()
        {
            txtMaterialName.TextChanged += new TextChangedEventHandler(txtMaterialName_TextChanged);
        }

        private void SliMaterialPitchChange_ValueChanged(object sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void SliHMaterialVolumeChange_ValueChanged(object sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        /// <summary>
        /// Grab data from structure and update UI
        /// </summary>
        private void ReflectToInterface()
        {
            // The title follows the name; txtMaterialName_TextChanged keeps it in step later, but
            // only while the name is non-empty.
            txtWorkspaceTitle.Text = material.MaterialName;

            {
                var m = material;
                txtMaterialName.Text = m.MaterialName;
                txtMaterialBumpy.Text = m.Bumpy.ToString();
                txtMaterialContactAnimID.Text = m.ContactAnimID.ToString();
                txtMaterialNoSpinTurnReduce.Text = m.NoSpinTurnReduce.ToString();
                txtMaterialNoSpinWheelLimit.Text = m.NoSpinWheelLimit.ToString();
                txtMaterialRotNoSpinFriction.Text = m.RotNoSpinFriction.ToString();
                txtMaterialRotSpinFriction.Text = m.RotSpinFriction.ToString();
                txtMaterialSkidMark.Text = m.SkidMark.ToString();
                txtMaterialSlideType.Text = m.SlideType.ToString();
                txtMaterialSndContact.Text = m.SndContact;
                txtMaterialSndHardImpulse.Text = m.SndHardImpulse;
                txtMaterialSndScratch.Text = m.SndScratch;
                txtMaterialSndSlide.Text = m.SndSlide;
                txtMaterialSndSpin.Text = m.SndSpin;
                txtMaterialSndWeakImpulse.Text = m.SndWeakImpulse;
                txtMaterialSparkAnimID.Text = m.SparkAnimID.ToString();
                txtMaterialSpinRotLimit.Text = m.SpinRotLimit.ToString();
                txtMaterialSpinSpeedLimit.Text = m.SpinSpeedLimit.ToString();
                txtMaterialSpinTurnReduce.Text = m.SpinTurnReduce.ToString();
                txtMaterialSpinWheelLimit.Text = m.SpinWheelLimit.ToString();
                txtMaterialXNoSpinFriction.Text = m.XNoSpinFriction.ToString();
                txtMaterialXSpinFriction.Text = m.XSpinFriction.ToString();
                txtMaterialZNoSpinFriction.Text = m.ZNoSpinFriction.ToString();
                txtMaterialZSpinFriction.Text = m.ZSpinFriction.ToString();
            }
        }

        /// <summary>
        /// Grab data from UI and update structure
        /// </summary>
        private void ReflectToStructure()
        {
            {
                // Every box is written back, including ones never edited, so the whole material is
                // overwritten from the UI on each save.
                var m = material;
                m.MaterialName = txtMaterialName.Text;
                m.Bumpy = txtMaterialBumpy.Text.ToFloat();
                m.ContactAnimID = txtMaterialContactAnimID.Text.ToInt();
                m.NoSpinTurnReduce = txtMaterialNoSpinTurnReduce.Text.ToFloat();
                m.NoSpinWheelLimit = txtMaterialNoSpinWheelLimit.Text.ToFloat();
                m.RotNoSpinFriction = txtMaterialRotNoSpinFriction.Text.ToFloat();
                m.RotSpinFriction = txtMaterialRotSpinFriction.Text.ToFloat();
                m.SkidMark = txtMaterialSkidMark.Text.ToInt();
                m.SlideType = txtMaterialSlideType.Text.ToInt();
                m.SndContact = txtMaterialSndContact.Text;
                m.SndHardImpulse = txtMaterialSndHardImpulse.Text;
                m.SndScratch = txtMaterialSndScratch.Text;
                m.SndSlide = txtMaterialSndSlide.Text;
                m.SndSpin = txtMaterialSndSpin.Text;
                m.SndWeakImpulse = txtMaterialSndWeakImpulse.Text;
                m.SparkAnimID = txtMaterialSparkAnimID.Text.ToInt();
                m.SpinRotLimit = txtMaterialSpinRotLimit.Text.ToFloat();
                m.SpinSpeedLimit = txtMaterialSpinSpeedLimit.Text.ToFloat();
                m.SpinTurnReduce = txtMaterialSpinTurnReduce.Text.ToFloat();
                m.SpinWheelLimit = txtMaterialSpinWheelLimit.Text.ToFloat();
                m.XNoSpinFriction = txtMaterialXNoSpinFriction.Text.ToFloat();
                m.XSpinFriction = txtMaterialXSpinFriction.Text.ToFloat();
                m.ZNoSpinFriction = txtMaterialZNoSpinFriction.Text.ToFloat();
                m.ZSpinFriction = txtMaterialZSpinFriction.Text.ToFloat();
            }
        }

        private bool IsValidMaterialName(string name)
        {
            // Only an empty string fails; a single space passes. A null name would throw rather
            // than return false.
            if (name.Length < 1)
                return false;

            return true;
        }

        private void SetWorkspaceUnsaved()
        {
            // Sets the WorkingItems flag as well as the button; SetWorkspaceSaved reverses both.
            WorkingItems.Material.UnsavedChanges = true;
            btnSave.Label = "Save?";
            btnSave.Background = AppColors.ButtonChangesUnsaved;
        }
        private void SetWorkspaceSaved()
        {
            WorkingItems.Material.UnsavedChanges = false;
            btnSave.Label = "Saved";
            btnSave.Background = AppColors.ButtonChangesSaved;
        }

        private void FormatTextBoxValidation(TextBox textBox, bool valid)
        {
            if (valid)
            {
                textBox.Background = AppColors.TextBoxValidDataBackground;
            }
            else
            {
                textBox.Background = AppColors.TextBoxInvalidDataBackground;
            }
        }

        /// <summary>
        /// Check for valid material name
        /// </summary>
        private void txtMaterialName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The sender is the name box. The title changes only for a valid name, so clearing the
            // box leaves the last non-empty name in the title while the box turns invalid.
            TextBox t = sender as TextBox;
            bool valid = IsValidMaterialName(t.Text);

            FormatTextBoxValidation(t, valid);
            SetWorkspaceUnsaved();

            if (valid)
                txtWorkspaceTitle.Text = t.Text;
        }

        private void txtMaterialProperty_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox t = sender as TextBox;
            // Property boxes use the name rule, so any non-empty text is shown as valid and only
            // an empty box is flagged.
            bool valid = IsValidMaterialName(t.Text);

            FormatTextBoxValidation(t, valid);
            SetWorkspaceUnsaved();
        }

        /// <summary>
        /// Check if workspace has valid data
        /// </summary>
        private bool IsValidForm()
        {
            // Only the name decides; a failure blocks both Save and the save button before
            // anything is copied into the structure.
            if (!IsValidMaterialName(txtMaterialName.Text))
                return false;

            return true;
        }

        /// <summary>
        /// One timer serves the structured save and both raw saves. AutoReset defaults to true, so
        /// it would keep firing unless a handler stops it.
        /// </summary>
        private Timer SaveTimer = new Timer();

        /// <summary>
        /// Set while a raw config save waits on SaveTimer, so the tick leaves out the structured
        /// save.
        /// </summary>
        private bool rawConfigSavePending;

        /// <summary>
        /// Trigger up save timer
        /// Sepearting into another method for searchability
        /// </summary>
        private void TriggerUpSaveTimer()
        {
            // Stopping before Start restarts the countdown, so repeated clicks push the save back
            // by another 500 ms each time.
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Start();

            btnSave.Label = "Saving...";
        }


        /// <summary>
        /// Actual save occurs here
        /// </summary>
        private void SaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Handlers run in subscription order, and this one was added in the constructor, so on
            // a raw-save tick it runs first and must leave without stopping the timer; the raw
            // handler then stops it and clears the flag. When Save calls this directly while a raw
            // save waits, nothing is written.
            if (rawConfigSavePending)
            {
                return;
            }
            SaveTimer.Stop();

            // SaveFile and MaterialChanged run on whichever thread called this: a thread-pool
            // thread on a timer tick, or the caller's thread from Save.
            SaveFile();

            MaterialChanged?.Invoke(this, EventArgs.Empty);

            // Button changes go through the Dispatcher because a tick runs off the UI thread.
            Dispatcher.Invoke(new Action(() => {
                SetWorkspaceSaved();
            }));
            WorkingItems.Material.UnsavedChanges = false;
        }

        private void SaveFile()
        {
            // Materials with a known path are rewritten in place; otherwise they go to
            // Game.MaterialsFile, encrypted.
            if (App.Materials.FilePath != null)
            {
                App.Materials.Save();
            }
            else
            {
                string filename = Game.MaterialsFile;
                App.Materials.Save(filename, ConfigFile.OutputType.Encrypted);
            }
        }

        /// <summary>
        /// Save button and Ctrl + S hotkey handler
        /// Checks for valid workspace state before saving
        /// </summary>
        public void Save()
        {
            // Unlike the save button, this skips the timer delay and saves synchronously.
            if (IsValidForm())
            {
                ReflectToStructure();
                // Null ElapsedEventArgs is acceptable here because the handler never reads its
                // arguments.
                SaveTimer_Elapsed(this, null);
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("material");
            }
        }
        private void btnSave_MouseClick(object sender, EventArgs e)
        {
            if (IsValidForm())
            {
                ReflectToStructure();
                // The UI is copied now but written only after the countdown; edits made during
                // those 500 ms are not saved unless another click copies them again.
                TriggerUpSaveTimer();
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("material");
            }
        }

        /// <summary>
        /// Bind Ctrl + S hotkey
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+S takes the delayed path of the save button, not Save; marking the event
            // handled stops the key from routing further.
            if (e.Key == Key.S)
            {
                if ((e.KeyboardDevice.IsKeyDown(Key.LeftCtrl)) || (e.KeyboardDevice.IsKeyDown(Key.RightCtrl)))
                {
                    btnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }

        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            // FilePath is null for materials that were never saved.
            Shell.ExplorerSelectFile(App.Materials.FilePath);
        }

        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            // Raw data edits
            SaveTimer.Stop();
            // Stopping first cancels any waiting structured save: a raw save clicked within 500 ms
            // of the save button means the structured save is skipped on the shared tick.
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            // The raw save handler is added for this one run only and removed when it fires. The
            // flag keeps SaveTimer_Elapsed from saving the parsed materials on the same run.
            rawConfigSavePending = true;
            SaveTimer.Elapsed += new ElapsedEventHandler(SaveTimerRawConfig_Elapsed);
            SaveTimer.Start();

            btnRawConfigSave.Label = "Saving...";
        }

        private void SaveTimerRawConfig_Elapsed(object sender, ElapsedEventArgs e)
        {
            // This runs on a thread-pool thread. It detaches itself and clears the flag there,
            // then moves every control access and the save onto the UI thread, where txtRawConfig
            // can be read.
            SaveTimer.Stop();
            SaveTimer.Elapsed -= new ElapsedEventHandler(SaveTimerRawConfig_Elapsed);
            rawConfigSavePending = false;

            Dispatcher.Invoke(new Action(() => {
                    btnRawConfigSave.Label = "Save";
                    // The edited text replaces RawConfig before SaveRaw writes the file; the field
                    // boxes are not refreshed here.
                    App.Materials.RawConfig = txtRawConfig.Text;
                    App.Materials.SaveRaw();
                    SetWorkspaceSaved();
                }));
        }

        private void BtnRawConfigSaveUnencrypted_MouseClick(object sender, EventArgs e)
        {
            // Raw data edits
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            rawConfigSavePending = true;
            // Same one-shot pattern as the encrypted raw save, with its own handler so each save
            // removes only its own subscription.
            SaveTimer.Elapsed += new ElapsedEventHandler(SaveTimerRawConfigUnencrypted_Elapsed);
            SaveTimer.Start();

            btnRawConfigSaveUnencrypted.Label = "Saving...";
        }

        private void SaveTimerRawConfigUnencrypted_Elapsed(object sender, ElapsedEventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Elapsed -= new ElapsedEventHandler(SaveTimerRawConfigUnencrypted_Elapsed);
            rawConfigSavePending = false;

            Dispatcher.Invoke(new Action(() => {
                btnRawConfigSaveUnencrypted.Label = "Save Unencrypted";
                App.Materials.RawConfig = txtRawConfig.Text;
                // Writes unencrypted to the current FilePath, which is null for materials never
                // saved; the encrypted raw save calls SaveRaw with no arguments instead.
                App.Materials.SaveRaw(App.Materials.FilePath, ConfigFile.OutputType.Unencrypted);
                SetWorkspaceSaved();
            }));
        }
    }
}
