/*
 * A WPF user control that edits one controller setup (a ControlScheme). Assigning ControllerSetup
 * fills the form from the setup. Key presses in the binding boxes become binding names, and slider
 * or name edits mark the workspace unsaved. Saving copies the form back into the setup and writes
 * its file, either after a 500 ms SaveTimer tick (button or Ctrl+S) or at once (Save). A
 * raw-config save shares the same timer, and the rawConfigSavePending flag tells the two Elapsed
 * handlers apart on that tick.
 */
using Extensions;
using LibCalvevik;
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for ControlWorkspace.xaml
    /// </summary>
    public partial class ControlWorkspace : UserControl
    {
        /// <summary>
        /// Milliseconds, as System.Timers.Timer reads Interval. Restarting the timer within this
        /// window pushes the single write back.
        /// </summary>
        private const int SAVE_TIMER_INTERVAL = 500;
        /// <summary>
        /// Title shown while no setup is loaded.
        /// </summary>
        private const string SELECT_ITEM = "Select a controller setup";

        /// <summary>
        /// Each instance of this control has its own timer, interval and Elapsed handler list.
        /// </summary>
        Timer SaveTimer = new Timer();
        /// <summary>
        /// Set while a raw config save waits on SaveTimer, so the tick leaves out the form save.
        /// </summary>
        bool rawConfigSavePending;
        /// <summary>
        /// Raised after each form save that runs through SaveTimer_Elapsed. When the timer fires
        /// it, it is raised on the timer's thread, not the UI thread. Raw-config saves do not raise
        /// it.
        /// </summary>
        public event EventHandler? ControllerSetupChanged;

        /// <summary>
        /// Null means nothing is selected and the workspace is collapsed.
        /// </summary>
        private ControlScheme? controllerSetup;

        /// <summary>
        /// Without Application.Current, InitializeComponent is skipped and no Elapsed handler is
        /// attached, so the named elements stay unset.
        /// </summary>
        public ControlWorkspace()
        {
            if (Application.Current != null)
            {
                InitializeComponent();

                SaveTimer.Elapsed += SaveTimer_Elapsed;
                // The timer runs only after a save button or Ctrl+S starts it.
                SaveTimer.Stop();

                // The raw-config tab starts hidden, so BtnRawConfigSave_MouseClick is reachable
                // only once something shows it.
                tabRawConfig.Visibility = Visibility.Collapsed;

                ShowSelectItem();
            }
        }

        /// <summary>
        /// Loading runs in this order: flush any pending form save, detach the change handlers,
        /// fill the form, reattach the handlers, then set the saved state. Attaching the handlers
        /// last keeps the programmatic fill from marking the setup unsaved.
        /// </summary>
        public ControlScheme? ControllerSetup
        {
            get { return controllerSetup; }
            set
            {
                // A form save still waiting on the timer is written first, to the setup it was
                // asked for.
                if (SaveTimer.Enabled && !rawConfigSavePending)
                {
                    SaveTimer.Stop();
                    // This calls SaveFile directly rather than the Elapsed handler, so
                    // ControllerSetupChanged is not raised for the flushed setup.
                    SaveFile();
                }
                // Every path detaches before it attaches, so each handler is attached at most
                // once. Removing a handler that is not attached does nothing.
                DisableFormValidationEvents();
                controllerSetup = value;
                // On null the handlers stay detached and the saved or unsaved flag is left as it
                // was.
                if (controllerSetup == null)
                {
                    ShowSelectItem();
                    return;
                }

                txtRawConfig.Text = controllerSetup.RawConfig;
                // Shows the path relative to the game folder. If Game.Folder is "X", then
                // "X\a\b.clo" is shown as "a\b.clo". A setup with no path gives a null label.
                btnFilename.Label = controllerSetup.FilePath?.Replace(Game.Folder + "\\", "");
                wrkSpace.Visibility = Visibility.Visible;

                ReflectToInterface();
                EnableFormValidationEvents();

                // A setup with a file on disk starts as saved. A new one starts as unsaved, so it
                // prompts to be written.
                if (controllerSetup.FilePath != null)
                {
                    SetWorkspaceSaved();
                }
                else
                {
                    SetWorkspaceUnsaved();
                }
            }
        }

        private void ShowSelectItem()
        {
            wrkSpace.Visibility = Visibility.Collapsed;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }

        /// <summary>
        /// Requires a non-null controllerSetup. The setter only calls this after its null check.
        /// </summary>
        private void ReflectToInterface()
        {
            txtWorkspaceTitle.Text = controllerSetup!.LayoutName;

            txtProfileControlName.Text = controllerSetup.LayoutName;
            txtProfileAccelerate.Text = controllerSetup.Accelerate;
            txtProfileBrake.Text = controllerSetup.Brake;
            txtProfileTurnLeft.Text = controllerSetup.TurnLeft;
            txtProfileTurnRight.Text = controllerSetup.TurnRight;

            sliForceFeedback.StringValue = controllerSetup.ForceFeedback;
            // Mouse speeds are stored as fractions and shown as percentages. A stored 0.5 appears
            // on the slider as 50.
            sliMouseSpeedX.StringValue = (controllerSetup.MouseSpeedX.ToFloat() * 100).ToSetting();
            sliMouseSpeedY.StringValue = (controllerSetup.MouseSpeedY.ToFloat() * 100).ToSetting();
            sliMouseSpeedZ.StringValue = (controllerSetup.MouseSpeedZ.ToFloat() * 100).ToSetting();

            txtProfileShiftGearUp.Text = controllerSetup.ShiftGearUp;
            txtProfileShiftGearDown.Text = controllerSetup.ShiftGearDown;
            txtProfileInCarView.Text = controllerSetup.InCarView;
            txtProfileOutCarView.Text = controllerSetup.OutCarView;
            txtProfileCameraView.Text = controllerSetup.CameraView;

            txtProfileCyclePlayers.Text = controllerSetup.CyclePlayers;
            txtProfileRearView.Text = controllerSetup.RearView;
            txtProfileRearMirror.Text = controllerSetup.RearMirror;
            txtProfileChatMode.Text = controllerSetup.ChatMode;
            txtProfileGameMenu.Text = controllerSetup.GameMenu;

            txtProfileHandBrake.Text = controllerSetup.HandBrake;
            txtProfileHorn.Text = controllerSetup.Horn;
            txtProfileInfo.Text = controllerSetup.Info;
            txtProfileScreenShot.Text = controllerSetup.ScreenShot;
        }

        /// <summary>
        /// Copies every form field back into the setup. It runs just before a save is written or
        /// scheduled, so edits are held only in the controls until then.
        /// </summary>
        private void ReflectToStructure()
        {
            controllerSetup!.LayoutName = txtProfileControlName.Text;
            controllerSetup.Accelerate = txtProfileAccelerate.Text;
            controllerSetup.Brake = txtProfileBrake.Text;
            controllerSetup.TurnLeft = txtProfileTurnLeft.Text;
            controllerSetup.TurnRight = txtProfileTurnRight.Text;

            controllerSetup.ForceFeedback = sliForceFeedback.StringValue;
            // Undoes the display scaling, so a slider at 50 is stored as 0.5.
            controllerSetup.MouseSpeedX = (sliMouseSpeedX.StringValue.ToFloat() / 100).ToSetting();
            controllerSetup.MouseSpeedY = (sliMouseSpeedY.StringValue.ToFloat() / 100).ToSetting();
            controllerSetup.MouseSpeedZ = (sliMouseSpeedZ.StringValue.ToFloat() / 100).ToSetting();

            controllerSetup.ShiftGearUp = txtProfileShiftGearUp.Text;
            controllerSetup.ShiftGearDown = txtProfileShiftGearDown.Text;
            controllerSetup.InCarView = txtProfileInCarView.Text;
            controllerSetup.OutCarView = txtProfileOutCarView.Text;
            controllerSetup.CameraView = txtProfileCameraView.Text;

            controllerSetup.CyclePlayers = txtProfileCyclePlayers.Text;
            controllerSetup.RearView = txtProfileRearView.Text;
            controllerSetup.RearMirror = txtProfileRearMirror.Text;
            controllerSetup.ChatMode = txtProfileChatMode.Text;
            controllerSetup.GameMenu = txtProfileGameMenu.Text;

            controllerSetup.HandBrake = txtProfileHandBrake.Text;
            controllerSetup.Horn = txtProfileHorn.Text;
            controllerSetup.Info = txtProfileInfo.Text;
            controllerSetup.ScreenShot = txtProfileScreenShot.Text;
        }

        /// <summary>
        /// The name box reacts to TextChanged, while the eighteen binding boxes share one
        /// PreviewKeyDown handler that writes their text.
        /// </summary>
        private void EnableFormValidationEvents()
        {
            sliForceFeedback.ValueChanged += SliForceFeedback_ValueChanged;
            sliMouseSpeedX.ValueChanged += SliMouseSpeedX_ValueChanged;
            sliMouseSpeedY.ValueChanged += SliMouseSpeedY_ValueChanged;
            sliMouseSpeedZ.ValueChanged += SliMouseSpeedZ_ValueChanged;

            txtProfileControlName.TextChanged += TxtProfileControlName_TextChanged;

            txtProfileAccelerate.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileBrake.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileTurnLeft.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileTurnRight.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileShiftGearUp.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileShiftGearDown.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileInCarView.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileOutCarView.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileCameraView.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileCyclePlayers.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileRearView.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileRearMirror.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileChatMode.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileGameMenu.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileHandBrake.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileHorn.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileInfo.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
            txtProfileScreenShot.PreviewKeyDown += txtProfileKeyBinding_PreviewKeyDown;
        }

        /// <summary>
        /// The four slider handlers and the name handler only flag the setup as unsaved. Their
        /// values reach the setup in ReflectToStructure.
        /// </summary>
        private void SliMouseSpeedZ_ValueChanged(object? sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void SliMouseSpeedY_ValueChanged(object? sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void SliMouseSpeedX_ValueChanged(object? sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void SliForceFeedback_ValueChanged(object? sender, EventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void TxtProfileControlName_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetWorkspaceUnsaved();
        }

        private void DisableFormValidationEvents()
        {
            sliForceFeedback.ValueChanged -= SliForceFeedback_ValueChanged;
            sliMouseSpeedX.ValueChanged -= SliMouseSpeedX_ValueChanged;
            sliMouseSpeedY.ValueChanged -= SliMouseSpeedY_ValueChanged;
            sliMouseSpeedZ.ValueChanged -= SliMouseSpeedZ_ValueChanged;

            txtProfileControlName.TextChanged -= TxtProfileControlName_TextChanged;

            txtProfileAccelerate.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileBrake.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileTurnLeft.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileTurnRight.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileShiftGearUp.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileShiftGearDown.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileInCarView.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileOutCarView.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileCameraView.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileCyclePlayers.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileRearView.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileRearMirror.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileChatMode.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileGameMenu.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileHandBrake.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileHorn.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileInfo.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
            txtProfileScreenShot.PreviewKeyDown -= txtProfileKeyBinding_PreviewKeyDown;
        }

        /// <summary>
        /// Sets both the shared WorkingItems flag and the look of the save button, so the two
        /// always change together.
        /// </summary>
        private void SetWorkspaceSaved()
        {
            WorkingItems.ControllerSetup.UnsavedChanges = false;
            btnSave.Label = "Saved";
            btnSave.Background = AppColors.ButtonChangesSaved;
        }

        private void SetWorkspaceUnsaved()
        {
            WorkingItems.ControllerSetup.UnsavedChanges = true;
            btnSave.Label = "Save?";
            btnSave.Background = AppColors.ButtonChangesUnsaved;
        }

        /// <summary>
        /// Turns a key press into the binding name written in the box. Setting e.Handled at the end
        /// stops the box's own typing, so only the mapped name remains.
        /// </summary>
        private void txtProfileKeyBinding_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            bool changed = true;

            switch (e.Key)
            {
                case Key.D1:
                case Key.D2:
                case Key.D3:
                case Key.D4:
                case Key.D5:
                case Key.D6:
                case Key.D7:
                case Key.D8:
                case Key.D9:
                case Key.D0:
                    // Digit keys leave the text as it was and do not mark unsaved, but they are
                    // still swallowed below.
                    changed = false;
                    break;
                case Key.F1:
                case Key.F2:
                case Key.F3:
                case Key.F4:
                case Key.F5:
                case Key.F6:
                case Key.F7:
                case Key.F8:
                case Key.F9:
                case Key.F10:
                case Key.F11:
                case Key.F12:
                    // Function keys use their enum names, such as "F5".
                    txt.Text = e.Key.ToString();
                    break;
                case Key.A:
                case Key.B:
                case Key.C:
                case Key.D:
                case Key.E:
                case Key.F:
                case Key.G:
                case Key.H:
                case Key.I:
                case Key.J:
                case Key.K:
                case Key.L:
                case Key.M:
                case Key.N:
                case Key.O:
                case Key.P:
                case Key.Q:
                case Key.R:
                case Key.S:
                case Key.T:
                case Key.U:
                case Key.V:
                case Key.W:
                case Key.X:
                case Key.Y:
                case Key.Z:
                    txt.Text = e.Key.ToString();
                    break;
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                    // Arrow keys get a suffix, so Key.Left becomes "LeftArrow".
                    txt.Text = $"{e.Key}Arrow";
                    break;
                case Key.Escape:
                    txt.Text = "Esc";
                    break;
                case Key.Snapshot:
                    txt.Text = "SysRequest";
                    break;
                case Key.Pause:
                    txt.Text = "UndefinedC5";
                    break;
                case Key.Capital:
                    txt.Text = "CapsLock";
                    break;
                case Key.LeftShift:
                    txt.Text = "Shift";
                    break;
                case Key.RightShift:
                    txt.Text = "RightShift";
                    break;
                case Key.LeftCtrl:
                    txt.Text = "Ctrl";
                    break;
                case Key.RightCtrl:
                    txt.Text = "RightControl";
                    break;
                // WPF reports Alt presses as Key.System.
                case Key.System:
                    txt.Text = "Alt";
                    break;
                case Key.LWin:
                    txt.Text = "LeftWindows";
                    break;
                case Key.NumPad0:
                case Key.NumPad1:
                case Key.NumPad2:
                case Key.NumPad3:
                case Key.NumPad4:
                case Key.NumPad5:
                case Key.NumPad6:
                case Key.NumPad7:
                case Key.NumPad8:
                case Key.NumPad9:
                    // Key.NumPad7 becomes "Num7".
                    txt.Text = e.Key.ToString().Replace("NumPad", "Num");
                    break;
                case Key.NumLock:
                    txt.Text = "Pause";
                    break;
                case Key.Divide:
                    txt.Text = "NumDivide";
                    break;
                case Key.Multiply:
                    txt.Text = "Num*";
                    break;
                case Key.Subtract:
                    txt.Text = "Num-";
                    break;
                case Key.Add:
                    txt.Text = "Num+";
                    break;
                case Key.Decimal:
                    txt.Text = "NumDel";
                    break;
                case Key.Return:
                    txt.Text = "Enter";
                    break;
                case Key.Back:
                    txt.Text = "Backspace";
                    break;
                default:
                    // Unmapped keys show their enum name and value, so Tab becomes "Tab (3)".
                    txt.Text = $"{e.Key.ToString()} ({(int)e.Key})";
                    break;
            }

            // Any mapped key marks the setup unsaved, even if it matches the current binding.
            if (changed)
            {
                SetWorkspaceUnsaved();
            }

            e.Handled = true;
        }

        private bool ValidateForm()
        {
            return true;
        }

        /// <summary>
        /// Stop then Start restarts the countdown, so repeated clicks within 500 ms lead to a
        /// single write 500 ms after the last one. The label stays "Saving..." until
        /// SetWorkspaceSaved runs.
        /// </summary>
        private void TriggerUpSaveTimer()
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Start();
            btnSave.Label = "Saving...";
        }

        /// <summary>
        /// Writes synchronously on the caller's thread by calling the Elapsed handler directly,
        /// with no delay. If a raw-config save is pending, that handler returns at once, so the
        /// form is copied into the setup but nothing is written here.
        /// </summary>
        public void Save()
        {
            if (ValidateForm())
            {
                ReflectToStructure();
                SaveTimer_Elapsed(this, null);
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("controller setup");
            }
        }

        /// <summary>
        /// Form values go into the setup now, while the file write waits for the timer tick.
        /// </summary>
        private void BtnSave_MouseClick(object? sender, EventArgs e)
        {
            if (ValidateForm())
            {
                ReflectToStructure();
                TriggerUpSaveTimer();
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("controller setup");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer fires, or on the caller's thread from Save.
        /// </summary>
        private void SaveTimer_Elapsed(object? sender, ElapsedEventArgs? e)
        {
            // During a raw-config tick both Elapsed handlers fire. This one was attached first in
            // the constructor, so it sees the flag still set and returns. The raw handler clears
            // the flag afterwards.
            if (rawConfigSavePending)
            {
                return;
            }
            // AutoReset is on by default, so without this Stop the save would repeat every 500 ms.
            SaveTimer.Stop();
            SaveFile();
            ControllerSetupChanged?.Invoke(this, EventArgs.Empty);

            // btnSave belongs to the UI thread. From the UI thread, Invoke runs the action at
            // once.
            Dispatcher.Invoke(new Action(() =>
            {
                SetWorkspaceSaved();
            }));

            WorkingItems.ControllerSetup.UnsavedChanges = false;
        }

        /// <summary>
        /// A setup with a path is overwritten in place. A new one gets a free file name built from
        /// its layout name in the controller setups folder, is written unencrypted, and is added to the
        /// index.
        /// </summary>
        private void SaveFile()
        {
            // A setup loaded from disk is overwritten in place, with no new name or index entry.
            if (controllerSetup!.FilePath != null)
            {
                controllerSetup.Save();
                return;
            }

            /*** CREATE NEW FILE ***/

            string fileName;

            fileName = App.GetAutoIncrementedFileName(Game.ControllerSetupsFolder, controllerSetup.LayoutName, ".clo");

            controllerSetup.Save(fileName, ControlScheme.OutputType.Unencrypted);
            LibCalvevik.ControlSchemes.Index.Add(controllerSetup);
        }

        /// <summary>
        /// Ctrl+S (left or right Ctrl) goes through the same delayed save as the button.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.S)
            {
                if ((e.KeyboardDevice.IsKeyDown(Key.LeftCtrl)) || (e.KeyboardDevice.IsKeyDown(Key.RightCtrl)))
                {
                    BtnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }

        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            LibCalvevik.Shell.ExplorerSelectFile(ControllerSetup!.FilePath!);
        }

        /// <summary>
        /// Only the raw text is saved this way. Form fields are not copied into the setup.
        /// </summary>
        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            // The raw-config handler is attached only for this one tick and removes itself when
            // the timer fires. The flag keeps SaveTimer_Elapsed from saving the form on that tick.
            rawConfigSavePending = true;
            SaveTimer.Elapsed += SaveTimerRawConfig_Elapsed;
            SaveTimer.Start();
            btnRawConfigSave.Label = "Saving...";
        }

        /// <summary>
        /// Detaching the handler and clearing the flag first return the timer to plain form-save
        /// duty. The text box is read inside the dispatcher because it belongs to the UI thread.
        /// Afterwards the form fields are not refreshed and ControllerSetupChanged is not raised.
        /// </summary>
        private void SaveTimerRawConfig_Elapsed(object? sender, ElapsedEventArgs? e)
        {
            SaveTimer.Stop();
            SaveTimer.Elapsed -= SaveTimerRawConfig_Elapsed;
            rawConfigSavePending = false;

            Dispatcher.Invoke(new Action(() =>
            {
                btnRawConfigSave.Label = "Save";
                ControllerSetup!.RawConfig = txtRawConfig.Text;
                ControllerSetup.SaveRaw();
                SetWorkspaceSaved();
            }));
        }
    }
}
