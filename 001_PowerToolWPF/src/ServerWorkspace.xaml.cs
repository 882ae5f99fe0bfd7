using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LibCalvevik;
using Extensions;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for ServerWorkspace.xaml
    /// </summary>
    public partial class ServerWorkspace : UserControl
    {
        private const Int32 SAVE_TIMER_INTERVAL = 500;
        private const string SELECT_ITEM = "Select a server";
        private LibCalvevik.ServerBookmark serverBookmark;
        private LibCalvevik.ServerConnection serverConnection;
        /// <summary>
        /// One timer per ServerWorkspace, so when it fires only this workspace's bookmark is saved.
        /// </summary>
        private System.Timers.Timer SaveTimer = new System.Timers.Timer();
        /// <summary>
        /// Set while a raw config save waits on SaveTimer, so the tick leaves out the form save.
        /// </summary>
        private bool rawConfigSavePending;
        public event EventHandler ServerBookmarkChanged;

        /// <summary>
        /// The live ServerConnection supplied by the container when the
        /// embedded multiplayer client is online. Setting this re-renders
        /// the lobby pane immediately from the live connection. Pass null
        /// when offline.
        /// </summary>
        public LibCalvevik.ServerConnection ServerConnection
        {
            get => serverConnection;
            set
            {
                // Detach from the previous connection to avoid stale handlers.
                if (serverConnection != null)
                {
                    serverConnection.ChatMessageReceived -= OnChatReceived;
                    serverConnection.LobbyInfoUpdated -= OnLobbyInfoUpdated;
                }

                serverConnection = value;
                // RefreshLobby runs before the early-out below. A connection without LobbyInfo
                // still hides the Lobby tab, and a null connection leaves the pane as it is.
                RefreshLobby();

                // Only go live on the lobby tab if we already have lobby
                // info to show.
                if (serverConnection != null && serverConnection.LobbyInfo != null)
                {
                    tabLobby.IsSelected = true;
                    // Send the lobby "join" packet so the server tracks us
                    // and pushes lobby updates / chat / motd. Without this
                    // we'd only ever be added when launching the actual game.
                    serverConnection.EnterLobby();
                }
                // The handlers are attached even before the first lobby info arrives, so the
                // lobby pane and chat follow a connection handed over early.
                if (serverConnection != null)
                {
                    serverConnection.LobbyInfoUpdated += OnLobbyInfoUpdated;
                    LoadChatHistoryAndGoLive();
                }
            }
        }

        /// <summary>
        /// Loads the prior chat history into the conversation box and then
        /// subscribes to the live chat handler. This ordering guarantees
        /// historical messages appear before any new chat that lands while
        /// we're subscribing.
        /// </summary>
        private void LoadChatHistoryAndGoLive()
        {
            if (serverConnection == null) return;

            // Don't let the live handler race with the history pre-load.
            serverConnection.ChatMessageReceived -= OnChatReceived;

            if (txtConversation != null)
            {
                txtConversation.Document.Blocks.Clear();
            }

            List<ChatMessageEventArgs> history;
            // The history is copied into a new list so the appends below run outside the lock and
            // do not hold it while touching the UI.
            lock (serverConnection.ChatHistory)
            {
                history = new List<ChatMessageEventArgs>(serverConnection.ChatHistory);
                // Subscribe inside the lock so no new message can sneak in
                // between the snapshot and the live subscription.
                serverConnection.ChatMessageReceived += OnChatReceived;
            }

            if (txtConversation != null)
            {
                foreach (ChatMessageEventArgs entry in history)
                {
                    AppendText(txtConversation, entry.MessageText, entry.MessageColor);
                }
                // ScrollToEnd is deferred to Background priority so it runs after the new
                // paragraphs have been laid out.
                txtConversation.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => {
                        try { txtConversation.ScrollToEnd(); } catch (Exception) { }
                    }));
            }
        }

        /// <summary>
        /// Append one or more lines of coloured text to a RichTextBox. The
        /// incoming text may contain the raw 0x00 / 0x0D protocol delimiters,
        /// which we strip — WPF interprets 0x0D as a line break, which would
        /// double-space the output.
        /// </summary>
        public static void AppendText(RichTextBox box, string text, System.Drawing.Color color)
        {
            if (box == null) return;

            // Strip protocol bytes; wrap each line in its own Paragraph so we
            // can vary colour per line.
            string cleaned = (text ?? string.Empty)
                .Replace("\0", string.Empty)
                .Replace("\r", string.Empty)     // WPF wants paragraphs, not CRs
                .TrimEnd('\n');

            // This converts the System.Drawing colour from the connection into a WPF brush,
            // keeping the alpha channel.
            var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));

            // First append should reuse the existing empty paragraph (the
            // default FlowDocument has one) instead of leaving a blank line
            // at the top.
            if (box.Document.Blocks.Count == 1 &&
                box.Document.Blocks.FirstBlock is Paragraph firstPara &&
                firstPara.Inlines.Count == 0)
            {
                box.Document.Blocks.Clear();
            }

            var paragraph = new Paragraph(new Run(cleaned) { Foreground = brush })
            {
                // A zero margin removes the default paragraph spacing so chat lines sit flush.
                Margin = new Thickness(0)
            };
            box.Document.Blocks.Add(paragraph);
            box.ScrollToEnd();
        }

        private void OnChatReceived(object sender, EventArgs e)
        {
            ServerConnection whichConnection = (ServerConnection)sender;
            ChatMessageEventArgs chatArgs = (ChatMessageEventArgs)e;

            try
            {
                if (txtConversation != null)
                {
                    // WPF requires UI updates on the dispatcher thread.
                    Dispatcher.Invoke(() =>
                    {
                        AppendText(txtConversation, chatArgs.MessageText, chatArgs.MessageColor);
                    });
                }
            }
            catch (Exception) { /* UI may not be ready yet */ }

            // Refresh our lobby view if somebody left
            if (chatArgs.MessageText.EndsWith("left the lobby.") && chatArgs.MessageColor ==
                System.Drawing.Color.FromArgb(224, 104, 32))
                chatArgs.ServerConnection.RequestLobbyInfo_Legacy();
        }

        private void OnLobbyInfoUpdated(object sender, EventArgs e)
        {
            ServerConnection whichConnection = sender as ServerConnection;
            LobbyUpdateEventArgs lobbyArgs = e as LobbyUpdateEventArgs;

            if (whichConnection == null || lobbyArgs == null)
                return;

            try
            {
                // The new lobby info is stored on the sending connection even when it is no longer
                // the one shown, so it stays current if it is shown later.
                if (lobbyArgs.LobbyInfo != null)
                    whichConnection.LobbyInfo = lobbyArgs.LobbyInfo;

                Dispatcher.Invoke(() =>
                {
                    // The comparison runs on the UI thread, where serverConnection is assigned. An
                    // update from a connection that has since been replaced does not redraw the
                    // pane.
                    if (whichConnection == serverConnection)
                        RefreshLobby();
                });
            }
            catch (Exception) { /* UI may not be ready yet */ }
        }

        private void txtChatMessage_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                // Marking the key handled keeps Enter from reaching other handlers once the
                // message is sent.
                e.Handled = true;
                SendChatMessage();
            }
        }

        private void SendChatMessage()
        {
            string chat = txtChatMessage.Text?.Trim();
            if (string.IsNullOrEmpty(chat)) return;
            // Chat is sent only over an established connection. Otherwise the typed text is kept.
            if (serverConnection == null || !serverConnection.Established) return;

            try
            {
                serverConnection.SendChat(chat);
                // The box is cleared only after SendChat returns, so text whose send threw remains
                // for another try.
                txtChatMessage.Clear();
            }
            catch (Exception) { /* Server connection exception */ }
        }

        /// <summary>
        /// Switch the visible tab to Properties. Used by the container when
        /// the user toggles back to offline mode.
        /// </summary>
        public void ShowPropertiesTab()
        {
            tabServerBookmarkProperties.IsSelected = true;
        }

        /// <summary>
        /// The embedded online client has gone down (server closed, user
        /// toggled offline, etc.). Detach from the ServerConnection,
        /// switch back to the Properties tab if we were inside the lobby,
        /// and hide the Lobby tab.
        /// </summary>
        public void OnMultiplayerWentOffline()
        {
            // Unsubscribing here, rather than assigning through the property, avoids RefreshLobby
            // and EnterLobby running for a connection that is going away.
            if (serverConnection != null)
            {
                serverConnection.ChatMessageReceived -= OnChatReceived;
                serverConnection.LobbyInfoUpdated -= OnLobbyInfoUpdated;
                serverConnection = null;
            }

            if (tabLobby.IsSelected)
                tabServerBookmarkProperties.IsSelected = true;

            tabLobby.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The embedded online client came online — show the Lobby tab and
        /// switch to it. The container is expected to have already handed
        /// us the live ServerConnection via the ServerConnection property.
        /// </summary>
        public void OnMultiplayerWentAvailable(ServerConnection liveConnection)
        {
            if (liveConnection == null) return;

            // The setter does the loading and subscribing. The tab is then forced visible and
            // selected even if the setter hid it because LobbyInfo was null.
            ServerConnection = liveConnection;          // Load + go live
            tabLobby.Visibility = Visibility.Visible;
            tabLobby.IsSelected = true;
        }

        public void RefreshLobby()
        {
            if (serverConnection != null)
            {
                if (serverConnection.LobbyInfo != null)
                {
                    tabLobby.Visibility = Visibility.Visible;
                    // The list is rebuilt from scratch on every update, so players no longer
                    // reported disappear.
                    lstLobbyPlayers.Items.Clear();
                    foreach (OnlinePlayer onlinePlayer in serverConnection.LobbyInfo.PlayerList.Players)
                    {
                        // Only players who are in the lobby or racing are listed. Null entries are
                        // skipped.
                        if (onlinePlayer != null && (onlinePlayer.IsPlayerInLobby() || onlinePlayer.IsPlayerRacing()))
                        {
                            ListViewItem listViewItem = new ListViewItem();
                            // The style stretches the content so each player item fills the row
                            // width.
                            listViewItem.Style = this.Resources["ServerLobbyPlayerStyle"] as Style;
                            ServerLobbyPlayerListViewItem serverLobbyPlayerListViewItem = new ServerLobbyPlayerListViewItem(onlinePlayer);
                            listViewItem.Content = serverLobbyPlayerListViewItem;
                            lstLobbyPlayers.Items.Add(listViewItem);
                        }
                    }
                }
                else
                {
                    // The Lobby tab is moved off before it is collapsed so the TabControl is never
                    // left showing a hidden tab.
                    if (tabLobby.IsSelected)
                        tabServerBookmarkProperties.IsSelected = true;

                    tabLobby.Visibility = Visibility.Collapsed;
                }
            }
        }

        public ServerWorkspace()
        {
            // Check if we're in the designer; no need to initialize
            // anything if we're in the designer! Plus we're going to crash
            // when we try to access the Application Instance. :)
            if (Application.Current != null)
            {
                InitializeComponent();
                // This handler stays attached for the life of the control. The Raw Config save
                // also starts this timer, and its tick runs SaveTimer_Elapsed too, which then saves
                // nothing.
                SaveTimer.Elapsed += new System.Timers.ElapsedEventHandler(SaveTimer_Elapsed);
                SaveTimer.Stop();
                tabRawConfig.Visibility = Visibility.Collapsed;
                ShowSelectItem();
                tabLobby.Visibility = Visibility.Collapsed;
                // Auto-scroll the conversation to the newest line whenever
                // the chat tab becomes visible. ScrollToEnd is a no-op until
                // the RichTextBox has been laid out, so we defer to
                // Background priority to let layout complete first.
                txtConversation.IsVisibleChanged += TxtConversation_IsVisibleChanged;
            }
        }

        private void TxtConversation_IsVisibleChanged(
            object sender, DependencyPropertyChangedEventArgs e)
        {
            // This acts only on becoming visible. Hiding the tab does not scroll.
            if (!(e.NewValue is bool visible && visible)) return;
            txtConversation.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => {
                    try { txtConversation.ScrollToEnd(); } catch (Exception) { }
                }));
        }

        public LibCalvevik.ServerBookmark ServerBookmark
        {
            get { return serverBookmark; }
            set
            {
                // A form save still waiting on the timer is written first, to the bookmark it was
                // asked for.
                if (SaveTimer.Enabled && !rawConfigSavePending)
                {
                    SaveTimer.Stop();
                    this.SaveFile();
                }

                // Always select the first tab of the workspace when updating the bookmark
                tabServerBookmarkProperties.IsSelected = true;
                tabLobby.Visibility = Visibility.Collapsed;

                // uncouple the validation events first to prevent events firing while
                // we're fiddling about.
                DisableFormValidationEvents();

                // Reflect the server bookmark into its editor interface elements
                serverBookmark = value;

                // Show or hide the file attributes panel as appropriate
                if (serverBookmark == null)
                {
                    ShowSelectItem();
                }
                else
                {
                    txtRawConfig.Text = serverBookmark.RawConfig;
                    if (serverBookmark.FilePath != null)
                        btnFilename.Label = serverBookmark.FilePath.Replace(LibCalvevik.Game.Folder + "\\", "");

                    wrkSpace.Visibility = Visibility.Visible;
                    ReflectToInterface();
                    FormatTextBoxValidation(txtServerBookmarkDescription,
                        IsValidBookmarkDescriptionName(txtServerBookmarkDescription.Text));

                    // then let's reconnect the validation events now we're done restoring state.
                    EnableFormValidationEvents();
                    // Assigning the fields below happens after validation events are re-enabled,
                    // so each assignment fires TextChanged and marks the workspace unsaved. The
                    // SetWorkspaceSaved or SetWorkspaceUnsaved call at the end must stay last so
                    // it sets the final state.
                    WorkingItems.ServerBookmark.UnsavedChanges = false;
                    txtWorkspaceTitle.Text = serverBookmark.Name;
                    txtServerBookmarkDescription.Text = serverBookmark.Name;
                    txtServerBookmarkType.Text = serverBookmark.Type;
                    txtServerBookmarkAddress.Text = serverBookmark.Address;
                    txtServerBookmarkPortNumber.Text = serverBookmark.PortNumber.ToString();

                    if (serverBookmark.FilePath != null)
                        SetWorkspaceSaved();
                    else
                        SetWorkspaceUnsaved();
                }
            }
        }

        private void ShowSelectItem()
        {
            wrkSpace.Visibility = Visibility.Collapsed;
            txtWorkspaceTitle.Text = SELECT_ITEM;
        }

        private void EnableFormValidationEvents()
        {
            // Apply event handlers to the server bookmark editor's controls
            this.txtServerBookmarkDescription.TextChanged += new TextChangedEventHandler(this.TxtServerBookmarkDescription_TextChanged);
            this.txtServerBookmarkType.TextChanged += new TextChangedEventHandler(this.TxtServerBookmarkType_TextChanged);
            this.txtServerBookmarkAddress.TextChanged += new TextChangedEventHandler(this.TxtServerBookmarkAddress_TextChanged);
            this.txtServerBookmarkPortNumber.TextChanged += new TextChangedEventHandler(this.TxtServerBookmarkPortNumber_TextChanged);
        }

        private void DisableFormValidationEvents()
        {
            this.txtServerBookmarkDescription.TextChanged -= new TextChangedEventHandler(this.TxtServerBookmarkDescription_TextChanged);
            this.txtServerBookmarkType.TextChanged -= new TextChangedEventHandler(this.TxtServerBookmarkType_TextChanged);
            this.txtServerBookmarkAddress.TextChanged -= new TextChangedEventHandler(this.TxtServerBookmarkAddress_TextChanged);
            this.txtServerBookmarkPortNumber.TextChanged -= new TextChangedEventHandler(this.TxtServerBookmarkPortNumber_TextChanged);
        }

        private void ReflectToInterface()
        {
            // Write out the server bookmark values to the form controls
            txtWorkspaceTitle.Text = serverBookmark.Name;
            txtServerBookmarkDescription.Text = serverBookmark.Name;
            txtServerBookmarkType.Text = serverBookmark.Type;
            txtServerBookmarkAddress.Text = serverBookmark.Address;
            txtServerBookmarkPortNumber.Text = serverBookmark.PortNumber.ToString();
        }

        private void ReflectToStructure()
        {
            // Write out our interface values to structure internals
            serverBookmark.Name = txtServerBookmarkDescription.Text;
            serverBookmark.Type = txtServerBookmarkType.Text;
            serverBookmark.Address = txtServerBookmarkAddress.Text;
            serverBookmark.PortNumber = Extensions.ExtensionMethods.ToInt(txtServerBookmarkPortNumber.Text);
        }

        private void SetWorkspaceSaved()
        {
            WorkingItems.ServerBookmark.UnsavedChanges = false;
            btnSave.Label = "Saved";
            btnSave.Background = AppColors.ButtonChangesSaved;
        }

        private void SetWorkspaceUnsaved()
        {
            WorkingItems.ServerBookmark.UnsavedChanges = true;
            btnSave.Label = "Save?";
            btnSave.Background = AppColors.ButtonChangesUnsaved;
        }


        private void FormatTextBoxValidation(TextBox textBox, bool valid)
        {
            // element formatting that doesn't check out
            textBox.Background = valid ? AppColors.TextBoxValidDataBackground : AppColors.TextBoxInvalidDataBackground;
        }

        private void TxtServerBookmarkPortNumber_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox Control = sender as TextBox;
            bool valid;
            Int32 result;
            // Valid here means the text parses as an Int32. The colour changes, but the edit is
            // still marked unsaved either way.
            valid = Int32.TryParse(Control.Text, out result);
            FormatTextBoxValidation(Control, valid);
            SetWorkspaceUnsaved();
        }

        private void TxtServerBookmarkAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox Control = sender as TextBox;
            bool valid;
            valid = true;
            FormatTextBoxValidation(Control, valid);
            SetWorkspaceUnsaved();
        }

        private void TxtServerBookmarkType_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox Control = sender as TextBox;
            bool valid;
            valid = true;
            FormatTextBoxValidation(Control, valid);
            SetWorkspaceUnsaved();
        }

        private void TxtServerBookmarkDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox Control = sender as TextBox;
            bool valid = IsValidBookmarkDescriptionName(Control.Text);
            FormatTextBoxValidation(Control, valid);
            SetWorkspaceUnsaved();
            // The title follows the description only while it is valid.
            if (valid == true)
                txtWorkspaceTitle.Text = Control.Text;
        }

        private bool IsValidBookmarkDescriptionName(string text)
        {
            return true;
        }

        private bool ValidateForm()
        {
            // Check that all of our form controls are valid and return a boolean

            if (IsValidBookmarkDescriptionName(txtServerBookmarkDescription.Text) == false) return false;

            return true;
        }

        private void SaveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (rawConfigSavePending) return;
            // With no SynchronizingObject set, a System.Timers.Timer raises Elapsed on a
            // thread-pool thread. That is why the button update below is marshalled through the
            // Dispatcher. Stopping first makes the save one-shot.
            SaveTimer.Stop();
            this.SaveFile();
            if (ServerBookmarkChanged != null) ServerBookmarkChanged.Invoke(this, EventArgs.Empty);

            this.Dispatcher.Invoke(() =>
            {
                btnSave.Label = "Saved";
                btnSave.Background = AppColors.ButtonChangesSaved;
            });

            WorkingItems.ServerBookmark.UnsavedChanges = false;
        }

        private void SaveFile()
        {
            // A bookmark with no FilePath has never been saved. It gets a new auto-incremented
            // ".npc" name in the address book folder.
            if (serverBookmark.FilePath != null)
            {
                // This server bookmark has a known filename populated, so just overwrite it.
                serverBookmark.Save();
            }
            else
            {
                // Save out a new auto-incremented filename
                string path = App.GetAutoIncrementedFileName(LibCalvevik.Game.AddressbookFolder, serverBookmark.Name, ".npc");
                serverBookmark.Save(path, LibCalvevik.ServerBookmark.OutputType.Unencrypted);

                // If we're saving a new file out, let's fire off an Add to our ServerBookmarks.Index
                LibCalvevik.ServerBookmarks.Index.Add(serverBookmark);
            }
        }

        public void Save()
        {
            if (ValidateForm())
            {
                ReflectToStructure();
                // This calls the timer handler directly on the UI thread with null event args, so
                // the save completes before Save returns. Clicking the button instead goes through
                // the 500 ms delay.
                SaveTimer_Elapsed(this, null);
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("server");
            }
        }

        private void btnSave_MouseClick(object sender, EventArgs e)
        {
            if (ValidateForm())
            {
                ReflectToStructure();
                FireUpSaveTimer();
            }
            else
            {
                App.ShowCantSaveDueToInvalidDataMessageBox("server");
            }
        }

        private void FireUpSaveTimer()
        {
            // Stop then Start restarts the 500 ms count. Repeated Ctrl+S presses within that
            // window therefore produce one save, 500 ms after the last press.
            SaveTimer.Stop();
            SaveTimer.Interval = ServerWorkspace.SAVE_TIMER_INTERVAL;
            SaveTimer.Start();
            btnSave.Label = "Saving...";
        }

        private void btnTestConnection_MouseClick(object sender, EventArgs e)
        {
            btnTestConnection.Label = "Testing...";
            LibCalvevik.ServerConnection myConnection = new ServerConnection(
                txtServerBookmarkDescription.Text, txtServerBookmarkAddress.Text, Extensions.ExtensionMethods.ToInt(txtServerBookmarkPortNumber.Text), "");

            // A non-null lobby response is the only success condition. Anything else, including a
            // timeout, shows the failure dialog.
            if (myConnection.GetLobbyInfoOnce() != null)
            {
                PowerTool_WPF.Windows.HelperDialogs.MotorMessageBox dialog = new PowerTool_WPF.Windows.HelperDialogs.MotorMessageBox();
                dialog.MessageTitle = "Works!";
                dialog.MessageHeading = "We've got lobby info!";
                dialog.Message = "Looks like the connection is working. We were able to ping the server and get a valid Calvevik lobby response!";
                dialog.Buttons = new PowerTool_WPF.Windows.HelperDialogs.MotorMessageBoxButton[] {
                        new PowerTool_WPF.Windows.HelperDialogs.MotorMessageBoxButton()
                        {
                            Glyph = "\uE7A7",
                            Result = -1,
                            Text = "Yay!"
                        }
                    };
                dialog.Owner = App.Current.MainWindow;
                dialog.ShowDialog();
            }
            else
            {
                new PowerTool_WPF.Windows.HelperDialogs.MotorMessageBox()
                {
                    MessageTitle = "Damnit!",
                    MessageHeading = "No go!",
                    Message = "It appears the connection is not working. We tried pinging the server but got no valid Calvevik lobby response or it timed out! Check the settings and try again.",
                    Buttons = PowerTool_WPF.Windows.HelperDialogs.MessageBoxButtons.Alright,
                    Owner = App.Current.MainWindow
                }.ShowDialog();
            }

            btnTestConnection.Label = "Test";
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Has the S key been pressed?
            if (e.Key == Key.S)
            {
                // Is the ctrl key also pressed?
                if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || (e.KeyboardDevice.IsKeyDown(Key.RightCtrl)))
                {
                    btnSave_MouseClick(sender, e);
                    e.Handled = true;
                }
            }
        }

        private void btnJoinGame_MouseClick(object sender, EventArgs e)
        {
            // This joins using the bookmark's stored address and port. Edits made since the last
            // ReflectToStructure are not used.
            LibCalvevik.Game.JoinLobby(serverBookmark.Address, serverBookmark.PortNumber);
        }

        private void BtnFilename_MouseClick(object sender, EventArgs e)
        {
            LibCalvevik.Shell.ExplorerSelectFile(ServerBookmark.FilePath);
        }

        private void BtnRawConfigSave_MouseClick(object sender, EventArgs e)
        {
            // Do this thing AFTER the user has finished typing
            SaveTimer.Stop();
            SaveTimer.Interval = ServerWorkspace.SAVE_TIMER_INTERVAL;
            // This handler is added on each click and removes itself when it runs. Clicking twice
            // before the tick adds it twice, and only one copy is removed per tick.
            rawConfigSavePending = true;
            SaveTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.SaveTimerRawConfig_Elapsed);
            SaveTimer.Start();
            btnRawConfigSave.Label = "Saving...";
        }

        private void SaveTimerRawConfig_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            SaveTimer.Stop();
            // A new delegate removes the earlier one because delegate equality compares the target
            // and the method.
            SaveTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.SaveTimerRawConfig_Elapsed);
            rawConfigSavePending = false;

            // WPF requires UI updates on the dispatcher thread.
            this.Dispatcher.Invoke(() =>
            {
                btnRawConfigSave.Label = "Save";
                // The raw text is copied into the bookmark on the UI thread because txtRawConfig
                // can only be read there.
                serverBookmark.RawConfig = txtRawConfig.Text;
                ServerBookmark.SaveRaw();
                SetWorkspaceSaved();
            });
        }
    }
}
