using Extensions;
using LibCalvevik;
using Microsoft.Win32;
using PowerTool_WPF.Properties;
using PowerTool_WPF.Windows.HelperDialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using System.Windows.Input;

namespace PowerTool_WPF
{
	public partial class MainWindow : Window
	{
		#region Backup related methods

		private static void BackupGhosts(string tempFolder)
		{
			DirectoryInfo newFolder = Directory.CreateDirectory(tempFolder + "\\Demos");

			// Build a list of local player names
			List<string> playerNames = new List<string>();
			// Several profiles can share a player name, so each name is kept only once.
			foreach(Profile profile in Profiles.Index)
				if(!playerNames.Contains(profile.PlayerName))
					playerNames.Add(profile.PlayerName);

			foreach(string filePath in Directory.EnumerateFiles(Game.GhostsFolder, "*.mde"))
			{
				Ghost ghost = new Ghost(filePath);

				// Determine if the ghost belongs to a local profile
				bool ourCar = false;
				// A ghost is copied when any of its player names matches a local profile; files
				// matching no profile are skipped.
				foreach(string player in playerNames)
					if(ghost.PlayerNames.Contains(player))
						ourCar = true;

				if(ourCar)
				{
					string fileName = Path.GetFileName(filePath);
					// File.Copy does not overwrite, so the backup folder must start without these
					// files or the copy throws.
					File.Copy(filePath, newFolder.FullName + "\\" + fileName);
				}
			}
		}

		private static void BackupHighscores(string tempFolder)
		{
			// Create a list of distinct highscore file paths for the local profiles
			List<string> paths = new List<string>();
			// Profiles can share a hiscore folder; listing each path once avoids copying the same
			// files twice, which would throw.
			foreach(Profile profile in Profiles.Index)
				if(!paths.Contains(profile.HiscoresPath))
					paths.Add(profile.HiscoresPath);

			foreach(string path in paths)
			{
				// The same relative path is used under the backup folder and under the game
				// folder, so the backup keeps the game's layout.
				DirectoryInfo newFolder = Directory.CreateDirectory(tempFolder + "\\" + path);
				foreach(string filePath in Directory.EnumerateFiles(Game.Folder + "\\" + path))
				{
					// Only .cl, .cr and .mhi files are taken, with case ignored.
					if(Path.GetExtension(filePath).EqualsNoCase(".cl")
						|| Path.GetExtension(filePath).EqualsNoCase(".cr")
						|| Path.GetExtension(filePath).EqualsNoCase(".mhi"))
					{
						string fileName = Path.GetFileName(filePath);
						File.Copy(filePath, newFolder.FullName + "\\" + fileName);
					}
				}
			}
		}

		private static void BackupProfilesAndControllerSetups(string tempFolder)
		{
			DirectoryInfo newFolder = Directory.CreateDirectory(tempFolder + "\\Game");
			foreach(string filePath in Directory.EnumerateFiles(Game.ProfilesFolder))
			{
				// Only .cfg and .clo files are copied; all land in one "Game" folder.
				if(Path.GetExtension(filePath).EqualsNoCase(".cfg")
					|| Path.GetExtension(filePath).EqualsNoCase(".clo"))
				{
					string fileName = Path.GetFileName(filePath);
					File.Copy(filePath, newFolder.FullName + "\\" + fileName);
				}
			}
		}

		#endregion


		#region Settings UI-related methods

		private void ShowCalvevikFolder()
		{
			txtCalvevikFolder.Text = Game.Folder ?? "";
			MarkCalvevikFolderValidity();
		}

		private void PopulateUIVersions()
		{
			lblCalvevikVersion.Text = Installation.ReleaseVersion + Installation.UpgradePath();
		}

		private void MarkCalvevikFolderValidity()
		{
			txtCalvevikFolder.Background = Installation.IsInstallationFolder(txtCalvevikFolder.Text)
				? AppColors.TextBoxValidDataBackground
				: AppColors.TextBoxInvalidDataBackground;
		}

		private void TxtCalvevikFolder_TextChanged(object sender, TextChangedEventArgs e)
		{
			MarkCalvevikFolderValidity();
		}

		private void TxtCalvevikFolder_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if(e.Key == System.Windows.Input.Key.Return)
				ApplyCalvevikFolder(txtCalvevikFolder.Text);
		}

		private void TxtCalvevikFolder_LostFocus(object sender, RoutedEventArgs e)
		{
			ApplyCalvevikFolder(txtCalvevikFolder.Text);
		}

		private void BtnSettingsPickCalvevikFolder_MouseClick(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog()
			{
				Title = "Browse for motor.exe in your Calvevik folder",
				Filter = "Calvevik (motor.exe)|motor.exe",
				Multiselect = false,
			};
			if(dialog.ShowDialog() != true)
				return;

			// Setting Text raises TextChanged, which only recolours the box; the apply call is
			// still needed.
			txtCalvevikFolder.Text = Path.GetDirectoryName(dialog.FileName);
			ApplyCalvevikFolder(txtCalvevikFolder.Text);
		}

		private void ApplyCalvevikFolder(string folder)
		{
			// Text and focus events can fire before the window has loaded; nothing is applied
			// until then.
			if(!IsLoaded)
				return;

			// Normalised so typed and picked paths compare equal, e.g.
			// "\"C:\\Games\\Calvevik\\\"" becomes "C:\\Games\\Calvevik".
			folder = folder.Trim().StripQuotesIfFound().TrimEnd('\\');
			// Return and LostFocus both call this, so an unchanged folder returns here instead of
			// reloading everything twice.
			if(folder.EqualsNoCase(appliedCalvevikFolder ?? ""))
				return;

			// On failure the saved setting and Game.Folder keep their previous values.
			if(!Installation.Use(folder))
			{
				SetStatusMessage("No motor.exe in that folder, so nothing was loaded.");
				return;
			}

			Settings.Default.CalvevikFolder = Installation.Path;
			Settings.Default.Save();

			Game.Folder = Installation.Path;
			AppState.WorkingFolderSet = true;
			// Storing Installation.Path rather than the typed text means the next comparison uses
			// the path Installation settled on.
			appliedCalvevikFolder = Installation.Path;

			// Reloads game data only after Game.Folder points at the new installation.
			LoadData();
		}

		private void sliHighscoresAutoConsolidate_ValueChanged(object sender, EventArgs e)
		{
			if(!IsLoaded)
				return;

			// The slider gives a string; only "on", in any case, counts as enabled.
			HiScores.AutoConsolidate = (sender as StringSlider).StringValue.EqualsNoCase("on") ? true : false;
			Settings.Default.HiScoresAutoConsolidate = HiScores.AutoConsolidate;
			Settings.Default.Save();

			lblStatusAutoConsolidate.Background = HiScores.AutoConsolidate
				? new SolidColorBrush(Colors.ForestGreen)
				: new SolidColorBrush(Colors.Transparent);
			lblStatusAutoConsolidate.Content = HiScores.AutoConsolidate ? "ON" : "OFF";
		}

		private void sliGhostsAutoRename_ValueChanged(object sender, EventArgs e)
		{
			if(!IsLoaded)
				return;

			Ghosts.AutoRename = (sender as StringSlider).StringValue.EqualsNoCase("on") ? true : false;
			Settings.Default.GhostsAutoRename = Ghosts.AutoRename;
			Settings.Default.Save();

			lblStatusAutoRename.Background = Ghosts.AutoRename
				? new SolidColorBrush(Colors.ForestGreen)
				: new SolidColorBrush(Colors.Transparent);
			lblStatusAutoRename.Content = Ghosts.AutoRename ? "ON" : "OFF";
		}

		private void sliHubUploadHighscores_ValueChanged(object sender, EventArgs e)
		{
			if(!IsLoaded)
				return;

			HiScores.AutoUpload = (sender as StringSlider).StringValue.EqualsNoCase("on") ? true : false;
			Settings.Default.HiScoresAutoUpload = HiScores.AutoUpload;
			Settings.Default.Save();

			lblStatusAutoUploadHiScores.Background = HiScores.AutoUpload
				? new SolidColorBrush(Colors.ForestGreen)
				: new SolidColorBrush(Colors.Transparent);
		}

		private void sliHubUploadGhosts_ValueChanged(object sender, EventArgs e)
		{
			if(!IsLoaded)
				return;

			Ghosts.AutoUpload = (sender as StringSlider).StringValue.EqualsNoCase("on") ? true : false;
			Settings.Default.GhostsAutoUpload = Ghosts.AutoUpload;
			Settings.Default.Save();

			lblStatusAutoUploadGhosts.Background = Ghosts.AutoUpload
				? new SolidColorBrush(Colors.ForestGreen)
				: new SolidColorBrush(Colors.Transparent);
		}

		private void BtnSettingsPickBitmapEditor_MouseClick(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog()
			{
				Title = "Browse for bitmap editor",
				Filter = "Executable Files (*.exe)|*.exe",
				Multiselect = false,
			};
			if(dialog.ShowDialog() == true)
				txtTextureEditorPath.Text = dialog.FileName;
		}

		private void BtnSettingsPickAudioEditor_MouseClick(object sender, EventArgs e)
		{
			OpenFileDialog dialog = new OpenFileDialog()
			{
				Title = "Browse for audio editor",
				Filter = "Executable Files (*.exe)|*.exe",
				Multiselect = false,
			};
			if(dialog.ShowDialog() == true)
				txtAudioEditorPath.Text = dialog.FileName;
		}

		private void sliHubEnabled_ValueChanged(object sender, EventArgs e)
		{
			if(!IsLoaded)
				return;

			App.HubEnabled = (sender as StringSlider).StringValue.EqualsNoCase("on") ? true : false;
			Settings.Default.HubEnabled = App.HubEnabled;
			Settings.Default.Save();

			// Online state follows the setting straight away, before dependent controls are shown
			// or hidden.
			Hub.IsOnline = App.HubEnabled;

			ToggleHubFeatureVisibility();
		}

		private void ToggleHubFeatureVisibility()
		{
			// Computed once from Hub.IsOnline so every hub-dependent control gets the same
			// visibility.
			Visibility hubVisibility = Hub.IsOnline ? Visibility.Visible : Visibility.Collapsed;

			// Scores
			tabHighscoresOnlineLeaderboards.Visibility	= hubVisibility;
			btnHighscoresDetailsUpload.Visibility		= hubVisibility;

			// Ghosts
			tabGhostsOnlineArchive.Visibility		= NOT_READY_YET; // Not ready yet!
			tabGhostsOnlineChallenges.Visibility	= NOT_READY_YET; // Not ready yet!
			btnGhostsLocalUpload.Visibility = hubVisibility;

			// Multiplayer
			tabMultiplayerPreviousRaces.Visibility = NOT_READY_YET; // Not ready yet!

			// Automatic uploads control stuff
			lblStatusAutoUploadLabel.Visibility			= hubVisibility;
			lblStatusAutoUploadGhosts.Visibility		= hubVisibility;
			lblStatusAutoUploadHiScores.Visibility		= hubVisibility;
		}

		private void optMultiplayerStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(!IsLoaded)
				return;

			ComboBox cb = sender as ComboBox;
			if(cb == null)
				return;
			if(cb.SelectedItem == null)
				return;

			ComboBoxItem item = cb.SelectedItem as ComboBoxItem;
			if(item.Tag == null)
				return;

			// The Tag string is both persisted and mapped to a status, so the labels, setting and
			// status stay in step.
			string value = (string)item.Tag;
			UpdateMultiplayerStatusLabels(value);

			Settings.Default.MultiplayerStatus = value;
			Settings.Default.Save();

			ApplyMultiplayerStatus(MultiplayerStatusFromTag(value));
		}

		/// <summary>
		/// This method *only* updates the explanation text labels for each new selection.
		/// For the actual reactive status changes, see ApplyMultiplayerStatus().
		/// </summary>
		private void UpdateMultiplayerStatusLabels(string selectedValue)
		{
			string tooltip = "";
			switch(selectedValue)
			{
				case "offline":
					lblStatusMultiplayer.Content = "Offline";
					lblStatusMultiplayer.Background = MULTIPLAYER_STATUS_GRAY;
					tooltip = "This app will just leave you alone!";
					// Line breaks shape the tooltip; the inline explanation uses the same text on
					// one line.
					lblMultiplayerStatusExplanation.Text = tooltip.Replace("\r\n", " ");
					break;

				case "invisible":
					lblStatusMultiplayer.Content = "Invisible (But Notify Me)";
					lblStatusMultiplayer.Background = MULTIPLAYER_STATUS_RED;
					tooltip = "This app will constantly watch the Calvevik servers for online players\r\nand notify you when someone goes online.";
					lblMultiplayerStatusExplanation.Text = tooltip.Replace("\r\n", " ");
					break;

				case "away":
					lblStatusMultiplayer.Content = "Away (Send Auto-Message)";
					lblStatusMultiplayer.Background = MULTIPLAYER_STATUS_ORANGE;
					tooltip = "This app will let you know if someone joins a server, and automatically\r\nsend them a pre-defined message. Online players will see the message in the\r\nchat as if you typed it. If they reply, this app will notify you,\r\nallowing you to chat directly.";
					lblMultiplayerStatusExplanation.Text = tooltip.Replace("\r\n", " ");
					break;

				case "available":
					lblStatusMultiplayer.Content = "Available";
					lblStatusMultiplayer.Background = MULTIPLAYER_STATUS_GREEN;
					tooltip = "This will signal to other users of this app that you're available to race.\r\nIf other players join the server or send chat messages in the lobby, this app will notify you,\r\nallowing you to chat directly or join the lobby in Calvevik.";
					lblMultiplayerStatusExplanation.Text = tooltip.Replace("\r\n", " ");
					break;
			}
			// An unknown value leaves the labels unchanged and sets an empty tooltip.
			lblStatusMultiplayer.ToolTip = tooltip;
		}

		private void sliHandleProtocol_ValueChanged(object sender, EventArgs e)
		{
			if(!IsLoaded)
				return;

			// The setting is saved before the system handler is registered or removed, so it is
			// kept even if that call throws.
			Settings.Default.HandleCalvevikURLs = sliHandleProtocol.StringValue.EqualsNoCase("on");
			Settings.Default.Save();

			if(Settings.Default.HandleCalvevikURLs)
				Shell.EnableProtocolHandler();
			else
				Shell.DisableProtocolHandler();
		}

		#endregion


		#region Controller setups

		public void PopulateControllerSetupList()
		{
			// Reset all list items inside the listbox
			ListView lv = lstControlSchemes;
			lv.Items.Clear();

			// Repopulate the list box
			foreach(ControlScheme controllerSetup in ControlSchemes.Index)
			{
				ListViewItem lvi = new ListViewItem();
				lvi.Content = controllerSetup.LayoutName;
				lvi.Tag = controllerSetup;
				lv.Items.Add(lvi);
			}
		}

		private void WorkspaceShowControllerSetup(ControlScheme controllerSetup, object previouslySelectedItem = null)
		{
			bool unsavedChangesCheckPassed = true;

			// Check if there are unsaved changes, ask the user what to do on each, take action
			if(WorkingItems.ControllerSetup.UnsavedChanges == true)
			{
				// Result -1 means cancel, 1 means save first; any other value drops the changes
				// and goes on.
				int result = App.AskToSaveUnsavedChangesBefore("moving on to a different controller setup").Result;

				// If user clicks Cancel, then we bail out of changing the selection.
				if(result == -1)
					unsavedChangesCheckPassed = false;
				// If they tell us to save, go ahead and save to the same file it's currently loaded from.
				else if(result == 1)
					(WorkingItems.ControllerSetup.Workspace as ControlWorkspace).Save();
			}

			// If the user cancelled the check due to unsaved changes, we back out on this selection operation
			if(!unsavedChangesCheckPassed)
			{
				CancelControllerSetupListViewSelectionChange(previouslySelectedItem);
			}
			// If proceeding with the selection change, update the workspace with the selected controller setup
			else
			{
				workspaceControllerSetup.ControllerSetup = controllerSetup;
				WorkingItems.ControllerSetup.WorkingFile = controllerSetup;
				WorkingItems.ControllerSetup.Workspace = workspaceControllerSetup;
				// Removed before it is attached again on each switch, so one change event triggers
				// the refresh once.
				workspaceControllerSetup.ControllerSetupChanged -= WorkspaceControllerSetup_ControllerSetupChanged;
				workspaceControllerSetup.ControllerSetupChanged += WorkspaceControllerSetup_ControllerSetupChanged;

				// Called directly so the list reflects the selected setup at once, without waiting
				// for the workspace to raise the event.
				WorkspaceControllerSetup_ControllerSetupChanged(this, null);
			}
		}

		private void CancelControllerSetupListViewSelectionChange(object previouslySelectedItem)
		{
			// Undo the selection change without triggering a new callback event
			ListView lv = lstControlSchemes;
			// Detaching the handler keeps the restore from raising SelectionChanged and asking
			// about unsaved changes a second time.
			lv.SelectionChanged -= LstControllerSetups_SelectionChanged;

			if(previouslySelectedItem == null)
				lv.UnselectAll();
			else
				lv.SelectedItem = previouslySelectedItem;

			lv.SelectionChanged += LstControllerSetups_SelectionChanged;
		}

		private void WorkspaceControllerSetup_ControllerSetupChanged(object sender, EventArgs e)
		{
			// When the workspace signals that the controller setup has changed, update the displayed list thingy
			Dispatcher.Invoke(new Action(() =>
			{
				ListView lv = lstControlSchemes;
				// Walks the index rather than the list, so setups present in the index but not yet
				// listed, such as a newly saved one, get added as new rows.
				foreach(ControlScheme setup in ControlSchemes.Index)
				{
					// Update the name being displayed, if found
					bool foundMatch = false;
					foreach(ListViewItem lvi in lv.Items)
					{
						ControlScheme listedSetup = lvi.Tag as ControlScheme;
						if(listedSetup == setup)
						{
							foundMatch = true;
							lvi.Content = listedSetup.LayoutName;

							// Handle special cases: newly saved files require selecting
							if(workspaceControllerSetup.ControllerSetup == listedSetup)
							{
								if(!lvi.IsSelected)
								{
									// Selecting while repopulating the list would otherwise
									// trigger the workspace to switch to this controller setup.
									// We don't want that ... we're already there.
									bool previousUnsavedChanges = WorkingItems.ControllerSetup.UnsavedChanges;
									WorkingItems.ControllerSetup.UnsavedChanges = false;
									lvi.IsSelected = true;
									WorkingItems.ControllerSetup.UnsavedChanges = previousUnsavedChanges;
								}
							}
						}
					}
					if(!foundMatch)
					{
						// Add new list view item for this newfangled controller setup!
						ListViewItem lvi = new ListViewItem()
						{
							Content = setup.LayoutName,
							Tag = setup
						};
						lv.Items.Add(lvi);
					}
				}
			}));
		}

		private void LstControllerSetups_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ListView lv = sender as ListView;
			btnControllerSetupDelete.IsEnabled = lv.SelectedItems.Count == 1;
			btnControllerSetupDuplicate.IsEnabled = lv.SelectedItems.Count == 1;

			// Zero or several selected rows clear the workspace; Delete and Duplicate need exactly
			// one.
			if(lv.SelectedItems.Count != 1)
			{
				WorkspaceShowControllerSetup(null);
				return;
			}

			ListViewItem lvi = lv.SelectedItem as ListViewItem;
			// RemovedItems[0] is the row to go back to if the user cancels at the unsaved-changes
			// prompt; null clears the selection instead.
			object previouslySelectedItem = (e.RemovedItems.Count > 0) ? e.RemovedItems[0] : null;
			ControlScheme controllerSetup = lvi.Tag as ControlScheme;
			WorkspaceShowControllerSetup(controllerSetup, previouslySelectedItem);
		}

		private void BtnControllerSetupDelete_MouseClick(object sender, EventArgs e)
		{
			ListView lv = lstControlSchemes;
			if(lv.SelectedItems.Count != 1)
				return;

			ListViewItem lvi = lv.SelectedItem as ListViewItem;
			ControlScheme controllerSetup = lvi.Tag as ControlScheme;
			string controllerSetupName = controllerSetup.LayoutName;

			// Get confirmation, returning immediately if user cancels
			if(ConfirmControllerSetupDeletion(controllerSetupName).Result != 1)
				return;

			// User wants to delete the controller setup ... so let's do it!
			File.Delete(controllerSetup.FilePath);
			// The file is deleted before the row and index entry go, so if deletion throws, the
			// list still shows the setup. The selection handler is detached meanwhile, so it
			// neither asks to save the deleted setup nor lists it again; its unsaved changes go
			// with it.
			lv.SelectionChanged -= LstControllerSetups_SelectionChanged;
			lv.Items.Remove(lvi);
			ControlSchemes.Index.Remove(controllerSetup);
			workspaceControllerSetup.ControllerSetup = null;
			WorkingItems.ControllerSetup.UnsavedChanges = false;
			lv.SelectionChanged += LstControllerSetups_SelectionChanged;
		}

		private MotorMessageBox ConfirmControllerSetupDeletion(string controllerSetupName)
		{
			MotorMessageBox dialog = new MotorMessageBox()
			{
				MessageTitle = "But it was a good controller setup...",
				MessageHeading = "Really delete?",
				Message = "Are you sure you want to delete the entry for '" + controllerSetupName
					+ "'? If you want to use it later, you will have to re-create it!",
				Buttons = MessageBoxButtons.YesNo,
				Owner = this,
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
			};
			dialog.ShowDialog();
			return dialog;
		}

		private void BtnControllerSetupNew_MouseClick(object sender, EventArgs e)
		{
			ListView lv = lstControlSchemes;
			if(lv == null)
				return;

			// Clearing the selection with the handler attached would call
			// WorkspaceShowControllerSetup(null) and could prompt before the new setup is shown.
			lv.SelectionChanged -= LstControllerSetups_SelectionChanged;
			lv.UnselectAll();
			lv.SelectionChanged += LstControllerSetups_SelectionChanged;

			ControlScheme newControllerSetup = ControlScheme.FromScratch();
			WorkspaceShowControllerSetup(newControllerSetup);
		}

		private void BtnControllerSetupDuplicate_MouseClick(object sender, EventArgs e)
		{
			ListView lv = lstControlSchemes;
			if(lv == null)
				return;

			ListViewItem lvi = lv.SelectedItem as ListViewItem;
			if(lvi == null)
				return;

			ControlScheme setupToCopy = lvi.Tag as ControlScheme;
			if(setupToCopy == null)
				return;

			lv.SelectionChanged -= LstControllerSetups_SelectionChanged;
			lv.UnselectAll();
			lv.SelectionChanged += LstControllerSetups_SelectionChanged;

			ControlScheme newControllerSetup = ControlScheme.CopyOf(setupToCopy);
			WorkspaceShowControllerSetup(newControllerSetup);
		}

		#endregion


		#region Profiles

		private bool IsPopulating { get; set; }

		private void ShowProfileWorkspace()
		{
			tabProfiles.IsSelected = true;
			tabSettingsProfiles.IsSelected = true;
		}

		public void PopulateProfilesList()
		{
			// WorkspaceShowProfile reads this flag; it must be cleared on every exit, including
			// the early return below.
			IsPopulating = true;

			ShowCalvevikFolder();
			PopulateUIVersions();


			// Removed before it is added, so repeated population leaves one copy of the handler
			// attached.
			optMultiplayerStatus.SelectionChanged -= optMultiplayerStatus_SelectionChanged;
			optMultiplayerStatus.SelectionChanged += optMultiplayerStatus_SelectionChanged;


			ListView lv = lstProfiles;
			if(lv == null)
			{
				IsPopulating = false;
				return;
			}

			lv.Items.Clear();

			foreach(Profile profile in Profiles.Index)
			{
				LibCalvevik.Car playerCar = new LibCalvevik.Car(profile.CarName, profile.ColorScheme, LibCalvevik.Car.Transmission.Auto);
				ProfileListViewItem lvi = new ProfileListViewItem(profile.ProfileName, Path.GetFileName(profile.FilePath), playerCar);

				ListViewItem item = new ListViewItem()
				{
					Content = lvi,
					Tag = profile
				};

				lv.Items.Add(item);

				// The active profile is always the one stored as calvevik.cfg in the profiles
				// folder, whatever its name.
				if(profile.FilePath.EqualsNoCase(Game.ProfilesFolder + "\\calvevik.cfg"))
				{
					item.IsSelected = true;
					lvi.Active = true;
				}
			}

			// The workspace opens on the active profile even if no row ends up selected.
			workspaceProfile.Profile = LibCalvevik.Profiles.defaultProfile;

			IsPopulating = false;
		}

		private void WorkspaceShowProfile(Profile profile, object previouslySelectedItem = null)
		{
			bool unsavedChangesCheckPassed = true;

			// Check if there are unsaved changes, ask the user what to do on each, take action
			if(WorkingItems.Profile.UnsavedChanges == true)
			{
				int result = App.AskToSaveUnsavedChangesBefore("moving on to a different profile").Result;

				// If user clicks Cancel, then we bail out of changing the selection.
				if(result == -1)
					unsavedChangesCheckPassed = false;
				// If they tell us to save, go ahead and save to the same file it's currently loaded from.
				else if(result == 1)
					(WorkingItems.Profile.Workspace as ProfileWorkspace).Save();
			}

			// If the user cancelled the check due to unsaved changes, we back out on this selection operation
			if(!unsavedChangesCheckPassed)
			{
				CancelProfileListViewSelectionChange(previouslySelectedItem);
			}
			// If proceeding with the selection change, update the workspace with the selected profile
			else
			{
				workspaceProfile.Profile = profile;
				WorkingItems.Profile.WorkingFile = profile;
				WorkingItems.Profile.Workspace = workspaceProfile;

				// While the list is being filled, the workspace is updated but the change handler
				// is not hooked or run, since the list is still being rebuilt.
				if(!IsPopulating)
				{
					workspaceProfile.ProfileChanged += WorkspaceProfile_ProfileChanged;
					WorkspaceProfile_ProfileChanged(this, null);
				}
			}
		}

		private void CancelProfileListViewSelectionChange(object previouslySelectedItem)
		{
			// Undo the selection change without triggering a new callback event
			ListView lv = lstProfiles;
			lv.SelectionChanged -= LstSettingsProfiles_SelectionChanged;

			if(previouslySelectedItem == null)
				lv.UnselectAll();
			else
				lv.SelectedItem = previouslySelectedItem;

			lv.SelectionChanged += LstSettingsProfiles_SelectionChanged;
		}

		private void WorkspaceProfile_ProfileChanged(object sender, EventArgs e)
		{
			// When the workspace signals that the profile has changed, update the displayed list thingy
			Dispatcher.Invoke(new Action(() =>
			{
				ListView lv = lstProfiles;
				// Walks the index so a newly saved profile missing from the list is appended
				// instead of only having its title refreshed.
				foreach(Profile profile in Profiles.Index)
				{
					// Update the name being displayed, if found
					bool foundMatch = false;
					foreach(ListViewItem lvi in lv.Items)
					{
						Profile listedProfile = lvi.Tag as Profile;
						if(listedProfile == profile)
						{
							foundMatch = true;
							(lvi.Content as ProfileListViewItem).ProfileTitle = listedProfile.ProfileName;

							// Handle special cases: newly saved files require selecting
							if(workspaceProfile.Profile == listedProfile)
							{
								if(!lvi.IsSelected)
								{
									// Selecting while repopulating the list would otherwise
									// trigger the workspace to switch to this profile.
									// We don't want that ... we're already there.
									bool previousUnsavedChanges = WorkingItems.Profile.UnsavedChanges;
									WorkingItems.Profile.UnsavedChanges = false;
									lvi.IsSelected = true;
									WorkingItems.Profile.UnsavedChanges = previousUnsavedChanges;
								}
							}
						}
					}

					if(!foundMatch)
					{
						// Add new list view item for this newfangled profile!
						LibCalvevik.Car playerCar = new LibCalvevik.Car(profile.CarName, profile.ColorScheme, LibCalvevik.Car.Transmission.Auto);
						ProfileListViewItem profileListViewItem = new ProfileListViewItem(profile.ProfileName, Path.GetFileName(profile.FilePath), playerCar);

						ListViewItem lvi = new ListViewItem()
						{
							Content = profileListViewItem,
							Tag = profile
						};

						lv.Items.Add(lvi);
					}
				}
			}));
		}

		private void LstSettingsProfiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ListView lv = lstProfiles;
			if(lv == null)
				return;

			btnProfilesDelete.IsEnabled = lv.SelectedItems.Count == 1;
			btnProfilesDuplicate.IsEnabled = lv.SelectedItems.Count == 1;
			btnSettingsActivateProfile.IsEnabled = lv.SelectedItems.Count == 1;

			if(lv.SelectedItems.Count != 1)
			{
				WorkspaceShowProfile(null);
				return;
			}

			ListViewItem lvi = lv.SelectedItem as ListViewItem;
			object previouslySelectedItem = (e.RemovedItems.Count > 0) ? e.RemovedItems[0] : null;
			Profile profile = lvi.Tag as Profile;

			WorkspaceShowProfile(profile, previouslySelectedItem);

			// Hack to make the "Filename Filter" (ghosts page) look more awesome
			filterGhostsLocalAllJustMine.Text = "Just Mine (" + profile.PlayerName + ")";
			filterGhostsLocalAllJustMine.Tag = profile.PlayerName;
		}

		private void BtnSettingsActivateProfile_MouseClick(object sender, EventArgs e)
		{
			ActivateProfile();
		}

		private void lstProfiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			ActivateProfile();
		}

		private void BtnProfilesNew_MouseClick(object sender, EventArgs e)
		{
			CreateNewProfile();
		}

		private void BtnProfilesDuplicate_MouseClick(object sender, EventArgs e)
		{
			DuplicateProfile();
		}

		private void BtnProfilesDelete_MouseClick(object sender, EventArgs e)
		{
			DeleteProfile();
		}

		private void ActivateProfile()
		{
			ListView lv = lstProfiles;
			if(lv == null)
				return;
			if(lv.SelectedItems.Count != 1)
				return;
			ListViewItem li = lv.SelectedItem as ListViewItem;
			if(li == null)
				return;
			Profile newPlayer = li.Tag as Profile;
			if(newPlayer == null)
				return;

			string oldActivePath = Game.ProfilesFolder + "\\calvevik.cfg";
			string newActivePath = newPlayer.FilePath;
			// Only the profile stored as calvevik.cfg is the active one, so picking it again
			// changes nothing and nothing is moved.
			if(newPlayer.FilePath.EqualsNoCase(oldActivePath))
				return;

			// Generate a file path for the previously active profile, named after its profile name
			string oldFilepath = Game.ProfilesFolder + "\\" + Profiles.defaultProfile.ProfileName + ".cfg";

			// Swap the calvevik.cfg file BETWEEN the old and new player file paths
			File.Move(oldActivePath, oldFilepath);
			// If this second move fails, the old active profile has already been renamed and no
			// file is left at calvevik.cfg.
			File.Move(newActivePath, oldActivePath);

			//  Finally update things to represent the new Player object
			newPlayer.FilePath = oldActivePath;
			Profiles.defaultProfile.FilePath = oldFilepath;
			Profiles.profileNames[newPlayer.ProfileName] = Path.GetFileName(newPlayer.FilePath);
			Profiles.profileNames[Profiles.defaultProfile.ProfileName] = Path.GetFileName(Profiles.defaultProfile.FilePath);
			LibCalvevik.Profiles.defaultProfile = newPlayer;
			newPlayer.MakeActive();
			LibCalvevik.Profiles.WriteProfilesConf();


			// Hack to make the "Filename Filter" (ghosts page) look more awesome
			filterGhostsLocalAllJustMine.Tag = newPlayer.PlayerName;

			// Update other owners in the list
			foreach(ListViewItem lvitem in lv.Items)
			{
				ProfileListViewItem profLVI = lvitem.Content as ProfileListViewItem;
				profLVI.Active = false;
				Profile prof = lvitem.Tag as Profile;
				profLVI.ProfileTitle = prof.ProfileName;
				profLVI.ProfileFileName = Path.GetFileName(prof.FilePath);
			}

			// Update new owner in the list
			(li.Content as ProfileListViewItem).Active = true;
		}

		private void CreateNewProfile()
		{
			ListView lv = lstProfiles;
			if(lv == null)
				return;

			// Don't trigger the regular work area routines on this cancel operation
			lv.SelectionChanged -= LstSettingsProfiles_SelectionChanged;
			lv.UnselectAll();
			lv.SelectionChanged += LstSettingsProfiles_SelectionChanged;

			Profile newPlayer = LibCalvevik.Profile.FromScratch();
			WorkspaceShowProfile(newPlayer);
			workspaceProfile.FocusFirstField();
		}

		#endregion

	}
}
