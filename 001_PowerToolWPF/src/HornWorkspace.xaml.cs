/*
 * Edits one horn at a time. The Horn setter loads a horn into the form, and edits mark the
 * workspace unsaved. Saving copies a newly chosen wav into the horns folder, writes the horn file
 * and raises HornChanged. Saves wait on SaveTimer, a 500 ms delay restarted by each Save click or
 * Ctrl+S and stopped by its own tick; Save() runs the same tick code at once. The raw config tab
 * saves through the same timer, and rawConfigSavePending keeps the structured save out of that
 * tick.
 */
using LibCalvevik;
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Extensions;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Timers;

namespace PowerTool_WPF
{
    public partial class HornWorkspace : UserControl
    {
        public HornWorkspace()
        {
            if (App.Current != null)
            {
                InitializeComponent();

                // Each HornWorkspace has its own timer, so a tick saves only this workspace's horn.
                SaveTimer.Elapsed += SaveTimer_Elapsed;
                // The timer runs only after a save request. Until then Enabled stays false, which
                // the Horn setter reads to tell whether a save is waiting.
                SaveTimer.Stop();

                tabRawConfig.Visibility = System.Windows.Visibility.Collapsed;

                // The form stays hidden behind the placeholder title until a horn is assigned.
                ShowSelectItem();
            }
        }
        const int SAVE_TIMER_INTERVAL = 500; // half a second after the save request, we will save the file
        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the tick handlers reach the controls
        /// through Dispatcher.Invoke.
        /// </summary>
        private System.Timers.Timer SaveTimer = new System.Timers.Timer();
        /// <summary>
        /// Set while a raw config save waits on SaveTimer, so the tick leaves out the structured
        /// save.
        /// </summary>
        private bool rawConfigSavePending;

        private const string SELECT_ITEM = "Select a horn";

        /// <summary>
        /// Raised after each structured save, whether delayed or immediate; a raw config save does
        /// not raise it.
        /// </summary>
        public event System.EventHandler HornChanged;

        private LibCalvevik.Horn horn;

        public LibCalvevik.Horn Horn
        {
            get { return horn; }
            set
            {
                // A structured save still waiting on the timer is done first, for the horn it was
                // asked for.
                if (SaveTimer.Enabled && !rawConfigSavePending)
                {
                    SaveTimer.Stop();
                    CopyWavFileToHornsFolder();
                    SaveFile();
                }
                // The handlers come off before the form is filled, so writing the horn's values
                // into the boxes and sliders does not mark it unsaved. They go back on at the end,
                // and stay off while no horn is shown.
                DisableFormValidationEvents();

                horn = value;
                if (horn == null)
                {
                    ShowSelectItem();
                    return;
                }

                txtRawConfig.Text = Horn.RawConfig;
                // The label is the path relative to the game folder: Folder + "\sub\a.chf" shows
                // as "sub\a.chf". A null FilePath gives a null label.
                btnFilename.Label = Horn.FilePath?.Replace(LibCalvevik.Game.Folder + "\\", "");

                // Play - Load the wav file
                WorkingItems.Horn.WavPath = LibCalvevik.Game.SoundsFolder + "\\" + horn.SampleName;

                wrkSpace.Visibility = System.Windows.Visibility.Visible;
                ReflectToInterface();
                ValidateForm();
                EnableFormValidationEvents();

                // A horn with no file yet is new, so it opens as unsaved.
                if (horn.FilePath != null)
                {
                    SetWorkspaceSaved();
                }
                else
                {
                    SetWorkspaceUnsaved();
                }
            }
        }


        /// <summary>
        /// Colours both boxes for the loaded values without going through the TextChanged handlers,
        /// so loading does not mark the horn unsaved.
        /// </summary>
        private void ValidateForm()
        {
            FormatTextBoxValidation(txtHornName, IsValidHornName(txtHornName.Text));
            FormatTextBoxValidation(txtHornSampleName, IsValidHornSampleName(txtHornSampleName.Text));
        }

        private void ShowSelectItem()
        {
            wrkSpace.Visibility = System.Windows.Visibility.Collapsed;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }

        private void EnableFormValidationEvents()
        {
            // In each shown call Disable runs before Enable, so every handler is attached once.
            txtHornName.TextChanged += txtHornName_TextChanged;
            txtHornSampleName.TextChanged += txtHornSampleName_TextChanged;

            sliHHornVolumeChange.ValueChanged += SliHHornVolumeChange_ValueChanged;
            sliHornPitchChange.ValueChanged += SliHornPitchChange_ValueChanged;
        }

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
            txtHornName.TextChanged -= txtHornName_TextChanged;
            txtHornSampleName.TextChanged -= txtHornSampleName_TextChanged;

            sliHHornVolumeChange.ValueChanged -= SliHHornVolumeChange_ValueChanged;
            sliHornPitchChange.ValueChanged -= SliHornPitchChange_ValueChanged;
        }

        private void ReflectToInterface()
        {
            txtWorkspaceTitle.Text = horn.Name;

            txtHornName.Text = horn.Name;
            txtHornSampleName.Text = horn.SampleName;
            // Sliders hold their values as strings: ToSetting converts the floats in, and
            // ReflectToStructure parses them back with ToFloat.
            sliHHornVolumeChange.StringValue = horn.VolumeChange.ToSetting();
            sliHornPitchChange.StringValue = horn.PitchChange.ToSetting();
        }

        /// <summary>
        /// Copies the form back into the horn; both save buttons call this only after IsValidForm
        /// passes.
        /// </summary>
        private void ReflectToStructure()
        {
            horn.Name = txtHornName.Text;
            horn.SampleName = txtHornSampleName.Text;
            horn.VolumeChange = sliHHornVolumeChange.StringValue.ToFloat();
            horn.PitchChange = sliHornPitchChange.StringValue.ToFloat();
        }

        private void btnBrowse_MouseClick(object sender, EventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                DefaultExt = ".wav",
                Filter = "PCM Audio files (*.wav)|*.wav",
                Multiselect = false,
            };
            var result = openFileDialog.ShowDialog();
            if (result == true)
            {
                ChangeSoundFile(openFileDialog.FileName);
            }
        }

        private void ChangeSoundFile(string fileName)
        {
            var file = new FileInfo(fileName);
            // Files not ending in .wav are ignored. Choosing "...\Beep.wav" sets the name and
            // title to "Beep", the sample to "CarHorns\Beep.wav", and WavPath to the full path;
            // the text changes mark the horn unsaved through the handlers.
            if (file.Name.EndsWithCaseIns(".wav"))
            {
                string docTitle = Path.GetFileNameWithoutExtension(file.FullName);
                txtWorkspaceTitle.Text = docTitle;
                txtHornName.Text = docTitle;

                txtHornSampleName.Text = "CarHorns\\" + file.Name;
                WorkingItems.Horn.WavPath = file.FullName;
            }
        }

        private void btnPlay_MouseClick(object sender, EventArgs e)
        {
            // Once a selected wav has been copied in, WavPath is null and the horn's own sample
            // is played.
            string path = WorkingItems.Horn.WavPath ?? LibCalvevik.Game.SoundsFolder + "\\" + horn.SampleName;

            var player = new System.Media.SoundPlayer(path);

            // PlaySync blocks until the sound ends, so it runs on a task, and the label changes go
            // back through the dispatcher.
            Task.Factory.StartNew(() =>
            {
                // Change text to Playing...
                this.Dispatcher.Invoke(() =>
                {
                    // Context: UI thread
                    this.btnPlay.Label = PLAYING;
                });

                player.PlaySync();

                // Change the label back to Play
                this.Dispatcher.Invoke(() =>
                {
                    // Context: UI thread
                    this.btnPlay.Label = PLAY;
                });
            });
        }

        private const string PLAYING = "Playing...";
        private const string PLAY = "Play";

        private bool IsValidHornName(string name)
        {
            // Names of 1 to 14 characters pass; an empty name or a 15-character name fails.
            if (name.Length < 1)
            {
                return false;
            }
            if (name.Length > 14)
            {
                return false;
            }
            return true;
        }

        private bool IsValidHornSampleName(string sampleName)
        {
            if (sampleName.StartsWithCaseIns("CarHorns\\") == false)
            {
                return false;
            }
            if (sampleName.EndsWithCaseIns(".wav") == false)
            {
                return false;
            }
            // The prefix is 9 characters and ".wav" is 4, so at least 14 are needed:
            // "CarHorns\.wav" (13) fails and "CarHorns\a.wav" (14) passes.
            if (sampleName.Length < "CarHorns\\".Length + ".wav".Length + 1)
            {
                return false;
            }
            return true;
        }

        private void SetWorkspaceUnsaved()
        {
            WorkingItems.Horn.UnsavedChanges = true;
            btnSave.Label = "Save?";
            btnSave.Background = AppColors.ButtonChangesUnsaved;
        }
        private void SetWorkspaceSaved()
        {
            WorkingItems.Horn.UnsavedChanges = false;
            btnSave.Label = "Saved";
            btnSave.Background = AppColors.ButtonChangesSaved;
        }

        private void FormatTextBoxValidation(System.Windows.Controls.TextBox textBox, bool valid)
        {
            textBox.Background = valid ? AppColors.TextBoxValidDataBackground : AppColors.TextBoxInvalidDataBackground;
        }

        private void txtHornName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = sender as TextBox;
            bool isValid = IsValidHornName(textbox.Text);
            FormatTextBoxValidation(textbox, isValid);
            SetWorkspaceUnsaved();
            if (isValid == true)
            {
                txtWorkspaceTitle.Text = textbox.Text;
            }
        }

        private void txtHornSampleName_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = sender as TextBox;
            bool isValid = IsValidHornSampleName(textbox.Text);
            FormatTextBoxValidation(textbox, isValid);
            SetWorkspaceUnsaved();
        }

        private bool IsValidForm()
        {
            if (IsValidHornName(txtHornName.Text) == false)
            {
                return false;
            }
            if (IsValidHornSampleName(txtHornSampleName.Text) == false)
            {
                return false;
            }
            return true;
        }

        private void TriggerUpSaveTimer()
        {
            // Stop then Start restarts the countdown, so several clicks within 500 ms give one
            // save, 500 ms after the last.
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Start();
            this.btnSave.Label = "Saving...";
        }

        private void SaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // While a raw save waits, both handlers are attached to the timer; this one returns so
            // that fire saves only the raw text.
            if (rawConfigSavePending)
            {
                return;
            }
            SaveTimer.Stop();

            // The copy runs on the UI thread because it reads the sample box and may rewrite the
            // form. It comes before SaveFile, so a renamed copy's SampleName is what the horn file
            // stores.
            this.Dispatcher.Invoke(() =>
            {
                CopyWavFileToHornsFolder();
            });
            SaveFile();
            HornChanged?.Invoke(this, EventArgs.Empty);
            this.Dispatcher.Invoke(() =>
            {
                SetWorkspaceSaved();
            });
            WorkingItems.Horn.UnsavedChanges = false;
        }

        private void SaveFile()
        {
            // A horn with a file is saved over it. A new one gets a file name in the horns folder,
            // built by App.GetAutoIncrementedFileName from its name and .chf, and is added to
            // Horns.Index.
            if (horn.FilePath != null)
            {
                horn.Save();
            }
            else
            {
                string filename = App.GetAutoIncrementedFileName(LibCalvevik.Game.HornsFolder, horn.Name, ".chf");
                horn.Save(filename, ConfigFile.OutputType.Unencrypted);
                LibCalvevik.Horns.Index.Add(horn);
            }
        }

        private void CopyWavFileToHornsFolder()
        {
            if (WorkingItems.Horn.IsNewWavSelected == false)
            {
                return;
            }
            var folder = Directory.GetParent(WorkingItems.Horn.WavPath).FullName;
            // A wav picked from inside the horns folder needs no copy; clearing WavPath makes
            // btnPlay use the horn's own sample again.
            if (folder.EqualsNoCase(LibCalvevik.Game.HornsFolder))
            {
                // Means the wav was selected from the horns folder.
                // Its already where it needs to be.
                WorkingItems.Horn.WavPath = null;
                return;
            }

            // The destination name is taken from the sample box without its prefix:
            // "CarHorns\Beep.wav" becomes "Beep.wav".
            var docFileName = txtHornSampleName.Text.Substring("CarHorns\\".Length) ?? "";
            var destFileName = LibCalvevik.Game.HornsFolder + "\\" + docFileName;

            if (File.Exists(destFileName) == false)
            {
                File.Copy(WorkingItems.Horn.WavPath, destFileName);
                WorkingItems.Horn.WavPath = null;
                return;
            }

            // if it exists, we need to increment the file name and copy the file to the horns folder.
            string docname = System.IO.Path.GetFileNameWithoutExtension(new FileInfo(WorkingItems.Horn.WavPath).FullName);
            bool fileExists = false;
            int counter = 1;
            while (fileExists == false)
            {
                string docTitle = $"{docname}{counter}.wav";
                string attemptedDestFilePath = LibCalvevik.Game.HornsFolder + "\\" + docTitle;
                if (File.Exists(attemptedDestFilePath))
                {
                    counter++;
                    continue;
                }
                // The sample name is updated with the handlers off, so the rename does not mark
                // the horn unsaved again.
                DisableFormValidationEvents();
                this.horn.SampleName = "CarHorns\\" + docTitle;
                ReflectToInterface();
                EnableFormValidationEvents();

                File.Copy(WorkingItems.Horn.WavPath, attemptedDestFilePath);
                WorkingItems.Horn.WavPath = null;

                fileExists = true;
            }
        }

        public void Save()
        {
            if (IsValidForm() == true)
            {
                ReflectToStructure();
                // Runs the tick at once instead of waiting for the timer; its event arguments are
                // never read, so null is passed.
                SaveTimer_Elapsed(this, null);
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("horn");
            }
        }

        // Save button
        private void btnSave_MouseClick(object sender, EventArgs e)
        {
            if (IsValidForm() == true)
            {
                ReflectToStructure();
                TriggerUpSaveTimer();
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("horn");
            }
        }

        private void btnCreateZipPackage_MouseClick(object sender, EventArgs e)
        {
            // The horn needs a FilePath, so a horn that has never been saved is not packaged.
            if (horn.FilePath == null)
            {
                // Shown as a dialog owned by the main window, so the user must close it before
                // going on.
                new Windows.HelperDialogs.MotorMessageBox()
                {
                    MessageTitle = "Can't package",
                    MessageHeading = "Save the horn first",
                    Message = "This horn has not been saved yet. Save it, then create the zip package.",
                    Buttons = Windows.HelperDialogs.MessageBoxButtons.Alright,
                    Owner = Application.Current.MainWindow
                }.ShowDialog();
                return;
            }
            // A new GUID gives each package its own temporary folder.
            string guid = System.Guid.NewGuid().ToString();
            // The temporary folder copies the game layout, Sounds\CarHorns, so the zip unpacks
            // straight into the game folder.
            string temphornname = System.IO.Path.GetTempPath() + @"\mhpowertool_" + guid;
            System.IO.Directory.CreateDirectory(temphornname);
            string wavfiles = System.IO.Directory.CreateDirectory(temphornname + @"\Sounds").FullName;
            string hornfiles = System.IO.Directory.CreateDirectory(temphornname + @"\Sounds\CarHorns").FullName;

            //prepare horncfg file and wav file
            System.IO.File.Copy(horn.FilePath, hornfiles + @"\" + System.IO.Path.GetFileName(horn.FilePath));
            // SampleName already holds its subfolder, so the wav lands in Sounds\CarHorns next to
            // the horn file.
            System.IO.File.Copy(LibCalvevik.Game.SoundsFolder + "\\" + horn.SampleName, wavfiles + @"\" + horn.SampleName);
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                DefaultExt = ".zip",
                Filter = "Zip files (*.zip)|*.zip"
            };
            var result = saveFileDialog.ShowDialog();
            if (result == true)
            {
                // CreateFromDirectory will not write over a file, so an existing one the dialog
                // confirmed overwriting is deleted first.
                System.IO.File.Delete(saveFileDialog.FileName);
                System.IO.Compression.ZipFile.CreateFromDirectory(temphornname, saveFileDialog.FileName);
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            bool ctrl = e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl);
            // Ctrl+S goes through the Save button's path, with the same validation and 500 ms
            // delay; Handled stops the key going further.
            if (e.Key == Key.S)
            {
                if (ctrl == true)
                {
                    btnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }

        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            // Passes the horn's file path to Shell.ExplorerSelectFile.
            Shell.ExplorerSelectFile(Horn.FilePath);
        }

        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            // Restarting here also replaces any structured save that was waiting, because the flag
            // makes that tick return.
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            // This handler is added for one fire only and removes itself when it runs. The flag
            // keeps SaveTimer_Elapsed from saving the form on the same fire.
            rawConfigSavePending = true;
            SaveTimer.Elapsed += SaveTimerRawConfig_Elapsed;
            SaveTimer.Start();
            btnRawConfigSave.Label = "Saving...";
        }

        private void SaveTimerRawConfig_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The handler detaches itself and clears the flag before the UI work, so the next fire
            // is a structured save again.
            SaveTimer.Stop();
            SaveTimer.Elapsed -= SaveTimerRawConfig_Elapsed;
            rawConfigSavePending = false;
            this.Dispatcher.Invoke(() =>
            {
                btnRawConfigSave.Label = "Save";
                // The raw text replaces the horn's RawConfig and SaveRaw writes it, without going
                // through the form fields.
                Horn.RawConfig = txtRawConfig.Text;
                Horn.SaveRaw();
                SetWorkspaceSaved();
            });
        }
    }
}
