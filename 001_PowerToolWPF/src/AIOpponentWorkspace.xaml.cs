/*
 * Edits a single AI opponent profile in a WPF form and writes it to disk after a short delay.
 * Assigning AIOpponent copies the profile into the controls, user edits mark the workspace
 * unsaved, and a save copies the controls back into the profile before writing the file. All saves
 * share one System.Timers.Timer. A structured save runs in SaveTimer_Elapsed, while a raw-config
 * save attaches an extra one-shot handler and sets rawConfigSavePending so the structured handler
 * skips that tick. Timer ticks arrive on a thread-pool thread, so work on controls goes through
 * Dispatcher.Invoke.
 */
using System;
using System.Drawing;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using Extensions;
using LibCalvevik;
using Microsoft.Win32;

namespace PowerTool_WPF
{
  public partial class AIOpponentWorkspace : UserControl
  {
    /// <summary>
    /// Delay in milliseconds between a save request and the write, since
    /// System.Timers.Timer.Interval is in milliseconds.
    /// </summary>
    const int SAVE_TIMER_INTERVAL = 500;
    const string SELECT_ITEM = "Select an AI opponent";
    /// <summary>
    /// One timer per workspace, so a tick saves only this workspace's opponent.
    /// </summary>
    Timer SaveTimer = new Timer();
    /// <summary>
    /// Set while a raw config save waits on SaveTimer, so the tick leaves out the structured save.
    /// </summary>
    bool rawConfigSavePending;
    /// <summary>
    /// The profile being edited, or null when nothing is selected and the form is hidden.
    /// </summary>
    AIOpponent aiOpponent;

    /// <summary>
    /// Raised after each structured save. When the timer triggers the save, subscribers run on the
    /// timer's thread-pool thread rather than the UI thread.
    /// </summary>
    public event EventHandler AIOpponentChanged;

    public AIOpponentWorkspace()
    {
      // Without a running Application, the constructor skips InitializeComponent and the timer
      // wiring, so the control's fields stay unset.
      if (Application.Current == null)
        return;

      InitializeComponent();
      SaveTimer.Elapsed += new ElapsedEventHandler(SaveTimer_Elapsed);
      // The timer stays idle until a save is requested, and each request calls Start.
      SaveTimer.Stop();
      tabRawConfig.Visibility = Visibility.Hidden;
      ShowSelectItem();
    }

    public LibCalvevik.AIOpponent AIOpponent
    {
      get { return aiOpponent; }
      set
      {
        // A structured save still waiting on the timer is written first, to the opponent it was
        // asked for.
        if (SaveTimer.Enabled && !rawConfigSavePending)
        {
          SaveTimer.Stop();
          SaveFile();
        }
        // Handlers are detached before the controls are filled, so the programmatic text changes
        // do not mark the workspace unsaved. On the null branch they stay detached until a
        // non-null opponent is assigned.
        DisableFormValidationEvents();
        aiOpponent = value;
        if (aiOpponent == null)
        {
          ShowSelectItem();
          return;
        }
        wrkSpace.Visibility = Visibility.Visible;
        ReflectToInterface();
        ValidateForm();
        EnableFormValidationEvents();
        // A profile loaded from a file starts as saved, while a new one with no FilePath starts as
        // unsaved.
        if (aiOpponent.FilePath != null)
          SetWorkspaceSaved();
        else
          SetWorkspaceUnsaved();
      }
    }

    /// <summary>
    /// Recolours the three text boxes without calling SetWorkspaceUnsaved, unlike the TextChanged
    /// handlers that run the same checks.
    /// </summary>
    void ValidateForm()
    {
      FormatTextBoxValidation(txtFullName, IsValidName(txtFullName.Text));
      FormatTextBoxValidation(txtName, IsValidName(txtName.Text));
      FormatTextBoxValidation(txtDateOfBirth, IsValidDateOfBirth(txtDateOfBirth.Text));
    }

    void ShowSelectItem()
    {
      wrkSpace.Visibility = Visibility.Hidden;
      txtWorkspaceTitle.Text = SELECT_ITEM;
    }

    /// <summary>
    /// Writes both the shared WorkingItems flag and btnSave, so callers on the timer thread reach
    /// it through the Dispatcher.
    /// </summary>
    void SetWorkspaceSaved()
    {
      WorkingItems.AIOpponent.UnsavedChanges = false;
      btnSave.Label = "Saved";
      btnSave.Background = AppColors.ButtonChangesSaved;
    }

    void SetWorkspaceUnsaved()
    {
      WorkingItems.AIOpponent.UnsavedChanges = true;
      btnSave.Label = "Save?";
      btnSave.Background = AppColors.ButtonChangesUnsaved;
    }

    /// <summary>
    /// Each call adds one more subscription per control. The setter always calls
    /// DisableFormValidationEvents first so a handler never runs twice for one change.
    /// </summary>
    void EnableFormValidationEvents()
    {
      txtName.TextChanged += new TextChangedEventHandler(TxtName_TextChanged);
      txtFullName.TextChanged += new TextChangedEventHandler(TxtFullName_TextChanged);
      sliAggressiveness.ValueChanged += new EventHandler(SliAggressiveness_ValueChanged);
      sliEagerness.ValueChanged += new EventHandler(SliEagerness_ValueChanged);
      txtDateOfBirth.TextChanged += new TextChangedEventHandler(TxtDateOfBirth_TextChanged);
    }

    void SliEagerness_ValueChanged(object sender, EventArgs e)
    {
      SetWorkspaceUnsaved();
    }

    void SliAggressiveness_ValueChanged(object sender, EventArgs e)
    {
      SetWorkspaceUnsaved();
    }

    void DisableFormValidationEvents()
    {
      txtName.TextChanged -= new TextChangedEventHandler(TxtName_TextChanged);
      txtFullName.TextChanged -= new TextChangedEventHandler(TxtFullName_TextChanged);
      sliAggressiveness.ValueChanged -= new EventHandler(SliAggressiveness_ValueChanged);
      sliEagerness.ValueChanged -= new EventHandler(SliEagerness_ValueChanged);
      txtDateOfBirth.TextChanged -= new TextChangedEventHandler(TxtDateOfBirth_TextChanged);
    }

    void ReflectToInterface()
    {
      txtWorkspaceTitle.Text = aiOpponent.PlayerNickname;
      txtFullName.Text = aiOpponent.PlayerName;
      txtName.Text = aiOpponent.PlayerNickname;
      clrColor.Background = aiOpponent.PlayerColour.ToBrush();
      clrCarColor1.Background = aiOpponent.ColorScheme.Color1.ToBrush();
      clrCarColor2.Background = aiOpponent.ColorScheme.Color2.ToBrush();
      clrCarColor3.Background = aiOpponent.ColorScheme.Color3.ToBrush();
      // Slider values travel as strings, and ReflectToStructure parses them back with ToFloat.
      sliEagerness.StringValue = aiOpponent.Eagerness.ToString();
      sliAggressiveness.StringValue = aiOpponent.Aggressivness.ToString();
      txtDateOfBirth.Text = aiOpponent.PlayerBorn.ToString();

      // Previews are rendered as manual-transmission cars in the opponent's colours. Each image's
      // Tag keeps the car name that the click handlers use to find the next car.
      Car.Transmission t = Car.Transmission.Manual;
      Car Div3Car = new Car(aiOpponent.CarDivision3, aiOpponent.ColorScheme, t, "");
      Car Div2Car = new Car(aiOpponent.CarDivision2, aiOpponent.ColorScheme, t, "");
      Car Div1Car = new Car(aiOpponent.CarDivision1, aiOpponent.ColorScheme, t, "");
      Car Div0Car = new Car(aiOpponent.CarDivision0, aiOpponent.ColorScheme, t, "");

      imgDiv3Car.Source = App.GetImageStream(Div3Car.Image);
      imgDiv3Car.Tag = aiOpponent.CarDivision3;
      imgDiv2Car.Source = App.GetImageStream(Div2Car.Image);
      imgDiv2Car.Tag = aiOpponent.CarDivision2;
      imgDiv1Car.Source = App.GetImageStream(Div1Car.Image);
      imgDiv1Car.Tag = aiOpponent.CarDivision1;
      imgDiv0Car.Source = App.GetImageStream(Div0Car.Image);
      imgDiv0Car.Tag = aiOpponent.CarDivision0;
      lblCarDiv3.Text = aiOpponent.CarDivision3;
      lblCarDiv2.Text = aiOpponent.CarDivision2;
      lblCarDiv1.Text = aiOpponent.CarDivision1;
      lblCarDiv0.Text = aiOpponent.CarDivision0;

      imgMenuImage.Source = App.GetImageStream(aiOpponent.MenuImage);

      // For a profile on disk, the filename label is the path relative to Game.Folder, so
      // "<Folder>\sub\a.adp" shows as "sub\a.adp".
      if (aiOpponent.FilePath != null)
      {
        txtRawConfig.Text = aiOpponent.RawConfig;
        btnFilename.Label = aiOpponent.FilePath.Replace(Game.Folder + "\\", "");
        btnFilename.IsEnabled = true;
      }
      else // New unsaved profile
      {
        // A new profile has no file, so its raw text comes from CreateFromTemplate and the
        // filename button is disabled, since there is nothing to show in Explorer.
        txtRawConfig.Text = aiOpponent.CreateFromTemplate();
        btnFilename.Label = "Not saved yet";
        btnFilename.IsEnabled = false;
      }
    }

    /// <summary>
    /// Copies the controls back into aiOpponent. It is called only after IsFormValid passes, so the
    /// name fields are non-empty and the date text is eight characters long before ToInt runs.
    /// </summary>
    void ReflectToStructure()
    {
      aiOpponent.PlayerName = txtFullName.Text;
      aiOpponent.PlayerNickname = txtName.Text;
      aiOpponent.Eagerness = sliEagerness.StringValue.ToFloat();
      aiOpponent.Aggressivness = sliAggressiveness.StringValue.ToFloat();
      aiOpponent.PlayerBorn = txtDateOfBirth.Text.ToInt();
      aiOpponent.PlayerColour = clrColor.Background.ToColor();
      aiOpponent.ColorScheme.Color1 = clrCarColor1.Background.ToColor();
      aiOpponent.ColorScheme.Color2 = clrCarColor2.Background.ToColor();
      aiOpponent.ColorScheme.Color3 = clrCarColor3.Background.ToColor();
      aiOpponent.CarDivision3 = lblCarDiv3.Text;
      aiOpponent.CarDivision2 = lblCarDiv2.Text;
      aiOpponent.CarDivision1 = lblCarDiv1.Text;
      aiOpponent.CarDivision0 = lblCarDiv0.Text;
    }

    /// <summary>
    /// Only rejects an empty string, so a name made only of spaces passes.
    /// </summary>
    bool IsValidName(string name)
    {
      if (name.Length < 1)
        return false;

      return true;
    }

    /// <summary>
    /// Checks only the length, so "12345678" passes and "1234567" fails. Whether the characters are
    /// digits is not checked here.
    /// </summary>
    bool IsValidDateOfBirth(string dateOfBirth)
    {
      if (dateOfBirth.Length != 8)
        return false;

      return true;
    }

    void FormatTextBoxValidation(TextBox textBox, bool valid)
    {
      textBox.Background = valid ? AppColors.TextBoxValidDataBackground : AppColors.TextBoxInvalidDataBackground;
    }

    void TxtFullName_TextChanged(object sender, TextChangedEventArgs e)
    {
      var textBox = sender as TextBox;
      var valid = IsValidName(textBox.Text);
      FormatTextBoxValidation(textBox, valid);
      SetWorkspaceUnsaved();
    }

    void TxtName_TextChanged(object sender, TextChangedEventArgs e)
    {
      var textBox = sender as TextBox;
      var valid = IsValidName(textBox.Text);
      FormatTextBoxValidation(textBox, valid);
      SetWorkspaceUnsaved();

      // The title follows the nickname only while it is valid, so clearing the field leaves the
      // last non-empty title in place.
      if (valid)
        txtWorkspaceTitle.Text = textBox.Text;
    }

    void TxtDateOfBirth_TextChanged(object sender, TextChangedEventArgs e)
    {
      var textBox = sender as TextBox;
      var valid = IsValidDateOfBirth(textBox.Text);
      FormatTextBoxValidation(textBox, valid);
      SetWorkspaceUnsaved();
    }

    /// <summary>
    /// Applies the same three checks as ValidateForm and returns false at the first failing field.
    /// </summary>
    bool IsFormValid()
    {
      if (IsValidName(txtFullName.Text) == false)
        return false;
      if (IsValidName(txtName.Text) == false)
        return false;
      if (IsValidDateOfBirth(txtDateOfBirth.Text) == false)
        return false;

      return true;
    }

    /// <summary>
    /// Stopping before starting resets the countdown, so repeated requests within 500 ms push the
    /// write back and only one save happens.
    /// </summary>
    void TriggerAutoSaveTimer()
    {
      SaveTimer.Stop();
      SaveTimer.Interval = SAVE_TIMER_INTERVAL;
      SaveTimer.Start();
      btnSave.Label = "Saving...";
    }

    /// <summary>
    /// Runs on the timer thread after a tick, or synchronously from Save with a null argument. It
    /// returns without saving while a raw-config save owns the timer.
    /// </summary>
    void SaveTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      if (rawConfigSavePending)
        return;
      SaveTimer.Stop();
      SaveFile();
      AIOpponentChanged?.Invoke(this, EventArgs.Empty);

      // Dispatcher.Invoke blocks this thread until the UI thread has updated the button.
      Dispatcher.Invoke(new Action(() => { SetWorkspaceSaved(); }));
      WorkingItems.AIOpponent.UnsavedChanges = false;
    }

    /// <summary>
    /// A profile with a FilePath is saved in place. Otherwise a free name is built from the
    /// nickname in Game.AIOpponentsFolder with ".adp", the profile is written encrypted, and it is
    /// added to the shared AIOpponents index.
    /// </summary>
    void SaveFile()
    {
      if (aiOpponent.FilePath != null)
        aiOpponent.Save();
      else
      {
        string path = App.GetAutoIncrementedFileName(Game.AIOpponentsFolder, aiOpponent.PlayerNickname, ".adp");
        aiOpponent.Save(path, LibCalvevik.ConfigFile.OutputType.Encrypted);
        LibCalvevik.AIOpponents.Index.Add(aiOpponent);
      }

      // The picture is written only when no file of that name exists yet, so an existing image is
      // never overwritten. ChangeProfileImage picks an auto-incremented name so that a new picture
      // gets a fresh file.
      var PlayerGfxFile = Game.AIOpponentsFolder + @"\Gfx\" + aiOpponent.PlayerPicture;
      if (!File.Exists(PlayerGfxFile))
      {
        File.WriteAllBytes(PlayerGfxFile, aiOpponent.TGAData);
        aiOpponent.LoadImage();
      }
    }

    /// <summary>
    /// Saves at once, skipping the timer delay. If a raw-config save is pending, SaveTimer_Elapsed
    /// returns early, so only the form values are copied into the profile and nothing is written.
    /// </summary>
    public void Save()
    {
      if (IsFormValid())
      {
        ReflectToStructure();
        SaveTimer_Elapsed(this, null);
      }
      else
        App.ShowCantSaveDueToInvalidDataMessageBox("AI opponent");
    }

    /// <summary>
    /// The button and Ctrl+S both go through the debounced timer path rather than writing
    /// immediately.
    /// </summary>
    void BtnSave_MouseClick(object sender, EventArgs e)
    {
      if (IsFormValid())
      {
        ReflectToStructure();
        TriggerAutoSaveTimer();
      }
      else
        App.ShowCantSaveDueToInvalidDataMessageBox("AI opponent");
    }

    /// <summary>
    /// Shared by every colour border. Car previews are redrawn after any accepted colour, and a
    /// cancelled dialog leaves the colour and saved state unchanged.
    /// </summary>
    void clrAIOpponentColor_MouseDown(object sender, MouseButtonEventArgs e)
    {
      var border = (System.Windows.Controls.Border)sender;
      // The cast requires the border's background to be a SolidColorBrush.
      var color = ((SolidColorBrush)border.Background).Color;

      var dialog = new PowerTool_WPF.Windows.HelperDialogs.MotorColorPicker()
      {
        Color = color,
        Owner = Application.Current.MainWindow
      };
      dialog.ShowDialog();

      if (dialog.Result == true)
      {
        border.Background = new SolidColorBrush(dialog.ColorResult);
        ReflectUIColorsToCarImages();
        SetWorkspaceUnsaved();
      }
    }

    /// <summary>
    /// Builds the colour scheme from the borders rather than aiOpponent.ColorScheme, so the
    /// previews show colours that have not been saved yet.
    /// </summary>
    void ReflectUIColorsToCarImages()
    {
      var colorScheme = new CarColorScheme();
      colorScheme.Color1 = clrCarColor1.Background.ToColor();
      colorScheme.Color2 = clrCarColor2.Background.ToColor();
      colorScheme.Color3 = clrCarColor3.Background.ToColor();

      Car.Transmission t = Car.Transmission.Manual;
      Car Div3Car = new Car(aiOpponent.CarDivision3, colorScheme, t, "");
      Car Div2Car = new Car(aiOpponent.CarDivision2, colorScheme, t, "");
      Car Div1Car = new Car(aiOpponent.CarDivision1, colorScheme, t, "");
      Car Div0Car = new Car(aiOpponent.CarDivision0, colorScheme, t, "");
      imgDiv3Car.Source = App.GetImageStream(Div3Car.Image);
      imgDiv2Car.Source = App.GetImageStream(Div2Car.Image);
      imgDiv1Car.Source = App.GetImageStream(Div1Car.Image);
      imgDiv0Car.Source = App.GetImageStream(Div0Car.Image);
    }

    /// <summary>
    /// Either Ctrl key together with S triggers the same validation and debounced save as the Save
    /// button.
    /// </summary>
    void UserControl_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.S)
      {
        if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
        {
          BtnSave_MouseClick(sender, e);
          e.Handled = true;
        }
      }
    }

    void BtnChangePicture_MouseClick(object sender, EventArgs e)
    {
      ChangeProfileImage();
    }

    void imgMenuImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      ChangeProfileImage();
    }

    /// <summary>
    /// The chosen image is converted into a profile bitmap for display, and its TGA bytes are kept
    /// in aiOpponent. The file itself is written by the next SaveFile, under the name reserved here
    /// in the Gfx folder.
    /// </summary>
    void ChangeProfileImage()
    {
      var dialog = new OpenFileDialog();
      dialog.Title = "Select new profile image";
      dialog.Multiselect = false;
      dialog.Filter = "Image files (*.jpg;*.png;*.gif;*.tga)|*.jpg;*.png;*.gif;*.tga";

      var result = dialog.ShowDialog();
      if (result != true)
        return;

      Bitmap bitmap;
      bitmap = GenericBitmap.CreateProfileImageBitmap(GenericBitmap.GetBitmapFromFile(dialog.FileName));
      imgMenuImage.Source = App.GetImageStream(bitmap);

      aiOpponent.TGAData = TGA.GenerateProfileImageByteArray(bitmap);
      var picFilename = App.GetAutoIncrementedFileName(Game.AIOpponentsFolder + @"\Gfx", AIOpponent.PlayerNickname, ".tga");
      aiOpponent.PlayerPicture = Path.GetFileName(picFilename);

      SetWorkspaceUnsaved();
    }

    public void FocusFirstField()
    {
      txtName.Focus();
      txtName.SelectAll();
    }

    /// <summary>
    /// A left click moves to the next car in Cars.Index. With five cars, the car at index 4 gives 5
    /// % 5 = 0, wrapping to the first car. A name not found in the index leaves nextCarIndex at 0,
    /// which also selects the first car.
    /// </summary>
    void imgCar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      var carImage = sender as System.Windows.Controls.Image;
      var carName = carImage.Tag.ToString();
      int nextCarIndex = 0;

      for (int i = 0; i < Cars.Index.Count; i++)
      {
        if (Cars.Index[i].CarName.EqualsNoCase(carName))
        {
          nextCarIndex = i + 1;
          break;
        }
      }

      nextCarIndex = nextCarIndex % Cars.Index.Count;
      CycleCarImage(carImage, nextCarIndex);
    }

    void CycleCarImage(System.Windows.Controls.Image img, int nextCarIndex)
    {
      var carName = Cars.Index[nextCarIndex].CarName;

      var colorScheme = new CarColorScheme();
      colorScheme.Color1 = clrCarColor1.Background.ToColor();
      colorScheme.Color2 = clrCarColor2.Background.ToColor();
      colorScheme.Color3 = clrCarColor3.Background.ToColor();

      Car.Transmission t = Car.Transmission.Manual;
      Car aCar = new Car(carName, colorScheme, t, "");
      img.Source = App.GetImageStream(aCar.Image);
      img.Tag = carName;

      // The image's Name decides which division label receives the new car name.
      if (img.Name.EqualsNoCase("imgDiv0Car"))
        lblCarDiv0.Text = carName;
      if (img.Name.EqualsNoCase("imgDiv1Car"))
        lblCarDiv1.Text = carName;
      if (img.Name.EqualsNoCase("imgDiv2Car"))
        lblCarDiv2.Text = carName;
      if (img.Name.EqualsNoCase("imgDiv3Car"))
        lblCarDiv3.Text = carName;

      SetWorkspaceUnsaved();
    }

    /// <summary>
    /// A right click moves to the previous car. A car at index 0 gives -1, which becomes Count - 1,
    /// so with five cars it goes to index 4. A name not found in the index stays at 0.
    /// </summary>
    void imgCar_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      var carImage = sender as System.Windows.Controls.Image;
      var carName = carImage.Tag.ToString();
      int nextCarIndex = 0;

      for (int i = 0; i < Cars.Index.Count; i++)
      {
        if (Cars.Index[i].CarName.EqualsNoCase(carName))
        {
          nextCarIndex = i - 1;
          break;
        }
      }

      if (nextCarIndex == -1)
        nextCarIndex = Cars.Index.Count - 1;

      CycleCarImage(carImage, nextCarIndex);
    }

    void BtnFilename_MouseClick(object sender, EventArgs e)
    {
      // FilePath is null for an unsaved profile, but the button is disabled in that case.
      Shell.ExplorerSelectFile(AIOpponent.FilePath);
    }

    void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
    {
      SaveTimer.Stop();
      SaveTimer.Interval = SAVE_TIMER_INTERVAL;
      // The raw-config handler is added on top of SaveTimer_Elapsed, which stays attached but
      // skips its save while rawConfigSavePending is set. The handler unsubscribes itself on the
      // first tick.
      rawConfigSavePending = true;
      SaveTimer.Elapsed += new ElapsedEventHandler(SaveTimerRawConfig_Elapsed);
      SaveTimer.Start();
      btnRawConfigSave.Label = "Saving...";
    }

    /// <summary>
    /// SaveTimer_Elapsed was subscribed first, so on the same tick it runs first and sees the flag
    /// still set. Clearing the flag here lets later ticks perform structured saves again.
    /// </summary>
    void SaveTimerRawConfig_Elapsed(object sender, ElapsedEventArgs e)
    {
      SaveTimer.Stop();
      SaveTimer.Elapsed -= new ElapsedEventHandler(SaveTimerRawConfig_Elapsed);
      rawConfigSavePending = false;
      // txtRawConfig belongs to the UI thread, so reading it and relabelling the button happen
      // inside the Dispatcher call.
      Dispatcher.Invoke(new Action(() =>
      {
        btnRawConfigSave.Label = "Save";
        AIOpponent.RawConfig = txtRawConfig.Text;
        AIOpponent.SaveRaw();
        SetWorkspaceSaved();
      }));
    }

    /// <summary>
    /// Follows the same one-shot timer pattern as BtnRawConfigSave_MouseClick, but the handler
    /// writes the raw text to the existing FilePath unencrypted.
    /// </summary>
    void BtnRawConfigSaveUnencrypted_MouseClick(object sender, EventArgs e)
    {
      SaveTimer.Stop();
      SaveTimer.Interval = SAVE_TIMER_INTERVAL;
      rawConfigSavePending = true;
      SaveTimer.Elapsed += new ElapsedEventHandler(SaveTimerRawConfigUnencrypted_Elapsed);
      SaveTimer.Start();
      btnRawConfigSaveUnencrypted.Label = "Saving...";
    }

    void SaveTimerRawConfigUnencrypted_Elapsed(object sender, ElapsedEventArgs e)
    {
      SaveTimer.Stop();
      SaveTimer.Elapsed -= new ElapsedEventHandler(SaveTimerRawConfigUnencrypted_Elapsed);
      rawConfigSavePending = false;
      Dispatcher.Invoke(new Action(() =>
      {
        btnRawConfigSaveUnencrypted.Label = "Save Unencrypted";
        AIOpponent.RawConfig = txtRawConfig.Text;
        AIOpponent.SaveRaw(AIOpponent.FilePath, LibCalvevik.ConfigFile.OutputType.Unencrypted);
        SetWorkspaceSaved();
      }));
    }
  }
}
