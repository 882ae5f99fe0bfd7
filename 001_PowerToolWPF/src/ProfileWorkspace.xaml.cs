/*
 * Edits one game profile in a WPF user control. The Profile setter copies every profile field into
 * the form controls. A save button, Ctrl+S or the public Save copy the controls back into the
 * profile and then write it to disk. Change handlers are detached while fields are filled and
 * attached again afterwards, so loading a profile never marks it unsaved; later edits turn all
 * seven section save buttons to "Save?". Writing goes through a 500 ms System.Timers.Timer whose
 * Elapsed handlers run off the UI thread and send control updates back through the Dispatcher. A
 * raw-text save shares that timer and uses rawConfigSavePending to keep the form save out of the
 * same tick, while the screen resolution is kept both in the profile and in the DgVoodooConfig and
 * SeagullConfig files.
 */
namespace PowerTool_WPF
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using LibCalvevik;
    using PowerTool_WPF.Windows.HelperDialogs;
    using Extensions;

    public partial class ProfileWorkspace : UserControl
    {
        /// <summary>
        /// One timer per instance of this control, so a tick saves only this control's profile.
        /// </summary>
        private Timer SaveTimer = new Timer();

        /// <summary>
        /// Set while a raw config save waits on SaveTimer, so the tick leaves out the form save.
        /// </summary>
        private bool rawConfigSavePending;

        /// <summary>
        /// Delay in milliseconds between a save request and the write. Because the timer is stopped
        /// and started again on each request, a second click within 500 ms pushes the write back by
        /// another full interval.
        /// </summary>
        private const int SAVE_TIMER_INTERVAL = 500;

        /// <summary>
        /// Title shown in place of the player and team name while no profile is loaded.
        /// </summary>
        private const string SELECT_ITEM = "Select a profile";

        /// <summary>
        /// Null means no profile is loaded and only the select prompt shows. ReflectToInterface,
        /// ReflectToStructure and SaveFile dereference it without a check, so they may only run
        /// after a non-null profile was assigned.
        /// </summary>
        private Profile profile;

        public ProfileWorkspace()
        {
            // Without a running application nothing below runs: InitializeComponent is skipped,
            // the timer gets no Elapsed handler and every named control stays null.
            if (Application.Current == null)
            {
                return;
            }

            this.InitializeComponent();

            // Initialize Timer
            SaveTimer.Elapsed += this.SaveTimer_Elapsed;
            // The timer starts out stopped; only FireUpSaveTimer and BtnRawConfigSave_MouseClick
            // start it. AutoReset defaults to true on System.Timers.Timer, which is why each
            // Elapsed handler stops the timer before doing its work.
            SaveTimer.Stop();

            // The raw config tab starts hidden; nothing in this control makes it visible again.
            this.tabRawConfig.Visibility = Visibility.Collapsed;

            // Keeps the workspace collapsed until a profile is assigned through the Profile
            // setter.
            this.ShowSelectItem();
        }

        /// <summary>
        /// Raised by SaveTimer_Elapsed after each form save. When the timer fired it, subscribers
        /// run on a thread-pool thread rather than the UI thread; when Save called it, they run on
        /// Save's caller's thread.
        /// </summary>
        public event EventHandler ProfileChanged;
        public delegate void ControllerSetupEditRequestHandler(object sender, ControllerSetupEditRequestEventArgs e);
        /// <summary>
        /// Raised by lnkEditControllerSetup_Click with the layout name currently shown in the
        /// controller combo box; this control does not open an editor itself.
        /// </summary>
        public event ControllerSetupEditRequestHandler ControllerSetupEditRequested;

        public Profile Profile
        {
            get
            {
                return this.profile;
            }

            // Steps run in a fixed order: flush a waiting form save, detach the change handlers,
            // swap the profile, fill the form, attach the handlers again and finally set the
            // button state.
            set
            {
                // A form save still waiting on the timer is written first, to the profile it was
                // asked for.
                if (SaveTimer.Enabled && !this.rawConfigSavePending)
                {
                    SaveTimer.Stop();
                    // This write goes to the profile still held in this.profile, because the field
                    // is swapped only afterwards. It raises no ProfileChanged, and the button
                    // labels are reset further down for the new profile.
                    this.SaveFile();
                }

                // Detached before any field is filled, so the TextChanged and ValueChanged events
                // raised by ReflectToInterface's assignments do not call SetWorkspaceUnsaved for a
                // profile the user has not touched.
                this.DisableFormValidationEvents();

                this.profile = value;

                if (this.profile == null)
                {
                    // On null the method returns before EnableFormValidationEvents, so the
                    // handlers stay detached until a non-null profile is assigned again.
                    this.ShowSelectItem();
                    return;
                }

                // Puts the profile's raw text into the raw config box; it is refreshed again after
                // each form save.
                this.txtRawConfig.Text = this.Profile.RawConfig;
                if (this.Profile.FilePath != null)
                {
                    // Shows the path relative to the game folder. A path that begins with
                    // Game.Folder and a backslash loses that prefix; a path elsewhere is shown in
                    // full, since Replace finds nothing to remove.
                    this.btnFilename.Label = this.Profile.FilePath.Replace(Game.Folder + "\\", string.Empty);
                }
                else
                {
                    this.btnFilename.Label = "Unsaved";
                }

                this.wrkSpace.Visibility = Visibility.Visible;
                // Fills every control from the new profile while the handlers are still detached.
                this.ReflectToInterface();

                // Each handler ends up subscribed exactly once, because
                // DisableFormValidationEvents ran above. Calling this twice without a Disable in
                // between would run every handler twice per change.
                this.EnableFormValidationEvents();

                // The launch button is usable only when the executable named by DgVoodooConfig
                // exists; this is checked again on every profile switch.
                btnExecDgVoodoo.IsEnabled = File.Exists(DgVoodooConfig.ExeFilePath);

                if (this.profile.FilePath != null)
                {
                    // A profile that already has a file counts as saved on load. A new one without
                    // a path starts as unsaved, so its save buttons show "Save?" from the start.
                    this.SetWorkspaceSaved();
                }
                else
                {
                    this.SetWorkspaceUnsaved();
                }
            }
        }

        private void ShowSelectItem()
        {
            // Hides the whole workspace but leaves the controls holding the previous profile's
            // values.
            this.wrkSpace.Visibility = Visibility.Collapsed;
            this.txtWorkspaceTitle.Text = SELECT_ITEM;
        }

        /// <summary>
        /// Subscribes the change handler of every form field that maps to the profile. optUnits,
        /// optControllerSetup and optGraphicsScreenResolution are not in this list; their handlers
        /// use an IsLoaded check instead. Any field added here must also be added to
        /// DisableFormValidationEvents, or loading a profile will mark it unsaved.
        /// </summary>
        private void EnableFormValidationEvents()
        {
            this.txtProfileName.TextChanged += this.TxtProfileName_TextChanged;
            this.txtPlayerName.TextChanged += this.TxtPlayerName_TextChanged;
            this.txtTeamName.TextChanged += this.TxtTeamName_TextChanged;
            this.txtHighscoreFolder.TextChanged += this.TxtHighscoreFolder_TextChanged;
            this.sliCustomColors.ValueChanged += this.SliCustomColors_ValueChanged;

            this.optGraphicsAPI.SelectionChanged += this.OptGraphicsAPI_SelectionChanged;
            this.sliGraphicsAGPMemory.ValueChanged += this.SliGraphicsAGPMemory_ValueChanged;
            this.sliGraphicsTrueColour.ValueChanged += this.SliGraphicsTrueColour_ValueChanged;
            this.sliGraphicsTrippleBuffer.ValueChanged += this.SliGraphicsTrippleBuffer_ValueChanged;
            this.sliGraphicsTriLinearFiltering.ValueChanged += this.SliGraphicsTriLinearFiltering_ValueChanged;
            this.sliGraphicsTextureFormat.ValueChanged += this.SliGraphicsTextureFormat_ValueChanged;
            this.sliGraphicsBrightness.ValueChanged += this.SliGraphicsBrightness_ValueChanged;

            this.sliHUDInfoDetail.ValueChanged += this.SliHUDInfoDetail_ValueChanged;
            this.sliHUDCheckpointInfo.ValueChanged += this.SliHUDCheckpointInfo_ValueChanged;
            this.sliHUDCheckpointDelay.ValueChanged += this.SliHUDCheckpointDelay_ValueChanged;
            this.sliHUDRoadMap.ValueChanged += this.SliHUDRoadMap_ValueChanged;

            this.sliGraphicsDetailMode.ValueChanged += this.SliGraphicsDetailMode_ValueChanged;
            this.sliGraphicsLensFlares.ValueChanged += this.SliGraphicsLensFlares_ValueChanged;
            this.sliGraphicsSparks.ValueChanged += this.SliGraphicsSparks_ValueChanged;
            this.sliGraphicsSmoke.ValueChanged += this.SliGraphicsSmoke_ValueChanged;
            this.sliGraphicsHalos.ValueChanged += this.SliGraphicsHalos_ValueChanged;
            this.sliGraphicsShadow.ValueChanged += this.SliGraphicsShadow_ValueChanged;
            this.sliGraphicsSkidMarks.ValueChanged += this.SliGraphicsSkidMarks_ValueChanged;
            this.sliGraphicsNamePlates.ValueChanged += this.SliGraphicsNamePlates_ValueChanged;
            this.sliGraphicsSkyImage.ValueChanged += this.SliGraphicsSkyImage_ValueChanged;
            this.sliGraphicsTrackDetail.ValueChanged += this.SliGraphicsTrackDetail_ValueChanged;
            this.sliGraphicsCarDetail.ValueChanged += this.SliGraphicsCarDetail_ValueChanged;
            this.sliGraphicsCarShading.ValueChanged += this.SliGraphicsCarShading_ValueChanged;
            this.sliGraphicsPerspectiveOn.ValueChanged += this.SliGraphicsPerspectiveOn_ValueChanged;
            this.sliGraphicsPerspective.ValueChanged += this.SliGraphicsPerspective_ValueChanged;
            this.sliHUDViewDistance.ValueChanged += this.SliHUDViewDistance_ValueChanged;
            this.sliGraphicsMotionBlur.ValueChanged += this.SliGraphicsMotionBlur_ValueChanged;
            this.sliGraphicsZRead.ValueChanged += this.SliGraphicsZRead_ValueChanged;

            this.optAudioAPI.SelectionChanged += this.OptAudioAPI_SelectionChanged;
            this.sliAudioSoundEffectsVolume.ValueChanged += this.SliAudioSoundEffectsVolume_ValueChanged;
            this.sliAudioMusicVolume.ValueChanged += this.SliAudioMusicVolume_ValueChanged;

            this.txtPhrase0.TextChanged += this.TxtPhrase0_TextChanged;
            this.txtPhrase1.TextChanged += this.TxtPhrase1_TextChanged;
            this.txtPhrase2.TextChanged += this.TxtPhrase2_TextChanged;
            this.txtPhrase3.TextChanged += this.TxtPhrase3_TextChanged;
            this.txtPhrase4.TextChanged += this.TxtPhrase4_TextChanged;
            this.txtPhrase5.TextChanged += this.TxtPhrase5_TextChanged;
            this.txtPhrase6.TextChanged += this.TxtPhrase6_TextChanged;
            this.txtPhrase7.TextChanged += this.TxtPhrase7_TextChanged;
            this.txtPhrase8.TextChanged += this.TxtPhrase8_TextChanged;
            this.txtPhrase9.TextChanged += this.TxtPhrase9_TextChanged;

            this.sliNetworkRateWinsock.ValueChanged += this.SliNetworkRateWinsock_ValueChanged;
            this.sliNetworkPredictionMin.ValueChanged += this.SliNetworkPredictionMin_ValueChanged;
            this.sliNetworkPredictionMax.ValueChanged += this.SliNetworkPredictionMax_ValueChanged;
        }

        private void SliGraphicsBrightness_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void OptAudioAPI_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void OptGraphicsAPI_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliCustomColors_ValueChanged(object sender, EventArgs e)
        {
            // Redraws the five car previews at once when the custom colours slider changes. The
            // compare is case-insensitive against "on"; any other value shows each car's stock
            // colours.
            this.ReflectUIColorsToCarImages(this.sliCustomColors.StringValue.EqualsNoCase("on"));
            this.SetWorkspaceUnsaved();
        }

        private void TxtProfileName_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliNetworkPredictionMax_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliNetworkPredictionMin_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliNetworkRateWinsock_ValueChanged(object sender, EventArgs e)
        {
            // Rebuilds the hint from the new rate using integer division of 1000 by the rate. For
            // example, a rate of 20 reads "20 is ideal if your ping to the server is around 50ms",
            // and 30 gives 33ms. The same text is built in ReflectToInterface, so the two must be
            // kept in step.
            this.lblNetworkRateHint.Text = $"This value specifies how many times per second you "
                                           + $"want the game to send/receive car positions, speeds, etc. "
                                           + $"{this.sliNetworkRateWinsock.StringValue} is ideal if your ping "
                                           + $"to the server is around "
                                           + $"{1000 / this.sliNetworkRateWinsock.StringValue.ToInt()}ms.";
            this.SetWorkspaceUnsaved();
        }

        private void SliAudioMusicVolume_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliAudioSoundEffectsVolume_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliHUDViewDistance_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliHUDCheckpointDelay_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsZRead_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsMotionBlur_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsPerspective_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsPerspectiveOn_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsCarShading_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsCarDetail_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsTrackDetail_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsSkyImage_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsNamePlates_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsSkidMarks_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsShadow_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsHalos_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsSmoke_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsSparks_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsLensFlares_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsDetailMode_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliHUDRoadMap_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliHUDCheckpointInfo_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliHUDInfoDetail_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsTextureFormat_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsTriLinearFiltering_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsTrippleBuffer_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsTrueColour_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void SliGraphicsAGPMemory_ValueChanged(object sender, EventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase9_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase8_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase7_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase6_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase5_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase4_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase3_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase2_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase1_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPhrase0_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        /// <summary>
        /// Mirror of EnableFormValidationEvents. Removing a handler that is not subscribed does
        /// nothing in C#, so calling this twice in a row raises no error.
        /// </summary>
        private void DisableFormValidationEvents()
        {
            this.txtProfileName.TextChanged -= this.TxtProfileName_TextChanged;
            this.txtPlayerName.TextChanged -= this.TxtPlayerName_TextChanged;
            this.txtTeamName.TextChanged -= this.TxtTeamName_TextChanged;
            this.txtHighscoreFolder.TextChanged -= this.TxtHighscoreFolder_TextChanged;
            this.sliCustomColors.ValueChanged -= this.SliCustomColors_ValueChanged;

            this.optGraphicsAPI.SelectionChanged -= this.OptGraphicsAPI_SelectionChanged;
            this.sliGraphicsAGPMemory.ValueChanged -= this.SliGraphicsAGPMemory_ValueChanged;
            this.sliGraphicsTrueColour.ValueChanged -= this.SliGraphicsTrueColour_ValueChanged;
            this.sliGraphicsTrippleBuffer.ValueChanged -= this.SliGraphicsTrippleBuffer_ValueChanged;
            this.sliGraphicsTriLinearFiltering.ValueChanged -= this.SliGraphicsTriLinearFiltering_ValueChanged;
            this.sliGraphicsTextureFormat.ValueChanged -= this.SliGraphicsTextureFormat_ValueChanged;
            this.sliGraphicsBrightness.ValueChanged -= this.SliGraphicsBrightness_ValueChanged;

            this.sliHUDInfoDetail.ValueChanged -= this.SliHUDInfoDetail_ValueChanged;
            this.sliHUDCheckpointInfo.ValueChanged -= this.SliHUDCheckpointInfo_ValueChanged;
            this.sliHUDCheckpointDelay.ValueChanged -= this.SliHUDCheckpointDelay_ValueChanged;
            this.sliHUDRoadMap.ValueChanged -= this.SliHUDRoadMap_ValueChanged;

            this.sliGraphicsDetailMode.ValueChanged -= this.SliGraphicsDetailMode_ValueChanged;
            this.sliGraphicsLensFlares.ValueChanged -= this.SliGraphicsLensFlares_ValueChanged;
            this.sliGraphicsSparks.ValueChanged -= this.SliGraphicsSparks_ValueChanged;
            this.sliGraphicsSmoke.ValueChanged -= this.SliGraphicsSmoke_ValueChanged;
            this.sliGraphicsHalos.ValueChanged -= this.SliGraphicsHalos_ValueChanged;
            this.sliGraphicsShadow.ValueChanged -= this.SliGraphicsShadow_ValueChanged;
            this.sliGraphicsSkidMarks.ValueChanged -= this.SliGraphicsSkidMarks_ValueChanged;
            this.sliGraphicsNamePlates.ValueChanged -= this.SliGraphicsNamePlates_ValueChanged;
            this.sliGraphicsSkyImage.ValueChanged -= this.SliGraphicsSkyImage_ValueChanged;
            this.sliGraphicsTrackDetail.ValueChanged -= this.SliGraphicsTrackDetail_ValueChanged;
            this.sliGraphicsCarDetail.ValueChanged -= this.SliGraphicsCarDetail_ValueChanged;
            this.sliGraphicsCarShading.ValueChanged -= this.SliGraphicsCarShading_ValueChanged;
            this.sliGraphicsPerspectiveOn.ValueChanged -= this.SliGraphicsPerspectiveOn_ValueChanged;
            this.sliGraphicsPerspective.ValueChanged -= this.SliGraphicsPerspective_ValueChanged;
            this.sliHUDViewDistance.ValueChanged -= this.SliHUDViewDistance_ValueChanged;
            this.sliGraphicsMotionBlur.ValueChanged -= this.SliGraphicsMotionBlur_ValueChanged;
            this.sliGraphicsZRead.ValueChanged -= this.SliGraphicsZRead_ValueChanged;

            this.optAudioAPI.SelectionChanged -= this.OptAudioAPI_SelectionChanged;
            this.sliAudioSoundEffectsVolume.ValueChanged -= this.SliAudioSoundEffectsVolume_ValueChanged;
            this.sliAudioMusicVolume.ValueChanged -= this.SliAudioMusicVolume_ValueChanged;

            this.txtPhrase0.TextChanged -= this.TxtPhrase0_TextChanged;
            this.txtPhrase1.TextChanged -= this.TxtPhrase1_TextChanged;
            this.txtPhrase2.TextChanged -= this.TxtPhrase2_TextChanged;
            this.txtPhrase3.TextChanged -= this.TxtPhrase3_TextChanged;
            this.txtPhrase4.TextChanged -= this.TxtPhrase4_TextChanged;
            this.txtPhrase5.TextChanged -= this.TxtPhrase5_TextChanged;
            this.txtPhrase6.TextChanged -= this.TxtPhrase6_TextChanged;
            this.txtPhrase7.TextChanged -= this.TxtPhrase7_TextChanged;
            this.txtPhrase8.TextChanged -= this.TxtPhrase8_TextChanged;
            this.txtPhrase9.TextChanged -= this.TxtPhrase9_TextChanged;

            this.sliNetworkRateWinsock.ValueChanged -= this.SliNetworkRateWinsock_ValueChanged;
            this.sliNetworkPredictionMin.ValueChanged -= this.SliNetworkPredictionMin_ValueChanged;
            this.sliNetworkPredictionMax.ValueChanged -= this.SliNetworkPredictionMax_ValueChanged;
        }

        /// <summary>
        /// Copies every value of this.profile into the form. It does not detach the change handlers
        /// itself; the Profile setter does that around the call.
        /// </summary>
        private void ReflectToInterface()
        {
            // The controller list is rebuilt on each load, so it shows ControlSchemes.Index as it
            // is at that moment. Content and Tag both hold the layout name, and the selection
            // further down is made by Text.
            this.optControllerSetup.Items.Clear();
            foreach (ControlScheme item in ControlSchemes.Index)
            {
                ComboBoxItem li = new ComboBoxItem();
                li.Content = item.LayoutName;
                li.Tag = item.LayoutName;
                this.optControllerSetup.Items.Add(li);
            }

            // The title follows the pattern "PlayerName (TeamName)".
            this.txtWorkspaceTitle.Text = this.profile.PlayerName + " (" + this.profile.TeamName + ")";

            this.txtProfileName.Text = this.profile.ProfileName;
            this.txtPlayerName.Text = this.profile.PlayerName;
            this.txtTeamName.Text = this.profile.TeamName;
            this.txtHighscoreFolder.Text = this.profile.HiscoresPath;

            // The slider takes the profile's stored string as is; ReflectUIColorsToCarImages below
            // compares it against "on".
            this.sliCustomColors.StringValue = this.profile.CustomCarColours;
            this.clrPlayerColor.Background = this.profile.PlayerColor.ToBrush();
            this.clrCarColor1.Background = this.profile.ColorScheme.Color1.ToBrush();
            this.clrCarColor2.Background = this.profile.ColorScheme.Color2.ToBrush();
            this.clrCarColor3.Background = this.profile.ColorScheme.Color3.ToBrush();

            // VehicleColours picture
            this.ReflectUIColorsToCarImages(this.profile.CustomCarColours.EqualsNoCase("on"));

            // Graphics
            foreach (ComboBoxItem li in this.optGraphicsAPI.Items)
            {
                // Each item whose Tag matches the profile's Renderer case-insensitively becomes
                // selected. The loop does not break, so the last match wins; with no match at all,
                // the previous selection stays.
                string tag = li.Tag as string;
                if (this.profile.Renderer.EqualsNoCase(tag))
                {
                    this.optGraphicsAPI.SelectedItem = li;
                }
            }

            this.sliGraphicsAGPMemory.StringValue = this.profile.AGPMemory;
            this.sliGraphicsTrueColour.StringValue = this.profile.TrueColour;
            this.sliGraphicsTrippleBuffer.StringValue = this.profile.TrippleBuffer;
            this.sliGraphicsTriLinearFiltering.StringValue = this.profile.TriLinearFiltering;
            // Numeric profile fields are turned into strings here because the sliders are read and
            // written through StringValue.
            this.sliGraphicsTextureFormat.StringValue = this.profile.TextureFormat.ToString();

            // ScreenDimension holds width and height separated by a space, so "1024 768" gives
            // 1024 and 768.
            int screenWidth = this.profile.ScreenDimension.Split(' ')[0].ToInt();
            int screenHeight = this.profile.ScreenDimension.Split(' ')[1].ToInt();

            // If the selected renderer is one that has its own means of
            // screen resolution settings, pull that res override
            DgVoodooConfig.Detect();
            // Detect refreshes ConfigFilePath; while it is null the matching override below is
            // skipped and the profile's own resolution is used.
            SeagullConfig.Detect();
            if (DgVoodooConfig.ConfigFilePath != null
                && this.profile.Renderer.EqualsNoCase("voodoo"))
            {
                // The setting has the form SaveFile writes, for example "h:1280, v:720". Splitting
                // on the comma gives "h:1280" and " v:720"; each is trimmed and split on the
                // colon, which yields 1280 and 720.
                string overrideRes = DgVoodooConfig.GetSetting("Resolution", "Glide");
                screenWidth = overrideRes.Split(',')[0].Trim().Split(':')[1].ToInt();
                screenHeight = overrideRes.Split(',')[1].Trim().Split(':')[1].ToInt();
            }

            // The SeagullConfig override applies only when the renderer tag is "psgl". ForceWidth
            // and ForceHeight hold plain integers, as SaveFile writes them.
            if (SeagullConfig.ConfigFilePath != null
                && this.profile.Renderer.EqualsNoCase("psgl"))
            {
                screenWidth = SeagullConfig.GetSetting("ForceWidth", "seagull").ToInt();
                screenHeight = SeagullConfig.GetSetting("ForceHeight", "seagull").ToInt();
            }

            string screenAspect = Installation.GetAspectRatio(screenWidth, screenHeight);
            // The label must match the combo items exactly, because the search below uses string
            // equality on Content, for example "1280x720" followed by the aspect text from
            // Installation.GetAspectRatio in parentheses.
            string screenResLabel =
                $"{screenWidth}x{screenHeight} ({screenAspect})";
            ComboBoxItem itemFound = null;
            foreach (ComboBoxItem li in this.optGraphicsScreenResolution.Items)
            {
                if (li.Content.Equals(screenResLabel))
                {
                    itemFound = li;
                    break;
                }
            }

            if (itemFound != null)
            {
                this.optGraphicsScreenResolution.SelectedItem = itemFound;
            }
            else
            {
                // A resolution that is not in the list is appended and selected. The item stays in
                // the list afterwards, so a later load of the same resolution finds it instead of
                // adding it again.
                ComboBoxItem li = new ComboBoxItem();
                li.Content = screenResLabel;
                int i = this.optGraphicsScreenResolution.Items.Add(li);
                this.optGraphicsScreenResolution.SelectedIndex = i;
            }

            // Only the first brightness value is shown; ReflectToStructure writes the slider value
            // back into all three entries.
            this.sliGraphicsBrightness.StringValue = this.profile.Brightness[0].ToString();

            // HUD
            foreach (ComboBoxItem li in this.optUnits.Items)
            {
                string tag = li.Tag as string;
                // Units are matched by Tag against the profile's System value in the same way as
                // the renderer; optUnits_SelectionChanged ignores changes made before the control
                // is loaded.
                if (this.profile.System.EqualsNoCase(tag))
                {
                    this.optUnits.SelectedItem = li;
                }
            }

            this.sliHUDInfoDetail.StringValue = this.profile.InfoDetail.ToString();
            this.sliHUDCheckpointInfo.StringValue = this.profile.CheckpointInfo.ToString();
            this.sliHUDCheckpointDelay.StringValue = this.profile.CheckpointDelay.ToString();
            this.sliHUDRoadMap.StringValue = this.profile.RoadMap.ToString();

            this.sliGraphicsDetailMode.StringValue = this.profile.DetailMode.ToString();
            this.sliGraphicsLensFlares.StringValue = this.profile.LensFlares.ToString();
            this.sliGraphicsSparks.StringValue = this.profile.Sparks.ToString();
            this.sliGraphicsSmoke.StringValue = this.profile.Smoke.ToString();
            this.sliGraphicsHalos.StringValue = this.profile.Halos.ToString();
            this.sliGraphicsShadow.StringValue = this.profile.Shadow.ToString();
            this.sliGraphicsSkidMarks.StringValue = this.profile.SkidMarks.ToString();
            this.sliGraphicsNamePlates.StringValue = this.profile.NamePlates.ToString();
            this.sliGraphicsSkyImage.StringValue = this.profile.SkyImage.ToString();

            this.sliGraphicsTrackDetail.StringValue = this.profile.TrackDetail.ToString();
            this.sliGraphicsCarDetail.StringValue = this.profile.CarDetail.ToString();
            this.sliGraphicsCarShading.StringValue = this.profile.CarShading.ToString();
            this.sliGraphicsPerspectiveOn.StringValue = this.profile.PerspectiveOn.ToString();
            this.sliGraphicsPerspective.StringValue = this.profile.Perspective.ToString();
            this.sliHUDViewDistance.StringValue = this.profile.ViewDistance.ToString();
            this.sliGraphicsMotionBlur.StringValue = this.profile.MotionBlur.ToString();
            this.sliGraphicsZRead.StringValue = this.profile.ZRead.ToString();

            // Audio
            foreach (ComboBoxItem li in this.optAudioAPI.Items)
            {
                string tag = li.Tag as string;
                if (this.profile.Sounder.EqualsNoCase(tag))
                {
                    this.optAudioAPI.SelectedItem = li;
                }
            }

            // Commas are replaced so the slider always gets a period as decimal mark. Under a
            // culture that prints 0.5 as "0,5", the slider still receives "0.5".
            this.sliAudioSoundEffectsVolume.StringValue = this.profile.SFXVolume.ToString().Replace(',', '.');
            this.sliAudioMusicVolume.StringValue = this.profile.MusicVolume.ToString().Replace(',', '.');

            // Quick chat phrases
            this.txtPhrase0.Text = this.profile.ShortKey0;
            this.txtPhrase1.Text = this.profile.ShortKey1;
            this.txtPhrase2.Text = this.profile.ShortKey2;
            this.txtPhrase3.Text = this.profile.ShortKey3;
            this.txtPhrase4.Text = this.profile.ShortKey4;
            this.txtPhrase5.Text = this.profile.ShortKey5;
            this.txtPhrase6.Text = this.profile.ShortKey6;
            this.txtPhrase7.Text = this.profile.ShortKey7;
            this.txtPhrase8.Text = this.profile.ShortKey8;
            this.txtPhrase9.Text = this.profile.ShortKey9;

            // Controller Settings
            this.optControllerSetup.Text = this.profile.ControlName;

            // Network
            this.sliNetworkRateWinsock.StringValue = this.profile.RateWinSock.ToString();
            // Same hint text as SliNetworkRateWinsock_ValueChanged, built once here because that
            // handler is detached during loading.
            this.lblNetworkRateHint.Text = $"This value specifies how many times per second you "
                + $"want the game to send/receive car positions, speeds, etc. "
                + $"{this.sliNetworkRateWinsock.StringValue} is ideal if your ping "
                + $"to the server is around {1000 / this.sliNetworkRateWinsock.StringValue.ToInt()}ms.";
            this.sliNetworkPredictionMin.StringValue = this.profile.PredictionMin.ToString();
            this.sliNetworkPredictionMax.StringValue = this.profile.PredictionMax.ToString();

            // The picture is always read from the one player.tga in the profiles folder, not from
            // a file per profile. SaveFile writes a newly chosen picture to that same path.
            string profileImage = Game.ProfilesFolder + @"\player.tga";
            this.imgProfilePicture.Source = App.GetImageStream(new TGA(profileImage).Image);
        }

        /// <summary>
        /// Copies the form back into this.profile, as the counterpart of ReflectToInterface. Apart
        /// from the two Profiles calls at the end, it changes only the in-memory profile; writing
        /// the profile file is left to SaveFile.
        /// </summary>
        private void ReflectToStructure()
        {
            this.profile.ProfileName = this.txtProfileName.Text;
            this.profile.PlayerName = this.txtPlayerName.Text;
            this.profile.TeamName = this.txtTeamName.Text;
            this.profile.HiscoresPath = this.txtHighscoreFolder.Text;

            this.profile.CustomCarColours = this.sliCustomColors.StringValue;
            this.profile.PlayerColor = this.clrPlayerColor.Background.ToColor();
            this.profile.ColorScheme.Color1 = this.clrCarColor1.Background.ToColor();
            this.profile.ColorScheme.Color2 = this.clrCarColor2.Background.ToColor();
            this.profile.ColorScheme.Color3 = this.clrCarColor3.Background.ToColor();

            ComboBoxItem comboBoxItem = this.optGraphicsAPI.SelectedItem as ComboBoxItem;
            // Takes the renderer key from the Tag of the selected item, not from its displayed
            // text.
            this.profile.Renderer = comboBoxItem.Tag as string;
            this.profile.AGPMemory = this.sliGraphicsAGPMemory.StringValue;
            this.profile.TrueColour = this.sliGraphicsTrueColour.StringValue;
            this.profile.TrippleBuffer = this.sliGraphicsTrippleBuffer.StringValue;
            this.profile.TriLinearFiltering = this.sliGraphicsTriLinearFiltering.StringValue;
            this.profile.TextureFormat = this.sliGraphicsTextureFormat.StringValue.ToInt();

            if (this.optGraphicsScreenResolution.SelectedItem != null)
            {
                // Turns a label back into numbers. For "1280x720 (16:9)", the part before the
                // first space is "1280x720", which gives width 1280 and height 720.
                // ScreenDimension becomes "1280 720", and FoVAspect becomes 1280/720 rounded to
                // four places, "1.7778", with any comma culture's decimal mark changed to a
                // period.
                string screenSpec = (this.optGraphicsScreenResolution.SelectedItem as ComboBoxItem).Content as string;
                string screenDim = screenSpec.SplitOnFirstSpace()[0];
                // An empty part before the first space leaves both ScreenDimension and FoVAspect
                // unchanged.
                if (!screenDim.Equals(string.Empty))
                {
                    int screenWidth = int.Parse(screenDim.Split('x')[0]);
                    int screenHeight = int.Parse(screenDim.Split('x')[1]);
                    this.profile.ScreenDimension = $"{screenWidth} {screenHeight}";
                    double aspectDouble = (double)screenWidth / screenHeight;
                    this.profile.FoVAspect = Math.Round(aspectDouble, 4).ToString().Replace(",", ".");
                }
            }

            // With no unit selected, the profile keeps its previous System value.
            if (this.optUnits.SelectedItem != null)
            {
                ComboBoxItem li = this.optUnits.SelectedItem as ComboBoxItem;
                this.profile.System = (string)li.Tag;
            }

            // One brightness slider feeds all three entries of the list.
            this.profile.Brightness = new System.Collections.Generic.List<float>
            {
                this.sliGraphicsBrightness.StringValue.ToFloat(),
                this.sliGraphicsBrightness.StringValue.ToFloat(),
                this.sliGraphicsBrightness.StringValue.ToFloat()
            };

            this.profile.InfoDetail = this.sliHUDInfoDetail.StringValue;
            this.profile.CheckpointInfo = this.sliHUDCheckpointInfo.StringValue;
            this.profile.CheckpointDelay = this.sliHUDCheckpointDelay.StringValue.ToFloat();
            this.profile.RoadMap = this.sliHUDRoadMap.StringValue;
            this.profile.DetailMode = this.sliGraphicsDetailMode.StringValue;
            this.profile.LensFlares = this.sliGraphicsLensFlares.StringValue;
            this.profile.Sparks = this.sliGraphicsSparks.StringValue;
            this.profile.Smoke = this.sliGraphicsSmoke.StringValue;
            this.profile.Halos = this.sliGraphicsHalos.StringValue;
            this.profile.Shadow = this.sliGraphicsShadow.StringValue;
            this.profile.SkidMarks = this.sliGraphicsSkidMarks.StringValue;
            this.profile.NamePlates = this.sliGraphicsNamePlates.StringValue;
            this.profile.SkyImage = this.sliGraphicsSkyImage.StringValue;

            this.profile.TrackDetail = this.sliGraphicsTrackDetail.StringValue;
            this.profile.CarDetail = this.sliGraphicsCarDetail.StringValue;
            this.profile.CarShading = this.sliGraphicsCarShading.StringValue;
            this.profile.PerspectiveOn = this.sliGraphicsPerspectiveOn.StringValue;
            this.profile.Perspective = this.sliGraphicsPerspective.StringValue;
            this.profile.ViewDistance = this.sliHUDViewDistance.StringValue.ToFloat();
            this.profile.MotionBlur = this.sliGraphicsMotionBlur.StringValue;
            this.profile.ZRead = this.sliGraphicsZRead.StringValue;

            comboBoxItem = this.optAudioAPI.SelectedItem as ComboBoxItem;
            // Like the renderer, the audio API is stored from the selected item's Tag.
            this.profile.Sounder = comboBoxItem.Tag as string;
            this.profile.SFXVolume = this.sliAudioSoundEffectsVolume.StringValue.ToFloat();
            this.profile.MusicVolume = this.sliAudioMusicVolume.StringValue.ToFloat();

            // Phrases
            this.profile.ShortKey0 = this.txtPhrase0.Text;
            this.profile.ShortKey1 = this.txtPhrase1.Text;
            this.profile.ShortKey2 = this.txtPhrase2.Text;
            this.profile.ShortKey3 = this.txtPhrase3.Text;
            this.profile.ShortKey4 = this.txtPhrase4.Text;
            this.profile.ShortKey5 = this.txtPhrase5.Text;
            this.profile.ShortKey6 = this.txtPhrase6.Text;
            this.profile.ShortKey7 = this.txtPhrase7.Text;
            this.profile.ShortKey8 = this.txtPhrase8.Text;
            this.profile.ShortKey9 = this.txtPhrase9.Text;

            // Controller
            this.profile.ControlName = this.optControllerSetup.Text;

            // Network
            this.profile.RateWinSock = this.sliNetworkRateWinsock.StringValue.ToInt();
            this.profile.PredictionMin = this.sliNetworkPredictionMin.StringValue.ToInt();
            this.profile.PredictionMax = this.sliNetworkPredictionMax.StringValue.ToInt();

            // The profile-name index is refreshed and the profiles config file is written at this
            // point, before the timer's delay has passed and before the profile file itself is
            // saved.
            Profiles.UpdateProfileNames();
            Profiles.WriteProfilesConf();
        }

        /// <summary>
        /// Sets the unsaved flag on WorkingItems.Profile, not on this.profile, and relabels all
        /// seven section save buttons. The raw config save button is not touched.
        /// </summary>
        private void SetWorkspaceUnsaved()
        {
            WorkingItems.Profile.UnsavedChanges = true;

            this.btnGeneralSave.Label = "Save?";
            this.btnGeneralSave.Background = AppColors.ButtonChangesUnsaved;

            this.btnGraphicsSave.Label = "Save?";
            this.btnGraphicsSave.Background = AppColors.ButtonChangesUnsaved;

            this.btnQuickChatsSave.Label = "Save?";
            this.btnQuickChatsSave.Background = AppColors.ButtonChangesUnsaved;

            this.btnNetworkSave.Label = "Save?";
            this.btnNetworkSave.Background = AppColors.ButtonChangesUnsaved;

            this.btnControllerSave.Label = "Save?";
            this.btnControllerSave.Background = AppColors.ButtonChangesUnsaved;

            this.btnAudioSave.Label = "Save?";
            this.btnAudioSave.Background = AppColors.ButtonChangesUnsaved;

            this.btnHUDSave.Label = "Save?";
            this.btnHUDSave.Background = AppColors.ButtonChangesUnsaved;
        }

        /// <summary>
        /// Reverse of SetWorkspaceUnsaved. It is called after a load of a profile with a file,
        /// after each form save and after each raw save.
        /// </summary>
        private void SetWorkspaceSaved()
        {
            WorkingItems.Profile.UnsavedChanges = false;

            this.btnGeneralSave.Label = "Saved";
            this.btnGeneralSave.Background = AppColors.ButtonChangesSaved;

            this.btnGraphicsSave.Label = "Saved";
            this.btnGraphicsSave.Background = AppColors.ButtonChangesSaved;

            this.btnQuickChatsSave.Label = "Saved";
            this.btnQuickChatsSave.Background = AppColors.ButtonChangesSaved;

            this.btnNetworkSave.Label = "Saved";
            this.btnNetworkSave.Background = AppColors.ButtonChangesSaved;

            this.btnControllerSave.Label = "Saved";
            this.btnControllerSave.Background = AppColors.ButtonChangesSaved;

            this.btnAudioSave.Label = "Saved";
            this.btnAudioSave.Background = AppColors.ButtonChangesSaved;

            this.btnHUDSave.Label = "Saved";
            this.btnHUDSave.Background = AppColors.ButtonChangesSaved;
        }

        /// <summary>
        /// Consulted by Save and btnSave_MouseClick before ReflectToStructure. As written it checks
        /// no field and returns true.
        /// </summary>
        private bool IsValidForm()
        {
            bool isValidFormFlag = true;

            return isValidFormFlag;
        }

        /// <summary>
        /// Starts or restarts the 500 ms countdown to SaveTimer_Elapsed. The "Saving..." labels
        /// stay until SetWorkspaceSaved runs on the tick; the raw config button is not relabelled.
        /// </summary>
        private void FireUpSaveTimer()
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Start();

            this.btnGeneralSave.Label = "Saving...";
            this.btnGraphicsSave.Label = "Saving...";
            this.btnQuickChatsSave.Label = "Saving...";
            this.btnNetworkSave.Label = "Saving...";
            this.btnControllerSave.Label = "Saving...";
            this.btnAudioSave.Label = "Saving...";
            this.btnHUDSave.Label = "Saving...";
        }

        /// <summary>
        /// Runs on a thread-pool thread when the timer fires, or on the caller's thread when Save
        /// calls it directly. On a raw save tick it returns without stopping the timer;
        /// SaveTimerRawConfig_Elapsed runs on the same tick and stops it. This handler runs first
        /// because it was subscribed first in the constructor.
        /// </summary>
        private void SaveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this.rawConfigSavePending)
            {
                return;
            }

            // Stopped first, since with AutoReset the timer would otherwise fire again 500 ms
            // later and write the file a second time.
            SaveTimer.Stop();
            // SaveFile touches only the profile and files, not controls, so it can run here off
            // the UI thread. Everything that reads or writes a control goes inside the
            // Dispatcher.Invoke below.
            this.SaveFile();
            this.ProfileChanged?.Invoke(this, EventArgs.Empty);

            // Invoke blocks this thread until the UI thread has run the block. When Save calls
            // this method on the UI thread, the block runs at once.
            this.Dispatcher.Invoke(() =>
            {
                this.SetWorkspaceSaved();
                WorkingItems.Profile.UnsavedChanges = false;
                // Refreshes the raw text and file name label after the write, because SaveFile
                // gives a new profile its file path.
                this.txtRawConfig.Text = this.Profile.RawConfig;
                if (this.Profile.FilePath != null)
                {
                    this.btnFilename.Label = this.Profile.FilePath.Replace(Game.Folder + "\\", string.Empty);
                }
                else
                {
                    this.btnFilename.Label = "Unsaved";
                }
            });
        }

        /// <summary>
        /// Writes the profile to disk and copies the resolution into both wrapper configs. A
        /// profile without a path gets a new file and joins the profile lists. It is called from
        /// SaveTimer_Elapsed and from the Profile setter.
        /// </summary>
        private void SaveFile()
        {
            // Width and height are read before ScreenDimension may be overwritten below, so the
            // wrapper configs still receive the chosen resolution rather than 1024 by 768.
            int screenWidth = this.profile.ScreenDimension.Split(' ')[0].ToInt();
            int screenHeight = this.profile.ScreenDimension.Split(' ')[1].ToInt();

            // Keep a default res in the profile if using a renderer with own res override
            DgVoodooConfig.Detect();
            // With a wrapper renderer, the profile file keeps "1024 768" and the real resolution
            // lives only in the wrapper config. ReflectToInterface reads it back from there.
            if (DgVoodooConfig.ConfigFilePath != null
                && this.profile.Renderer.EqualsNoCase("voodoo"))
            {
                // The in-memory profile also keeps "1024 768" after this; the next
                // ReflectToStructure sets it from the form again.
                this.profile.ScreenDimension = "1024 768";
            }

            SeagullConfig.Detect();
            if (SeagullConfig.ConfigFilePath != null
                && this.profile.Renderer.EqualsNoCase("psgl"))
            {
                this.profile.ScreenDimension = "1024 768";
            }

            if (this.profile.FilePath != null)
            {
                // A profile that already has a file is written back to its own path.
                this.profile.Save();
            }
            else
            {
                // GetAutoIncrementedFileName builds the new name from PlayerName and ".cfg" in the
                // profiles folder.
                string fileName = App.GetAutoIncrementedFileName(Game.ProfilesFolder, this.profile.PlayerName, ".cfg");
                // The new file is written unencrypted; the FilePath it sets is read just below for
                // the profile-name entry.
                this.profile.Save(fileName, ConfigFile.OutputType.Unencrypted);
                // A new profile joins Profiles.Index and profileNames only on its first save. The
                // entry maps ProfileName to the bare file name; later saves take the branch above,
                // because FilePath is set by then.
                Profiles.Index.Add(this.profile);
                Profiles.profileNames.Add(
                    this.profile.ProfileName,
                    Path.GetFileName(this.profile.FilePath));
                Profiles.WriteProfilesConf();
            }

            // A picture chosen with ChangeProfileImage goes to the file ReflectToInterface reads.
            if (this.profile.TGAData != null)
            {
                // Writes the chosen picture bytes to the shared player.tga on every save while
                // TGAData is set.
                File.WriteAllBytes(Game.ProfilesFolder + @"\player.tga", this.profile.TGAData);
            }

            // Both wrapper configs are written on every save, whatever the renderer. Detect runs
            // again first, and the Glide and DirectX sections get the same "h:W, v:H" text that
            // ReflectToInterface parses.
            DgVoodooConfig.Detect();
            DgVoodooConfig.SetSetting(
                "Resolution",
                "Glide",
                $"h:{screenWidth}, v:{screenHeight}");
            DgVoodooConfig.SetSetting(
                "Resolution",
                "DirectX",
                $"h:{screenWidth}, v:{screenHeight}");

            SeagullConfig.Detect();
            // The SeagullConfig values are plain integers; ReflectToInterface reads ForceWidth and
            // ForceHeight back when the renderer is "psgl".
            SeagullConfig.SetSetting(
                "ForceWidth",
                "seagull",
                $"{screenWidth}");
            SeagullConfig.SetSetting(
                "ForceHeight",
                "seagull",
                $"{screenHeight}");
            // AspectMode is set to "0" on every save, whatever value it held before.
            SeagullConfig.SetSetting(
                "AspectMode",
                "seagull",
                "0");
        }

        /// <summary>
        /// Saves at once without the timer, for callers outside this control. If a raw save is
        /// pending, SaveTimer_Elapsed returns early, so only the profiles config written by
        /// ReflectToStructure reaches disk.
        /// </summary>
        public void Save()
        {
            if (!this.IsValidForm())
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("profile");
                return;
            }

            this.ReflectToStructure();
            // A null ElapsedEventArgs is passed because the handler never reads its event
            // arguments.
            this.SaveTimer_Elapsed(this, null);
        }

        /// <summary>
        /// Shared by the save buttons and Ctrl+S. The profile object is updated at once, while the
        /// file write follows SAVE_TIMER_INTERVAL later on the timer's thread.
        /// </summary>
        private void btnSave_MouseClick(object sender, EventArgs e)
        {
            if (!this.IsValidForm())
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("profile");
                return;
            }

            this.ReflectToStructure();
            this.FireUpSaveTimer();
        }

        private void TxtHighscoreFolder_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtTeamName_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void TxtPlayerName_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void optGraphicsScreenResolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Changes made before the control has loaded do not mark the profile unsaved. This
            // handler is not detached by DisableFormValidationEvents, so this check is its only
            // guard.
            if (!this.IsLoaded)
            {
                return;
            }

            // Only changes raised with a ComboBox as sender count; any other sender is ignored.
            if (!(sender is ComboBox))
            {
                return;
            }

            this.SetWorkspaceUnsaved();
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl-S
            if (e.Key == Key.S)
            {
                // Either Ctrl key works; marking the event handled stops it from routing any
                // further.
                if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                {
                    this.btnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Starts the program named by DgVoodooConfig.ExeFilePath with the game folder as its
        /// working directory. The process is neither awaited nor read from here.
        /// </summary>
        private void btnExecDgVoodoo_MouseClick(object sender, EventArgs e)
        {
            ProcessStartInfo procInfo = new ProcessStartInfo();

            procInfo.WorkingDirectory = Game.Folder;
            procInfo.WindowStyle = ProcessWindowStyle.Normal;
            procInfo.FileName = DgVoodooConfig.ExeFilePath;
            procInfo.Arguments = string.Empty;

            procInfo.RedirectStandardInput = true;
            procInfo.RedirectStandardOutput = true;
            procInfo.RedirectStandardError = true;
            // UseShellExecute must be false when standard streams are redirected; the redirected
            // streams are not read anywhere in this control.
            procInfo.UseShellExecute = false;

            Process proc = new Process();
            proc.StartInfo = procInfo;
            proc.Start();
        }

        private void clrColor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Shared by all colour swatches. The border's Background must be a SolidColorBrush, or
            // the cast throws before the dialog opens.
            Border border = (Border)sender;
            Color initialColor = ((SolidColorBrush)border.Background).Color;

            MotorColorPicker colorDlg = new MotorColorPicker {
                Color = initialColor,
            };

            colorDlg.Owner = Application.Current.MainWindow;
            // ShowDialog blocks until the picker closes, and the main window is its owner.
            colorDlg.ShowDialog();

            // Save color
            if (colorDlg.Result)
            {
                // Only the swatch and the car previews change here; the profile's colours are set
                // from the swatches by ReflectToStructure on the next save.
                border.Background = new SolidColorBrush(colorDlg.ColorResult);
                this.ReflectUIColorsToCarImages(this.sliCustomColors.StringValue.EqualsNoCase("on"));
                this.SetWorkspaceUnsaved();
            }
        }

        /// <summary>
        /// Redraws the five car previews. With custom colours, all five use one scheme built from
        /// the three swatches; otherwise each car uses its own scheme from Cars.Index. Only the
        /// images change; the profile is left as it is.
        /// </summary>
        private void ReflectUIColorsToCarImages(bool CustomColors)
        {
            if (CustomColors)
            {
                CarColorScheme customScheme = new CarColorScheme();
                customScheme.Color1 = this.clrCarColor1.Background.ToColor();
                customScheme.Color2 = this.clrCarColor2.Background.ToColor();
                customScheme.Color3 = this.clrCarColor3.Background.ToColor();
                Car carVenom = new Car("venom", customScheme, Car.Transmission.Auto, string.Empty);
                Car carAvalanche = new Car("avalanche", customScheme, Car.Transmission.Auto, string.Empty);
                Car carDominator = new Car("dominator", customScheme, Car.Transmission.Auto, string.Empty);
                Car carPythonMenace = new Car("pythonmenace", customScheme, Car.Transmission.Auto, string.Empty);
                Car carSerpent = new Car("serpent", customScheme, Car.Transmission.Auto, string.Empty);

                imgLiveryVenom.Source = App.GetImageStream(carVenom.Image);
                imgLiveryAvalanche.Source = App.GetImageStream(carAvalanche.Image);
                imgLiveryDominator.Source = App.GetImageStream(carDominator.Image);
                imgLiveryPythonMenace.Source = App.GetImageStream(carPythonMenace.Image);
                imgLiverySerpent.Source = App.GetImageStream(carSerpent.Image);
            }
            else
            {
                // First throws when no car matches, so each of these five names must exist in
                // Cars.Index. The Python Menace lookup uses a space, while the Car is created with
                // "pythonmenace".
                Car carVenom = new Car("venom", Cars.Index.Where(item => item.CarName.EqualsNoCase("venom")).First().ColorScheme, Car.Transmission.Auto, string.Empty);
                Car carAvalanche = new Car("avalanche", Cars.Index.Where(item => item.CarName.EqualsNoCase("avalanche")).First().ColorScheme, Car.Transmission.Auto, string.Empty);
                Car carDominator = new Car("dominator", Cars.Index.Where(item => item.CarName.EqualsNoCase("dominator")).First().ColorScheme, Car.Transmission.Auto, string.Empty);
                Car carPythonMenace = new Car("pythonmenace", Cars.Index.Where(item => item.CarName.EqualsNoCase("python menace")).First().ColorScheme, Car.Transmission.Auto, string.Empty);
                Car carSerpent = new Car("serpent", Cars.Index.Where(item => item.CarName.EqualsNoCase("serpent")).First().ColorScheme, Car.Transmission.Auto, string.Empty);

                imgLiveryVenom.Source = App.GetImageStream(carVenom.Image);
                imgLiveryAvalanche.Source = App.GetImageStream(carAvalanche.Image);
                imgLiveryDominator.Source = App.GetImageStream(carDominator.Image);
                imgLiveryPythonMenace.Source = App.GetImageStream(carPythonMenace.Image);
                imgLiverySerpent.Source = App.GetImageStream(carSerpent.Image);
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Passes the clicked link's NavigateUri, as a string, to Process.Start.
            Process.Start((sender as Hyperlink).NavigateUri.ToString());
        }

        private void lnkEditControllerSetup_Click(object sender, RoutedEventArgs e)
        {
            // The event carries the controller combo's current Text, which is a layout name from
            // ControlSchemes.Index.
            ControllerSetupEditRequestEventArgs args = new ControllerSetupEditRequestEventArgs(this.optControllerSetup.Text);
            this.ControllerSetupEditRequested?.Invoke(this, args);
        }

        private void optControllerSetup_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same rule as the resolution combo: changes before the control has loaded, such as
            // those raised during its start-up, are ignored, and this handler is never detached.
            if (!this.IsLoaded)
            {
                return;
            }

            this.SetWorkspaceUnsaved();
        }

        private void optUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same IsLoaded guard, for the units combo box, which is also not detached during
            // loading.
            if (!this.IsLoaded)
            {
                return;
            }

            this.SetWorkspaceUnsaved();
        }

        private void btnGeneralChangePicture_MouseClick(object sender, EventArgs e)
        {
            this.ChangeProfileImage();
        }

        private void imgProfilePicture_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.ChangeProfileImage();
        }

        /// <summary>
        /// Lets the user pick an image file. Cancelling leaves everything unchanged. Otherwise the
        /// image is converted for the profile, shown at once, kept as TGA bytes on the profile and
        /// written to player.tga by the next SaveFile.
        /// </summary>
        private void ChangeProfileImage()
        {
            // Configure open file dialog box
            Microsoft.Win32.OpenFileDialog openFileWindow = new Microsoft.Win32.OpenFileDialog {
                Title = "Select new profile image",
                Multiselect = false,
                Filter = "Image files (*.jpg;*.png;*.gif;*.tga)|*.jpg;*.png;*.gif;*.tga",
            };

            // Show open file dialog box
            bool? result = openFileWindow.ShowDialog();

            // Process open file dialog box results
            if (result != true)
            {
                // ShowDialog returns true only when a file was picked; false and null both end
                // here.
                return;
            }

            // GenericBitmap turns the chosen file into the profile picture bitmap used both for
            // the preview and for the TGA bytes.
            System.Drawing.Bitmap selectedImage = GenericBitmap.CreateProfileImageBitmap(GenericBitmap.GetBitmapFromFile(openFileWindow.FileName));

            this.imgProfilePicture.Source = App.GetImageStream(selectedImage);

            byte[] rawTGAData = TGA.GenerateProfileImageByteArray(selectedImage);
            // The bytes stay on the profile and reach disk only when the profile is saved.
            this.profile.TGAData = rawTGAData;

            this.SetWorkspaceUnsaved();
        }

        public void FocusFirstField()
        {
            this.txtProfileName.Focus();
            // Selects the whole name so typing replaces it.
            this.txtProfileName.SelectAll();
        }

        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            // Shows the profile file in the file explorer, using FilePath as it stands.
            Shell.ExplorerSelectFile(this.Profile.FilePath);
        }

        /// <summary>
        /// Saves the raw text instead of the form. A one-shot handler is attached here and removed
        /// again when it fires; the flag keeps SaveTimer_Elapsed from saving the form on that tick.
        /// </summary>
        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            // The flag is set before the handler is attached and the timer started, so
            // SaveTimer_Elapsed already sees it on the first tick.
            this.rawConfigSavePending = true;
            // The raw handler is attached on each click and removed again inside
            // SaveTimerRawConfig_Elapsed.
            SaveTimer.Elapsed += this.SaveTimerRawConfig_Elapsed;
            SaveTimer.Start();

            // Only the raw config button shows progress; the seven section buttons keep their
            // labels until the save ends.
            this.btnRawConfigSave.Label = "Saving...";
        }

        /// <summary>
        /// Runs on a thread-pool thread. Stopping, detaching and clearing the flag happen here;
        /// everything that reads txtRawConfig or sets labels goes through the Dispatcher.
        /// </summary>
        private void SaveTimerRawConfig_Elapsed(object sender, ElapsedEventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Elapsed -= this.SaveTimerRawConfig_Elapsed;
            // Clearing the flag lets later ticks save the form again.
            this.rawConfigSavePending = false;

            this.Dispatcher.Invoke(new Action(() =>
            {
                this.btnRawConfigSave.Label = "Save";
                // The typed raw text replaces the profile's RawConfig, and SaveRaw writes it. The
                // form controls are not refilled from it here.
                this.Profile.RawConfig = this.txtRawConfig.Text;
                this.Profile.SaveRaw();
                // All seven section buttons are marked saved as well, and the unsaved flag on
                // WorkingItems.Profile is cleared.
                this.SetWorkspaceSaved();
            }));
        }
    }
}
