using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PowerTool_WPF.Windows.HelperDialogs;
using LibCalvevik;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Drawing.Text;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Image = System.Drawing.Image;
using Extensions;
using PowerTool_WPF.Properties;
using System.Timers;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Threading;
using PowerTool_WPF.Windows;
using static PowerTool_WPF.ProfileWorkspace;
using System.Linq.Expressions;
using System.Windows.Media.Animation;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // --------------------------------------------------------------------------------

#if DEBUG
        const Visibility VISIBLE_ONLY_IN_DEBUG = Visibility.Visible;
#else
        const Visibility VISIBLE_ONLY_IN_DEBUG = Visibility.Collapsed;
#endif
        const Visibility NOT_READY_YET = Visibility.Collapsed;

        string appliedCalvevikFolder;
        TexturePack carTextures;

        // --------------------------------------------------------------------------------

        GhostFilter ghostsLocalFilter = new GhostFilter();
        FontFamily selectedFilterFontFamily = new FontFamily("Segoe UI SemiBold");

        GridLength ghostListPaneHiddenWidth = new GridLength(0);
        GridLength ghostListPaneWidth;

        HiScoreFilter hiscoresDetailsFilter = new HiScoreFilter();
        /// <summary>
        /// This is the number of entries shown in each top list.
        /// </summary>
        int howMany = 10;
        HiScoreFilter onlineHiscoresDetailsFilter = new HiScoreFilter();

        // --------------------------------------------------------------------------------

        string[] clipTitles = new string[] { "Clip", "Publisher Logo", "Developer Logo", "Game Intro", "Division 3 Winner", "Division 2 Winner",
                                               "Division 1 Winner", "Good Racing", "Loser", "Grand Champion" };

        // --------------------------------------------------------------------------------

        #region Texture Editor

        private System.Timers.Timer tmrHiColorTextureListTypingBuffer = new System.Timers.Timer();
        private string bfrHiColorTextureListTyping = "";
        private System.Timers.Timer tmrLoColorTextureListTypingBuffer = new System.Timers.Timer();
        private string bfrLoColorTextureListTyping = "";

        private List<FileSystemWatcher> TextureEditWatchers = new List<FileSystemWatcher>();

        #endregion

        //

        #region Multiplayer (status box)

        SolidColorBrush MULTIPLAYER_STATUS_GRAY = new SolidColorBrush(Colors.LightSlateGray);
        SolidColorBrush MULTIPLAYER_STATUS_RED = new SolidColorBrush(Colors.OrangeRed);
        SolidColorBrush MULTIPLAYER_STATUS_ORANGE = new SolidColorBrush(Colors.DarkOrange);
        SolidColorBrush MULTIPLAYER_STATUS_GREEN = new SolidColorBrush(Colors.ForestGreen);

        /// <summary>
        /// These fields are volatile because they are read from lobby callback threads as well as
        /// the UI thread.
        /// </summary>
        private volatile Object multiplayerStatusBox = MultiplayerStatus.Offline;
        private volatile string multiplayerAutoMessage = "Hey! I'll be available to race later!";

        /// <summary>
        /// These collections are keyed by ServerConnection and used by the multiplayer status
        /// logic.
        /// </summary>
        private readonly HashSet<ServerConnection> autoJoinedConnections = new HashSet<ServerConnection>();
        private readonly Dictionary<ServerConnection, string> pendingSendOnJoin = new Dictionary<ServerConnection, string>();
        private readonly Dictionary<ServerConnection, Dictionary<string, int>> multiplayerBalloonCounts = new Dictionary<ServerConnection, Dictionary<string, int>>();

        /// <summary>
        /// The chat line sent on joining a lobby while Available, so the game does not count this
        /// app's player as ready to race.
        /// </summary>
        const string MULTIPLAYER_NOTREADY_COMMAND = "/notready";
        private System.Windows.Forms.NotifyIcon multiplayerNotifyIcon;

        #endregion

        // --------------------------------------------------------------------------------

        public MainWindow()
        {
            InitializeComponent();

            // When a protocol link was handled on startup, the window opens minimized. Otherwise
            // the app only ends on an explicit shutdown, so closing or minimizing the window
            // doesn't end the process behind the tray icon.
            if (App.HandledProtocolOnStartup)
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            }
            else
            {
                System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Caps the height at the maximized work area of the primary screen, so a maximized
                // window doesn't cover the taskbar.
                this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
                this.Show(); 
            }

            // Visibility
            TabHighscoreEditor.Visibility = VISIBLE_ONLY_IN_DEBUG;
            wrkSpaceTrackModding.Visibility = Visibility.Collapsed;
            workspaceProfile.ControllerSetupEditRequested += WorkspaceProfile_ControllerSetupEditRequested;
            btnModdingCarsNewMod.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tbarModdingTrackProperties.Visibility = VISIBLE_ONLY_IN_DEBUG;

            tabGhostsOnlineChallenges.Visibility = NOT_READY_YET;
            tabGhostsOnlineArchive.Visibility = NOT_READY_YET;
            tabMultiplayerPreviousRaces.Visibility = NOT_READY_YET;
            btnGhostsLocalSplice.Visibility = NOT_READY_YET;
            tabMultiplayerDedicatedServer.Visibility = NOT_READY_YET;
            btnHighscoresOnlineFetchFromLeaderboard.Visibility = NOT_READY_YET;
            btnModdingTracksNewMod.Visibility = NOT_READY_YET;

            // Mod stuff
            tabModdingDeveloper.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tabModdingTextures.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tabModdingTracksAIPaths.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tabModdingTracksSurfaces.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tabModdingTracksRawConfig.Visibility = VISIBLE_ONLY_IN_DEBUG;
            btnModdingCarsNewMod.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tabModdingTracks2.Visibility = VISIBLE_ONLY_IN_DEBUG;
            tabModdingMaterials.Visibility = VISIBLE_ONLY_IN_DEBUG;

            // Disable track editing.
            txtTrackName.IsReadOnly = true;
            txtTrackDivision.IsReadOnly = true;
            txtTrackLocation.IsReadOnly = true;
            txtTrackLength.IsReadOnly = true;
            txtTrackLengthUS.IsReadOnly = true;
            txtTrackLaps.IsReadOnly = true;
            txtTrackBasePath.IsReadOnly = true;
            txtTrackFileName.IsReadOnly = true;
            txtTrackCollisionName.IsReadOnly = true;
            txtTrackTexturePath.IsReadOnly = true;
            txtTrackSplineName.IsReadOnly = true;

            // Self explanatory.
            SetBranding();

            // Load settings.
            txtTextureEditorPath.TextChanged -= TxtTextureEditorPath_TextChanged;
            txtAudioEditorPath.TextChanged -= TxtAudioEditorPath_TextChanged;
            txtTextureEditorPath.Text = Properties.Settings.Default.TextureEditorPath;
            txtAudioEditorPath.Text = Properties.Settings.Default.AudioEditorPath;
            txtTextureEditorPath.TextChanged += TxtTextureEditorPath_TextChanged;
            txtAudioEditorPath.TextChanged += TxtAudioEditorPath_TextChanged;

            settingMultiplayerHub.Text = Properties.Settings.Default.MultiplayerHub;
            Hub.urlBase = Properties.Settings.Default.MultiplayerHub;

            sliHubEnabled.StringValue = Properties.Settings.Default.HubEnabled ? "On" : "Off";
            Hub.IsOnline = Properties.Settings.Default.HubEnabled;
            ToggleHubFeatureVisibility();

            sliHandleProtocol.StringValue = Properties.Settings.Default.HandleCalvevikURLs ? "On" : "Off";

            Ghosts.AutoRename = Properties.Settings.Default.GhostsAutoRename;
            sliGhostsAutoRename.StringValue = Ghosts.AutoRename ? "On" : "Off";
            lblStatusAutoRename.Background = (Ghosts.AutoRename ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent));
            lblStatusAutoRename.Content = (Ghosts.AutoRename ? "ON" : "OFF");

            Ghosts.AutoUpload = Properties.Settings.Default.GhostsAutoUpload;
            sliHubUploadGhosts.StringValue = Ghosts.AutoUpload ? "On" : "Off";
            lblStatusAutoUploadGhosts.Background = (Ghosts.AutoUpload ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent));

            HiScores.AutoConsolidate = Properties.Settings.Default.HiScoresAutoConsolidate;
            sliHighscoresAutoConsolidate.StringValue = HiScores.AutoConsolidate ? "On" : "Off";
            lblStatusAutoConsolidate.Background = (HiScores.AutoConsolidate ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent));
            lblStatusAutoConsolidate.Content = (HiScores.AutoConsolidate ? "ON" : "OFF");

            HiScores.AutoUpload = Properties.Settings.Default.HiScoresAutoUpload;
            sliHubUploadHighscores.StringValue = HiScores.AutoUpload ? "On" : "Off";
            lblStatusAutoUploadHiScores.Background = (HiScores.AutoUpload ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent));

            // Must run before the check below, because it sets AppState.WorkingFolderSet. Without
            // a found install, no data is loaded at all.
            GetCalvevikFolder();

            // A calvevik://ADDRESS:PORT link starts the game joined to that server.
            if (App.HandledProtocolOnStartup && AppState.WorkingFolderSet)
            {
                Uri link = new Uri(Environment.GetCommandLineArgs()[1]);
                Game.JoinLobby(link.Host, link.Port);
            }

            // Populate lists.
            if (AppState.WorkingFolderSet)
            {
                LoadData();
            }

            InitializeTrayIcon();
            this.StateChanged += MainWindow_StateChanged;
        }

        /// <summary>
        /// Each toggle sets the library flag and saves the setting right away, then updates the
        /// matching slider and status label so all three agree.
        /// </summary>
        private void LblStatusAutoUploadHiScores_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            HiScores.AutoUpload = !HiScores.AutoUpload;
            Settings.Default.HiScoresAutoUpload = HiScores.AutoUpload;
            Settings.Default.Save();
            sliHubUploadHighscores.StringValue = HiScores.AutoUpload ? "On" : "Off";
            lblStatusAutoUploadHiScores.Background = (HiScores.AutoUpload ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent));
        }

        private void LblStatusAutoUploadGhosts_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Ghosts.AutoUpload = !Ghosts.AutoUpload;
            Settings.Default.GhostsAutoUpload = Ghosts.AutoUpload;
            Settings.Default.Save();
            sliHubUploadGhosts.StringValue = Ghosts.AutoUpload ? "On" : "Off";
            lblStatusAutoUploadGhosts.Background = (Ghosts.AutoUpload ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent));
        }

        /// <summary>
        /// The status text shown is mapped to a combo index. The order is Available=0, Offline=1,
        /// Invisible=2, Away=3. Text that doesn't match exactly changes nothing.
        /// </summary>
        private void StatusBarItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            StatusBarItem statusBarItem = sender as StatusBarItem;

            switch (statusBarItem.Content as string)
            {
                case "Offline":
                    optMultiplayerStatus.SelectedIndex = 1;
                    break;

                case "Invisible (But Notify Me)":
                    optMultiplayerStatus.SelectedIndex = 2;
                    break;

                case "Away (Send Auto-Message)":
                    optMultiplayerStatus.SelectedIndex = 3;
                    break;

                case "Available":
                    optMultiplayerStatus.SelectedIndex = 0;
                    break;
            }
        }

        private void LblStatusVersion_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            tabAbout.IsSelected = true;
        }

        private void SetBranding()
        {
            lblAboutAppName.Text = "Calvevik PowerTool";
            var appVersion = "Version 3.0";
            lblAboutAppVersion.Text = appVersion;
            lblStatusVersion.Content = appVersion;
        }

        // ----------------------------------------------------------

        ///
        /// Event handling (i.e., redirects & pass-through calls) goes here
        ///

        // ----------------------------------------------------------

        private void WorkspaceProfile_ControllerSetupEditRequested(object sender, ControllerSetupEditRequestEventArgs e)
        {
            string controllerName = e.ControllerName;

            tabProfiles.IsSelected = true;
            tabProfilesControllerSetups.IsSelected = true;

            // Every item whose text equals the name gets selected. If no item matches, nothing is
            // selected.
            foreach (ListViewItem listViewItem in lstControlSchemes.Items)
            {
                if (listViewItem.Content.ToString().Equals(controllerName))
                {
                    listViewItem.IsSelected = true;
                }
            }
        }

        // ----------------------------------------------------------

        private void GetCalvevikFolder()
        {
            // Auto-detection comes first. The saved folder is tried only when detection finds
            // nothing, and a path that was found is written back to settings for the next start.
            Installation.Detect();
            if (Installation.Path == null)
            {
                Installation.Use(Properties.Settings.Default.CalvevikFolder);
            }

            if (Installation.Path != null)
            {
                Properties.Settings.Default.CalvevikFolder = Installation.Path; Properties.Settings.Default.Save();
            }
            // This takes the settings value even when no install was found, so Game.Folder can
            // hold an old saved path while WorkingFolderSet is false.
            LibCalvevik.Game.Folder = Properties.Settings.Default.CalvevikFolder;

            AppState.WorkingFolderSet = (Installation.Path != null);

            appliedCalvevikFolder = Installation.Path;
            ShowCalvevikFolder();
        }

        private void SetStatusMessage(string message)
        {
            lblStatusMessage.Content = message;
            App.DoEvents();
        }

        private void LoadData()
        {
            // LoadData adds this handler with += and never removes it first, so running LoadData
            // more than once would attach it again each time.
            workspaceTrack.WorkspaceStatusUpdated += WorkspaceTrack_WorkspaceStatusUpdated;
            // The DoEvents call here and in SetStatusMessage pumps the UI, so each step's status
            // text paints during this long synchronous load on the UI thread.
            App.DoEvents();
            SetStatusMessage("Loading profiles...");
            ControlSchemes.Load(Game.ProfilesFolder);
            Profiles.Load(Game.ProfilesFolder); Profiles.activeProfile = Profiles.defaultProfile;
            string playerName = Profiles.activeProfile?.PlayerName; filterGhostsLocalAllJustMine.Text = $"Just Mine" + (playerName is null ? "" : $" ({playerName})"); filterGhostsLocalAllJustMine.Tag = playerName;

            SetStatusMessage("Loading materials...");
            App.Materials = Materials.Load();

            SetStatusMessage("Loading tracks...");
            Tracks.Load(Game.TracksFolder);

            SetStatusMessage("Loading cars...");
            Cars.Load(Game.CarsFolder);

            SetStatusMessage("Loading best lap times...");
            BLTs.Load(Game.HiScoresFolder);

            SetStatusMessage("Loading best race times...");
            BRTs.Load(Game.HiScoresFolder);
            // Best lap and race times must be loaded before this list is filled.
            PopulateHighscoresList();

            SetStatusMessage("Loading rankings...");
            lstTrackRankings.Children.Clear();

            HiScores.Load();
            // Sets the default laps filter before the top lists are built from it.
            hiscoresDetailsFilter.Laps = "BLMM00";
            PopulateTopLists();

            SetStatusMessage("Loading server bookmarks...");
            ServerBookmarks.Load(Game.AddressbookFolder);

            SetStatusMessage("Loading horns...");
            Horns.Load(Game.HornsFolder);

            SetStatusMessage("Loading ghosts...");
            Ghosts.Load();

            SetStatusMessage("Loading AI opponents...");
            AIOpponents.Load(Game.AIOpponentsFolder);

            SetStatusMessage("Loading leagues...");
            Leagues.Load(Game.LeaguesFolder);

            SetStatusMessage("Loading mods...");
            ModPackages.Load(Game.Folder + "\\Mods");

            SetStatusMessage("Loading...");
            PopulateMaterialList();
            PopulateControllerSetupList();
            PopulateProfilesList();
            PopulateCarsList();
            PopulateTracksList();
            PopulateLeagueList();
            PopulateGhostList();
            PopulateBookmarkList();
            PopulateHornsList();
            PopulateAIOpponentList();
            PopulateModsList();

            SetStatusMessage("Loading complete.");

            PopulateOnlineTopLists();

            // Each handler is removed before it is added, so a later LoadData attaches it only
            // once and events never fire twice.
            HiScore.StatusChanged -= HiScore_StatusChanged;
            HiScore.StatusChanged += HiScore_StatusChanged;

            Ghosts.StatusChanged -= HiScore_StatusChanged;
            Ghosts.StatusChanged += HiScore_StatusChanged;

            HiScores.StatusChanged -= HiScores_StatusChanged;
            HiScores.StatusChanged += HiScores_StatusChanged;

            HiScores.HiScoresRefreshed -= HiScores_HiScoresRefreshed;
            HiScores.HiScoresRefreshed += HiScores_HiScoresRefreshed;

            HiScores.BestLapTimeChanged -= HiScores_BestLapTimeChanged;
            HiScores.BestLapTimeChanged += HiScores_BestLapTimeChanged;

            HiScores.BestRaceTimeChanged -= HiScores_BestRaceTimeChanged;
            HiScores.BestRaceTimeChanged += HiScores_BestRaceTimeChanged;

            Ghosts.NewGhostFound -= Ghosts_NewGhostFound;
            Ghosts.NewGhostFound += Ghosts_NewGhostFound;

            // Watching starts only after all handlers are attached, so no change event arrives
            // before something is there to handle it.
            HiScores.Watch();
            Ghosts.Watch();

            // Detect dgVoodoo2 settings so that we know where to store our materials.
            DgVoodooConfig.Detect();

            // Connect to multiplayer server, if there is one.
            InitializeMultiplayerStatus();
        }

        private void WorkspaceTrack_WorkspaceStatusUpdated(object sender, WorkspaceStatusUpdateEventArgs e)
        {
            SetStatusMessage(e.Message);
        }

        /// <summary>
        /// Lobby updates can arrive off the UI thread. The status logic runs on the calling thread,
        /// and only the list item update is sent to the Dispatcher. Each stage catches and logs its
        /// own errors, so one failure doesn't stop the other or end the connection thread.
        /// </summary>
        private void ServerConnection_ServerLobbyReplied(object sender, LibCalvevik.LobbyUpdateEventArgs e)
        {
            // Route every lobby update through the multiplayer status logic.
            try { ProcessLobbyForStatus(e.ServerConnection, e.LobbyInfo); }
            catch (Exception ex) { LibCalvevik.Log.Message(MethodInfo.GetCurrentMethod(), ex.Message); }

            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var item = e.ServerConnection.ServerListViewItem as ServerListViewItem;

                        workspaceServerBookmark.RefreshLobby();

                        // The lobby view is refreshed even for a connection that has no list item.
                        if (item == null) return;

                        // A null LobbyInfo means the server did not answer, and it is shown as
                        // offline.
                        if (e.LobbyInfo == null)
                        {
                            item.Status = $"Offline";
                            return;
                        }

                        int count = e.LobbyInfo.PlayerList.CountOnlinePlayers();

                        // With players online, their names are listed. With none, the current
                        // track and lap count are shown instead.
                        item.Status = count > 0 ?
                            $"Online, {count} player(s): {e.LobbyInfo.PlayerList.GetOnlinePlayerNames()}" :
                            $"Online, {count} player(s). Current track {e.LobbyInfo.PlayerList.TrackName}, {e.LobbyInfo.PlayerList.Laps} lap(s)";
                    }
                    catch (Exception ex) { LibCalvevik.Log.Message(MethodInfo.GetCurrentMethod(), ex.Message); }
                });
            }
            catch (Exception ex) { LibCalvevik.Log.Message(MethodInfo.GetCurrentMethod(), ex.Message); }
        }

        /// <summary>
        /// Watcher callbacks come from a background thread, so the record file is read and the
        /// label is set inside Dispatcher.Invoke.
        /// </summary>
        private void HiScores_BestRaceTimeChanged(FileChangedEventArgs args)
        {
            this.Dispatcher.Invoke(() =>
            {
                BRT brt = new BRT(args.FilePath);
                string status = $"New personal Best Race Time ({brt.Time.SecondsToMinutes()}) in {Tracks.normalizedTrackName(brt.TrackName)}!";
                SetStatusMessage(status.AddCongrats());
            });
        }

        private void HiScores_BestLapTimeChanged(FileChangedEventArgs args)
        {
            this.Dispatcher.Invoke(() =>
            {
                BLT blt = new BLT(args.FilePath);
                string status = $"New personal Best Lap Time ({blt.Time.SecondsToMinutes()}) in {Tracks.normalizedTrackName(blt.TrackName)}!";
                SetStatusMessage(status.AddCongrats());
            });
        }

        private void Ghosts_NewGhostFound(NewGhostFoundEventArgs args)
        {
            this.Dispatcher.Invoke(() =>
            {
                try
                {
                    // A ghost file that can't be parsed, for example one still being written, is
                    // only logged. This keeps the exception from escaping the dispatcher call and
                    // ending the app.
                    Ghost ghost = new Ghost(args.FilePath, true, false);
                    GhostPlayer p = ghost.RecordingPlayer;
                    // RecordingPlayer can be null, and a fallback text is shown instead.
                    string playerName = p is null ? "an unknown player" : $"{p.PlayerName} ({p.TeamName})";
                    lblStatusMessage.Content = $"Found new ghost: {ghost.Laps} lap race @ {ghost.TrackName}, recorded by {playerName}";

                    // Add it to the Ghosts list, too.
                    AddGhostToList(ghost);
                }
                catch (Exception ex)
                {
                    LibCalvevik.Log.Message(MethodInfo.GetCurrentMethod(), args.FilePath + ": " + ex.Message);
                }
            });
        }

        private void HiScores_HiScoresRefreshed()
        {
            this.Dispatcher.Invoke(() =>
            {
                RefreshHighscoresList();
            });
        }

        //
        // UI
        // --------------------------------------------------------------------------------

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // A double-click on the title bar toggles maximize, just as the button does. A
                // single press starts dragging the window.
                if (e.ClickCount == 2)
                {
                    AdjustWindowSize();
                }
                else
                {
                    Application.Current.MainWindow.DragMove();
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            AdjustWindowSize();
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        private void AdjustWindowSize()
        {
            if (WindowState == System.Windows.WindowState.Maximized)
            {
                WindowState = System.Windows.WindowState.Normal;
                // These are Segoe MDL2 Assets glyphs, so the button shows the action it will take
                // next.
                MaxButton.Content = "\uE922"; //ChromeMaximize;
                RootWindow.Margin = new Thickness(0, 0, 0, 0);
            }
            else
            {
                WindowState = System.Windows.WindowState.Maximized;
                MaxButton.Content = "\uE923"; //ChromeRestore;
                // A maximized borderless window reaches past the screen edges. The 6px margin
                // keeps the content inside the visible area.
                RootWindow.Margin = new Thickness(6, 6, 6, 6);
            }
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            // The whole wheel delta is applied as pixels, so one standard notch of 120 scrolls
            // 120px. Handling the event stops nested controls from scrolling as well.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - (float)e.Delta);
            e.Handled = true;
        }

        private void SetLabelStackFontFamily(StackPanel filterLabelStack)
        {
            FontFamily defaultFontFamily = new FontFamily("Segoe UI Light");

            foreach (var textblock in filterLabelStack.Children.OfType<TextBlock>())
            {
                textblock.FontFamily = defaultFontFamily;
            }

            foreach (var textbox in filterLabelStack.Children.OfType<TextBox>())
            {
                textbox.FontFamily = defaultFontFamily;
            }
        }

        private void SetLabelGridFontFamily(Grid filterLabelGrid)
        {
            FontFamily defaultFontFamily = new FontFamily("Segoe UI Light");

            foreach (var textblock in filterLabelGrid.Children.OfType<TextBlock>())
            {
                textblock.FontFamily = defaultFontFamily;
            }

            foreach (var textbox in filterLabelGrid.Children.OfType<TextBox>())
            {
                textbox.FontFamily = defaultFontFamily;
            }
        }

        /// <summary>
        /// Converts a System.Drawing image into a frozen WPF BitmapSource. A null image gives null.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource GetImageStream(System.Drawing.Image myImage)
        {
            return App.GetImageStream(myImage);
        }

        ///
        /// Button events, event redirects, etc. go here
        ///

        // ----------------------------------------------------------

        private void BtnSetup_MouseClick(object sender, EventArgs e)
        {
            tabSettings.IsSelected = true;
            tabSettingsGeneral.IsSelected = true;
        }

        private void BtnLaunchCalvevik_MouseClick(object sender, EventArgs e)
        {
            Game.Run("");
        }

        private void BtnContinueInBackground_MouseClick(object sender, EventArgs e)
        {
            WindowState = System.Windows.WindowState.Minimized;
        }

        // ----------------------------------------------------------

        private void PrimaryNavTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The setting is saved on every keystroke.
        /// </summary>
        private void TxtTextureEditorPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.TextureEditorPath = txtTextureEditorPath.Text;
            Properties.Settings.Default.Save();
        }

        private void TxtAudioEditorPath_TextChanged(object sender, TextChangedEventArgs e)
        {
            Properties.Settings.Default.AudioEditorPath = txtAudioEditorPath.Text;
            Properties.Settings.Default.Save();
        }
    }
}
