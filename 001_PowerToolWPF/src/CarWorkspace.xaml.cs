/*
 * A WPF user control that shows one car's settings, gear ratios, wheel images and textures, and
 * can write its raw config text back. Setting the Car property drives everything: it detaches the
 * name-change handler, stores the car, fills every control through ReflectToInterface, reattaches
 * the handler and marks the workspace saved or unsaved. With no car set, only the "Select a car"
 * title shows. Both raw-config save buttons share one timer that delays the write by half a second
 * and then runs it on the UI thread. The developer controls start hidden and read-only.
 */
#pragma warning disable 1591

namespace PowerTool_WPF
{
    using LibCalvevik;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Extensions;

    /// <summary>
    /// Interaction logic for CarWorkspace.xaml
    /// </summary>
    public partial class CarWorkspace : UserControl
    {
        /// <summary>
        /// One timer per workspace, so a save started here leaves other workspaces' saves alone.
        /// </summary>
        private System.Timers.Timer SaveTimer = new System.Timers.Timer();

        /// <summary>
        /// Delay in milliseconds between the last save click and the write, since
        /// System.Timers.Timer.Interval is measured in milliseconds.
        /// </summary>
        private const int SAVE_TIMER_INTERVAL = 500;

        /// <summary>
        /// Title shown while the workspace is hidden because no car is loaded.
        /// </summary>
        private const String SELECT_ITEM = "Select a car";

        /// <summary>
        /// ReflectToInterface reads wheel images and the texture list from this pack, so it must be
        /// set before Car. If it is null when a car with texture or wheel names is shown, those
        /// lookups throw a NullReferenceException.
        /// </summary>
        public static readonly DependencyProperty TexturePackProperty = DependencyProperty.Register("TexturePack", typeof(TexturePack), typeof(CarWorkspace));
        public TexturePack TexturePack
        {
            get { return (TexturePack)GetValue(TexturePackProperty); }
            set { SetValue(TexturePackProperty, value); }
        }
        /// <summary>
        /// Registered without a change callback, so only the Car property setter below refreshes
        /// the form. A binding or a direct SetValue call stores the value without updating any
        /// control.
        /// </summary>
        public static readonly DependencyProperty CarProperty = DependencyProperty.Register("Car", typeof(LibCalvevik.Car), typeof(CarWorkspace));

        public CarWorkspace()
        {
            // Without a running Application, the constructor returns before InitializeComponent,
            // so the named controls stay null.
            if (Application.Current == null)
            {
                // design mode
                return;
            }

            InitializeComponent();

            // The workspace starts collapsed and locked down until a car is assigned.
            ShowSelectItem();
            DisableDeveloperMode();
        }

        /// <summary>
        /// Hides the properties toolbar, the gearing, specs and raw-config tabs, and both save
        /// buttons. It also makes the info and physics boxes read-only, but leaves the gearing
        /// boxes untouched.
        /// </summary>
        private void DisableDeveloperMode()
        {
            tbarProperties.Visibility = Visibility.Collapsed;

            tabCarGearing.Visibility = Visibility.Collapsed;
            tabCarSpecs.Visibility = Visibility.Collapsed;
            tabRawConfig.Visibility = Visibility.Collapsed;

            btnCarGearingSave.Visibility = Visibility.Collapsed;
            btnSave.Visibility = Visibility.Collapsed;

            txtCarName.IsReadOnly = true;
            txtCarDivision.IsReadOnly = true;

            txtCarWidth.IsReadOnly = true;
            txtCarHeight.IsReadOnly = true;
            txtCarLength.IsReadOnly = true;
            txtCarWeight.IsReadOnly = true;
            txtCarTopSpeed.IsReadOnly = true;
            txtCarAcceleration.IsReadOnly = true;
            txtCarHandling.IsReadOnly = true;
            txtCarTransmission.IsReadOnly = true;

            txtCarPhyWeight.IsReadOnly = true;
            txtCarPhyAccForce.IsReadOnly = true;
            txtCarPhyBrakeForce.IsReadOnly = true;
            txtCarPhyTurnForce.IsReadOnly = true;
            txtCarPhyCenterMass.IsReadOnly = true;
            txtCarPhyWheelFL.IsReadOnly = true;
            txtCarPhyWheelFR.IsReadOnly = true;
            txtCarPhyWheelBR.IsReadOnly = true;
            txtCarPhyWheelBL.IsReadOnly = true;
            txtCarPhySpringLength.IsReadOnly = true;
            txtCarPhySpringStrength.IsReadOnly = true;
        }

        /// <summary>
        /// Shows the toolbar, sets a hand cursor on the colour circles and unlocks the info and
        /// physics boxes. The three tabs and the two save buttons hidden above stay collapsed.
        /// </summary>
        private void EnableDeveloperMode()
        {
            tbarProperties.Visibility = Visibility.Visible;

            circleCarColor1.Cursor = System.Windows.Input.Cursors.Hand;
            circleCarColor2.Cursor = System.Windows.Input.Cursors.Hand;
            circleCarColor3.Cursor = System.Windows.Input.Cursors.Hand;

            txtCarPhyWeight.IsReadOnly = false;
            txtCarPhyAccForce.IsReadOnly = false;
            txtCarPhyBrakeForce.IsReadOnly = false;
            txtCarPhyTurnForce.IsReadOnly = false;
            txtCarPhyCenterMass.IsReadOnly = false;
            txtCarPhyWheelFL.IsReadOnly = false;
            txtCarPhyWheelFR.IsReadOnly = false;
            txtCarPhyWheelBR.IsReadOnly = false;
            txtCarPhyWheelBL.IsReadOnly = false;
            txtCarPhySpringLength.IsReadOnly = false;
            txtCarPhySpringStrength.IsReadOnly = false;

            txtCarName.IsReadOnly = false;
            txtCarDivision.IsReadOnly = false;
            txtCarWidth.IsReadOnly = false;
            txtCarHeight.IsReadOnly = false;
            txtCarLength.IsReadOnly = false;
            txtCarWeight.IsReadOnly = false;
            txtCarTopSpeed.IsReadOnly = false;
            txtCarAcceleration.IsReadOnly = false;
            txtCarHandling.IsReadOnly = false;
            txtCarTransmission.IsReadOnly = false;
        }

        public LibCalvevik.Car Car
        {
            get { return (LibCalvevik.Car)GetValue(CarProperty); }
            set
            {
                // lets not fire off the form validation events
                DisableFormValidationEvents();

                // The name handler is detached before the new value is stored. Otherwise, writing
                // txtCarName in ReflectToInterface would raise TextChanged and mark a freshly
                // loaded car as unsaved.
                SetValue(CarProperty, value);

                // On null, the handler stays detached and the workspace collapses. Name edits then
                // change nothing until another car is set.
                if (Car == null)
                {
                    this.ShowSelectItem();
                    return;
                }

                // Filled separately from ReflectToInterface, and read back by the raw-config save
                // handlers.
                txtRawConfig.Text = Car.RawConfig;
                // Shows the path relative to the game folder. A car with no path leaves the label
                // null.
                btnFilename.Label = Car.FilePath?.Replace(Game.Folder + "\\", "");

                this.wrkSpace.Visibility = Visibility.Visible;
                this.ReflectToInterface();
                this.ValidateForm();
                // Reattached only after the form is filled, so only later user edits flip the save
                // state. Each setter call removes one copy before adding one, so at most one copy
                // stays attached.
                this.EnableFormValidationEvents();

                // A car with a file path counts as saved on load. A car without one starts as
                // unsaved.
                if (Car.FilePath != null)
                {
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
            this.wrkSpace.Visibility = Visibility.Collapsed;
            this.txtWorkspaceTitle.Text = SELECT_ITEM;
        }

        private void SetWorkspaceSaved()
        {
            // Writes the shared UnsavedChanges flag on WorkingItems.Car; the button label and
            // colour mirror that flag.
            WorkingItems.Car.UnsavedChanges = false;

            this.btnSave.Label = "Saved";
            this.btnSave.Background = AppColors.ButtonChangesSaved;
        }

        private void SetWorkspaceUnsaved()
        {
            WorkingItems.Car.UnsavedChanges = true;

            this.btnSave.Label = "Save?";
            this.btnSave.Background = AppColors.ButtonChangesUnsaved;
        }

        private void EnableFormValidationEvents()
        {
            // Only the name box is wired, so edits in any other box leave the save state as it is.
            this.txtCarName.TextChanged += new TextChangedEventHandler(this.TxtCarName_TextChanged);
        }

        private void TxtCarName_TextChanged(object sender, TextChangedEventArgs e)
        {
            this.SetWorkspaceUnsaved();
        }

        private void DisableFormValidationEvents()
        {
            this.txtCarName.TextChanged -= new TextChangedEventHandler(TxtCarName_TextChanged);
        }

        /// <summary>
        /// Copies the car into the controls. Plain numbers go through ToString, composite physics
        /// values through ToSetting, and the title repeats the car name.
        /// </summary>
        private void ReflectToInterface()
        {
            txtWorkspaceTitle.Text = Car.CarName;
            txtCarName.Text = Car.CarName;
            txtCarDivision.Text = Car.Division.ToString();

            circleCarColor1.Background = Car.ColorScheme.Color1.ToBrush();
            circleCarColor2.Background = Car.ColorScheme.Color2.ToBrush();
            circleCarColor3.Background = Car.ColorScheme.Color3.ToBrush();

            txtCarWidth.Text = Car.Width.ToString();
            txtCarHeight.Text = Car.Height.ToString();
            txtCarLength.Text = Car.Length.ToString();
            txtCarWeight.Text = Car.Weight.ToString();

            imgCarMenuImage.Source = App.GetImageStream(Car.MenuImage);
            txtCarTopSpeed.Text = Car.TopSpeed.ToString();
            txtCarAcceleration.Text = Car.Acceleration.ToString();
            txtCarHandling.Text = Car.Handling.ToString();
            txtCarTransmission.Text = Car.Transm;

            txtCarPhyWeight.Text = Car.PhyWeight.ToString();
            txtCarPhyAccForce.Text = Car.PhyAccForce.ToString();
            txtCarPhyBrakeForce.Text = Car.PhyBrakeForce.ToString();
            txtCarPhyTurnForce.Text = Car.PhyTurnForce.ToString();
            txtCarPhyCenterMass.Text = Car.PhyCenterMass.ToSetting();
            txtCarPhyWheelFL.Text = Car.PhyWheelFL.ToSetting();
            txtCarPhyWheelFR.Text = Car.PhyWheelFR.ToSetting();
            txtCarPhyWheelBR.Text = Car.PhyWheelBR.ToSetting();
            txtCarPhyWheelBL.Text = Car.PhyWheelBL.ToSetting();

            txtCarPhySpringLength.Text = Car.PhySpringLength.ToString();
            txtCarPhySpringStrength.Text = Car.PhySpringStrength.ToString();

            txtCarGearingGears.Text = Car.Gears.ToString();
            txtCarGearingPhyMinRPM.Text = Car.PhyMinRPM.ToString();
            txtCarGearingPhyMaxRPM.Text = Car.PhyMaxRPM.ToString();

            // The gear-ratio setting is split on spaces: item 0 fills the reverse row and items 1
            // to 4 fill gears 1 to 4. For example, "-3.2 3.0 2.0 1.4 1.0" fills R and gears 1 to
            // 4. The string must hold at least five items, or the indexing throws.
            txtCarGearingRatioR.Text = Car.PhyGearRatio.ToSetting().Split(' ')[0];
            txtCarGearingRatio1.Text = Car.PhyGearRatio.ToSetting().Split(' ')[1];
            txtCarGearingRatio2.Text = Car.PhyGearRatio.ToSetting().Split(' ')[2];
            txtCarGearingRatio3.Text = Car.PhyGearRatio.ToSetting().Split(' ')[3];
            txtCarGearingRatio4.Text = Car.PhyGearRatio.ToSetting().Split(' ')[4];
            sliCarGearingGearR.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[0];
            sliCarGearingGear1.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[1];
            sliCarGearingGear2.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[2];
            sliCarGearingGear3.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[3];
            sliCarGearingGear4.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[4];

            // Gears of 5 or more shows the fifth row from item 5. With Gears of 4, the fifth and
            // sixth rows are hidden and the string needs only five items.
            if (Car.Gears > 4)
            {
                txtCarGearingRatio5.Text = Car.PhyGearRatio.ToSetting().Split(' ')[5];
                txtCarGearingRatio5.Visibility = Visibility.Visible;

                sliCarGearingGear5.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[5];
                sliCarGearingGear5.Visibility = Visibility.Visible;
            }
            else
            {
                // Clears the hidden text box; the hidden slider keeps whatever value it had
                // before.
                txtCarGearingRatio5.Text = "";
                txtCarGearingRatio5.Visibility = Visibility.Collapsed;

                sliCarGearingGear5.Visibility = Visibility.Collapsed;
            }

            // Gears of 6 needs seven items, indexes 0 to 6, in the ratio string.
            if (Car.Gears > 5)
            {
                txtCarGearingRatio6.Text = Car.PhyGearRatio.ToSetting().Split(' ')[6];
                txtCarGearingRatio6.Visibility = Visibility.Visible;

                sliCarGearingGear6.StringValue = Car.PhyGearRatio.ToSetting().Split(' ')[6];
                sliCarGearingGear6.Visibility = Visibility.Visible;
            }
            else
            {
                txtCarGearingRatio6.Text = "";
                txtCarGearingRatio6.Visibility = Visibility.Collapsed;

                sliCarGearingGear6.Visibility = Visibility.Collapsed;
            }

            // Each wheel image is replaced only when its texture name is set, so a car without one
            // keeps the image left by the previously shown car.
            if (Car.Wheel1TextureName != null)
            {
                // Texture names are upper-cased before the lookup, matching the upper-case keys
                // used for TexturePack.Textures below.
                CarWheelFrontLeft.Source = App.GetImageStream(this.TexturePack.GetTextureImage(Car.Wheel1TextureName.ToUpper()));
            }
            if (Car.Wheel2TextureName != null)
            {
                CarWheelFrontRight.Source = App.GetImageStream(this.TexturePack.GetTextureImage(Car.Wheel2TextureName.ToUpper()));
            }
            if (Car.Wheel3TextureName != null)
            {
                CarWheelRearLeft.Source = App.GetImageStream(this.TexturePack.GetTextureImage(Car.Wheel3TextureName.ToUpper()));
            }
            if (Car.Wheel4TextureName != null)
            {
                CarWheelRearRight.Source = App.GetImageStream(this.TexturePack.GetTextureImage(Car.Wheel4TextureName.ToUpper()));
            }

            // Rebuilt on every car change. Names not found in the pack are skipped without notice,
            // and each item's Tag keeps its texture for the selection handler.
            lstCarTextures.Items.Clear();
            foreach (String textureName in Car.TextureNames)
            {
                if (TexturePack.Textures.ContainsKey(textureName.ToUpper()))
                {
                    LibCalvevik.IFF texture = TexturePack.Textures[textureName.ToUpper()];
                    var item = new ListViewItem
                    {
                        Content = new TextureListViewItem(texture, false),
                        Width = 96,
                        Tag = texture,
                    };
                    lstCarTextures.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Copies only the name back into the car; other edited boxes are not written to it.
        /// </summary>
        private void ReflectToStructure()
        {
            Car.CarName = this.txtCarName.Text;
        }

        private void ValidateForm()
        {
        }

        private void LstCarTextures_SelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            var selector = sender as ListView;

            // Any count other than one is ignored, including the empty selection left after the
            // list is cleared.
            if (selector.SelectedItems.Count != 1)
            {
                return;
            }

            // The Tag holds the texture stored when ReflectToInterface built the item.
            LibCalvevik.IFF selectedItem = (selector.SelectedItem as ListViewItem).Tag as LibCalvevik.IFF;

            workspaceCarTexture.Texture = selectedItem;
        }

        private void circleCarColor_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Ctrl+S with either Ctrl key runs the same handler as the save button. Marking the
            // event handled stops it from routing further.
            if (e.Key == System.Windows.Input.Key.S)
            {
                if ((e.KeyboardDevice.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(System.Windows.Input.Key.RightCtrl)))
                {
                    BtnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }

        private void BtnSave_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            Shell.ExplorerSelectFile(Car.FilePath);
        }

        /// <summary>
        /// Each click stops the timer and restarts it, so rapid clicks lead to a single
        /// save. The handler is removed before it is attached, so repeated clicks leave it attached
        /// once, and the timer's fire removes it.
        /// </summary>
        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Elapsed -= SaveTimerRawConfig_Elapsed;
            SaveTimer.Elapsed += SaveTimerRawConfig_Elapsed;
            SaveTimer.Start();

            // The label returns to "Save" inside the elapsed handler, once the write has run.
            btnRawConfigSave.Label = "Saving...";
        }

        /// <summary>
        /// With no SynchronizingObject set, Elapsed runs on a thread-pool thread. Stopping first
        /// keeps the auto-resetting timer from firing again, and removing the handler lets the next
        /// click attach it fresh.
        /// </summary>
        private void SaveTimerRawConfig_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            SaveTimer.Stop();

            SaveTimer.Elapsed -= SaveTimerRawConfig_Elapsed;

            // Control access must go through the dispatcher. Invoke blocks the timer thread until
            // the text is read and saved on the UI thread.
            this.Dispatcher.Invoke(() =>
            {
                btnRawConfigSave.Label = "Save";

                Car.RawConfig = txtRawConfig.Text;
                // Called with no arguments here, while the unencrypted variant passes the car's
                // path and an explicit output type.
                Car.SaveRaw();

                this.SetWorkspaceSaved();
            });
        }

        private void BtnRawConfigSaveUnencrypted_MouseClick(object sender, EventArgs e)
        {
            // Shares SaveTimer with the other raw-config save. If that save is still pending, its
            // handler stays attached, so both handlers run and both writes happen when the timer
            // fires.
            SaveTimer.Stop();
            SaveTimer.Interval = SAVE_TIMER_INTERVAL;
            SaveTimer.Elapsed -= SaveTimerRawConfigUnencrypted_Elapsed;
            SaveTimer.Elapsed += SaveTimerRawConfigUnencrypted_Elapsed;
            SaveTimer.Start();

            btnRawConfigSaveUnencrypted.Label = "Saving...";
        }

        private void SaveTimerRawConfigUnencrypted_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            SaveTimer.Stop();

            SaveTimer.Elapsed -= SaveTimerRawConfigUnencrypted_Elapsed;

            this.Dispatcher.Invoke(() =>
            {
                btnRawConfigSaveUnencrypted.Label = "Save Unencrypted";

                Car.RawConfig = txtRawConfig.Text;
                // Writes to the car's current path using the Unencrypted output type, then marks
                // the workspace saved like the other save.
                Car.SaveRaw(Car.FilePath, LibCalvevik.ConfigFile.OutputType.Unencrypted);

                this.SetWorkspaceSaved();
            });
        }

        private void BtnChangePicture_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        private void BtnExtractMesh_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }
    }
}
