using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using Extensions;
using LibCalvevik;
using System.Windows.Threading;
using System.Threading;
using System.Linq;
using PowerTool_WPF.Windows.HelperDialogs;

namespace PowerTool_WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates a duplicate among the loaded profiles list and of the actually open profile
        /// </summary>
        private void DuplicateProfile()
        {
            ListView profileList = lstProfiles;
            if (profileList == null)
                return;
            if (profileList.SelectedItems.Count != 1)  //exactly 1 item selected
                return;
            ListViewItem itemContainer = (profileList.SelectedItem as ListViewItem);
            if (itemContainer == null)
                return;
            LibCalvevik.Profile profile = (itemContainer.Tag as LibCalvevik.Profile);
            if (profile == null)
                return;
            // The handler is detached while the selection is cleared, so clearing it doesn't open
            // or close a profile through the selection handler.
            profileList.SelectionChanged -= LstSettingsProfiles_SelectionChanged;    //remove SelectionChanged event to open profiles, before manipulating the profiles list
            profileList.UnselectAll();                                               //unselect the current selection
            profileList.SelectionChanged += LstSettingsProfiles_SelectionChanged;    //restore the SelectionChanged event to open profiles
            Profile duplicateProfile = Profile.CopyOf(profile);             //create an exact copy of the currently selected profile
            this.WorkspaceShowProfile(duplicateProfile, null);               //open the newly created profile
        }

        /// <summary>
        /// Deletes a profile file from disk
        /// </summary>
        private void DeleteProfile()
        {
            ListView profileList = lstProfiles;
            if (profileList == null)
                return;
            if (profileList.SelectedItems.Count != 1)  //exactly 1 item selected
                return;
            ListViewItem itemContainer = (profileList.SelectedItem as ListViewItem);
            if (itemContainer == null)
                return;
            LibCalvevik.Profile profile = (itemContainer.Tag as LibCalvevik.Profile);
            if (profile == null)
                return;
            string profileName = profile.ProfileName;
            // The dialog is shown modally, so Result is read after the user closes it.
            int result = ConfirmProfileDeletion(profileName).Result; //ask the user to confirm the deletion
            if (result != MessageDialogResult.YES) //if the user didn't confirm deletion the profile
                return;                            //abort this function now and do nothing
            // The profile file is deleted before the in-memory lists are updated. If deleting
            // throws, the ListView and Index still hold the profile, but the name is already gone
            // from profileNames.
            LibCalvevik.Profiles.profileNames.Remove(profileName); //remove the profile from the profile names list
            File.Delete(profile.FilePath);                          //delete the profile file from disk
            LibCalvevik.Profiles.Index.Remove(profile);            //remove the profile from the internal list of profiles
            WorkingItems.Profile.UnsavedChanges = false;           //its unsaved changes go with it, so removing its row does not ask to save it
            profileList.Items.Remove(itemContainer);                //remove the profile from the ListView in Settings->Profiles
            this.workspaceProfile.Profile = null;                   //remove and dispose the open profile and the profile workspace
            // profiles.conf is rewritten last so it reflects the name list without this profile.
            Profiles.WriteProfilesConf();                           //refresh the profiles.conf to keep the changes
        }

        private Windows.HelperDialogs.MotorMessageBox ConfirmProfileDeletion(string profileName)
        {
            Windows.HelperDialogs.MotorMessageBox messageBox = new Windows.HelperDialogs.MotorMessageBox()
            {
                MessageTitle = "But it was a good controller setup...",
                MessageHeading = "Really delete?",
                Message = "Are you sure you want to delete the profile '" + profileName + "'? If you want to use it later, you will have to re-create it!",
                Buttons = Windows.HelperDialogs.MessageBoxButtons.YesNo,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            messageBox.ShowDialog();
            return messageBox;
        }

        private void ShowServerBookmarkWorkspace()
        {
            this.tabMultiplayer.IsSelected = true;
            this.tabMultiplayerCurrentlyOnline.IsSelected = true;
            this.workspaceServerBookmark.ShowPropertiesTab();
        }

        public void PopulateBookmarkList()
        {
            ListView bookmarkList = this.lstSettingsBookmarks;
            bookmarkList.Items.Clear();
            foreach (var bookmark in ServerBookmarks.Index)
            {
                ListViewItem itemContainer = new ListViewItem()
                {
                    Content = new ServerListViewItem(bookmark),
                    Tag = bookmark
                };
                bookmarkList.Items.Add(itemContainer);
            }
        }

        private void LstSettingsBookmarks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListView bookmarkList = (sender as ListView);
            // Delete is enabled only for exactly one selected bookmark, the same rule the delete
            // handler checks.
            this.btnMultiplayerServersDelete.IsEnabled = (bookmarkList.SelectedItems.Count == 1);
            if (bookmarkList.SelectedItems.Count != 1)  //closes the server bookmark if multiple or 0 items are selected
            {
                WorkspaceShowServerBookmark(null, null);
                return;
            }
            ListViewItem itemContainer = (bookmarkList.SelectedItem as ListViewItem);
            // The connection is taken from the list item, so it is null until the bookmark has
            // been pinged.
            ServerConnection serverConnection = (itemContainer.Content as ServerListViewItem).ServerConnection;
            ServerBookmark serverBookmark = (itemContainer.Tag as ServerBookmark);
            this.WorkspaceShowServerBookmark(serverBookmark, serverConnection, sender, e);
        }

        private void WorkspaceShowServerBookmark(ServerBookmark serverBookmark, ServerConnection serverConnection, object sender = null, SelectionChangedEventArgs e = null)
        {
            //CLOSING THE OPEN SERVER BOOKMARK
            //--------------------------------
            bool closeable = true;
            if (WorkingItems.ServerBookmark.UnsavedChanges) //if there are unsaved changes
            {
                int choice = App.AskToSaveUnsavedChangesBefore("moving on to a different server bookmark").Result;
                // -1 means cancel, 1 means save, anything else means discard the changes and move
                // on.
                if (choice == -1) //abort
                    closeable = false; //abort closing this server bookmark and restore the ListView selection to what it was
                else if (choice == 1) //save
                    (WorkingItems.ServerBookmark.Workspace as ServerWorkspace).Save(); //only save after confirmation	
                else ; //discard
            }
            //OPENING A NEW SERVER BOOKMARK
            //-----------------------------
            if (closeable)
            {
                this.workspaceServerBookmark.ServerBookmark = serverBookmark;
                this.workspaceServerBookmark.ServerConnection = serverConnection;
                WorkingItems.ServerBookmark.WorkingFile = serverBookmark;
                WorkingItems.ServerBookmark.Workspace = this.workspaceServerBookmark;
                // Removed before it is added, so opening bookmarks leaves one refresh handler.
                this.workspaceServerBookmark.ServerBookmarkChanged -= new EventHandler(this.WorkspaceServerBookmark_ServerBookmarkChanged);
                this.workspaceServerBookmark.ServerBookmarkChanged += new EventHandler(this.WorkspaceServerBookmark_ServerBookmarkChanged);
            }
            else //restore old previous ListView selection after abortion
            {
                if (sender == null)
                    return;
                ListView bookmarkList = (sender as ListView);
                // The handler is detached while the old selection is put back, so restoring it
                // doesn't ask about unsaved changes again.
                bookmarkList.SelectionChanged -= LstSettingsBookmarks_SelectionChanged; //remove SelectionChanged event to open the same bookmark again, before manipulating the bookmarks list
                if (e.RemovedItems.Count > 0)
                    bookmarkList.SelectedItem = e.RemovedItems[0]; //select the previously selected item
                else //completely unselect if there wasn't any selection before this event
                    bookmarkList.UnselectAll();                    //unselect the current selection
                bookmarkList.SelectionChanged += LstSettingsBookmarks_SelectionChanged; //restore the SelectionChanged event to open a different bookmark
            }
        }

        private void WorkspaceServerBookmark_ServerBookmarkChanged(object sender, EventArgs e)
        {
            // Invoke runs the refresh on the UI thread, because the change event may come from
            // another thread.
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                ListView bookmarkList = this.lstSettingsBookmarks;
                ServerBookmark bookmark = ((ServerWorkspace)sender).ServerBookmark;
                bool found = false;
                //find the index of the changed bookmark and refresh the item display
                for (int i = 0; i < bookmarkList.Items.Count; i++)
                {
                    ListViewItem itemContainer = (bookmarkList.Items[i] as ListViewItem);
                    // Tags are compared by reference, so only the list entry holding this exact
                    // bookmark object is refreshed.
                    if ((ServerBookmark)itemContainer.Tag == bookmark)
                    {
                        found = true;
                        (itemContainer.Content as ServerListViewItem).UpdateItemDisplay();
                    }
                }
                // A newly saved bookmark has no row yet.
                if (!found)
                    bookmarkList.Items.Add(new ListViewItem() { Content = new ServerListViewItem(bookmark), Tag = bookmark });
            }
            ));
        }

        /// <summary>
        /// Creates a new server bookmark entry
        /// </summary>
        private void BtnMultiplayerNewServer_MouseClick(object sender, EventArgs e)
        {
            ListView bookmarkList = this.lstSettingsBookmarks; 
            if (bookmarkList == null)
                return;
            bookmarkList.SelectionChanged -= LstSettingsBookmarks_SelectionChanged; //remove SelectionChanged event to open bookmarks, before manipulating the bookmarks list
            bookmarkList.UnselectAll();                                             //unselect the current selection
            bookmarkList.SelectionChanged += LstSettingsBookmarks_SelectionChanged; //restore the SelectionChanged event to open bookmarks
            ServerBookmark newBookmark = ServerBookmark.FromScratch();  //create a new server bookmark in memory
            WorkspaceShowServerBookmark(newBookmark, null);             //open the newly created bookmark
        }

        /// <summary>
        /// Launches the Dedicated Server startup tool for mh1 and mh2
        /// </summary>
        private void btnMultiplayerLaunchMHDS_MouseClick(object sender, EventArgs e)
        {
            App.ShowNotImplementedYet();
        }

        /// <summary>
        /// Deletes the server bookmark from the list
        /// </summary>
        private void BtnMultiplayerDeleteServer_MouseClick(object sender, EventArgs args)
        {
            var bookmarkList = this.lstSettingsBookmarks;
            if (bookmarkList.SelectedItems.Count != 1)
                return;
            ListViewItem itemContainer = (bookmarkList.SelectedItem as ListViewItem);
            ServerBookmark serverBookmark = (itemContainer.Tag as ServerBookmark);
            string serverName = serverBookmark.Name;
            int result = ConfirmServerBookmarkDeletion(serverName).Result; //ask the user to confirm the deletion
            if (result == MessageDialogResult.YES) //if the user confirmed deletion of the bookmark
            {
                // The file is deleted first. If that throws, the list and the index keep the
                // bookmark.
                File.Delete(serverBookmark.FilePath); //delete the bookmark file from disk
                WorkingItems.ServerBookmark.UnsavedChanges = false; //its unsaved changes go with it, so removing its row does not ask to save it
                bookmarkList.Items.Remove(itemContainer); //remove the bookmark from the ListView in Settings->Multiplayer->Server Bookmarks
                ServerBookmarks.Index.Remove(serverBookmark); //remove the bookmark from the internal list of bookmarks
                // A bookmark being pinged has its handlers removed and its connection disposed,
                // which ends the ping loop and leaves the lobby.
                ServerConnection conn = (itemContainer.Content as ServerListViewItem).ServerConnection;
                if (conn != null)
                {
                    DetachStatusHandlers(conn);
                    conn.ServerLobbyReplied -= ServerConnection_ServerLobbyReplied;
                    conn.Dispose();
                }
                this.workspaceServerBookmark.ServerBookmark = null; //remove and dispose the open server bookmark workspace
            }
        }

        private Windows.HelperDialogs.MotorMessageBox ConfirmServerBookmarkDeletion(string serverName)
        {
            Windows.HelperDialogs.MotorMessageBox messageBox = new Windows.HelperDialogs.MotorMessageBox()
            {
                MessageTitle = "But it was a good server...",
                MessageHeading = "Really delete?",
                Message = "Are you sure you want to delete the entry for '" + serverName + "'? If you want to use it later, you will have to re-create it!",
                Buttons = Windows.HelperDialogs.MessageBoxButtons.YesNo,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            messageBox.ShowDialog();
            return messageBox;
        }

        private MultiplayerStatus CurrentMultiplayerStatus
        {
            // The stored value is unboxed on read, so it must always hold a MultiplayerStatus.
            get { return (MultiplayerStatus)this.multiplayerStatusBox; }
            set { this.multiplayerStatusBox = value; }
        }

        private void InitializeMultiplayerStatus()
        {
            string savedAutoMessage = PowerTool_WPF.Properties.Settings.Default.MultiplayerAutoMessage;
            if (!string.IsNullOrEmpty(savedAutoMessage))
            {
                this.txtMultiplayerAutoMessage.Text = savedAutoMessage;
                this.multiplayerAutoMessage = savedAutoMessage;
            }
            else
            {
                this.multiplayerAutoMessage = this.txtMultiplayerAutoMessage.Text;
            }
            // Removing before adding keeps a single handler if this runs more than once.
            this.txtMultiplayerAutoMessage.TextChanged -= TxtMultiplayerAutoMessage_TextChanged;
            this.txtMultiplayerAutoMessage.TextChanged += TxtMultiplayerAutoMessage_TextChanged;
            // An empty or missing saved status falls back to "offline"; an unknown tag also maps
            // to Offline.
            string saved = PowerTool_WPF.Properties.Settings.Default.MultiplayerStatus;
            if (string.IsNullOrEmpty(saved))
                saved = "offline";

            // The handler is detached while the saved item is selected, so restoring the selection
            // doesn't run the user's status-change path.
            this.optMultiplayerStatus.SelectionChanged -= optMultiplayerStatus_SelectionChanged;
            SelectMultiplayerStatusComboItem(saved);
            this.optMultiplayerStatus.SelectionChanged += optMultiplayerStatus_SelectionChanged;

            this.UpdateMultiplayerStatusLabels(saved);
            this.ApplyMultiplayerStatus(MultiplayerStatusFromTag(saved));
        }

        private void SelectMultiplayerStatusComboItem(string tag)
        {
            foreach (object obj in this.optMultiplayerStatus.Items)
            {
                ComboBoxItem cbi = obj as ComboBoxItem;
                if (cbi != null && (string)cbi.Tag == tag)
                {
                    this.optMultiplayerStatus.SelectedItem = cbi;
                    return;
                }
            }
        }

        private void TxtMultiplayerAutoMessage_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb == null)
                return;
            this.multiplayerAutoMessage = tb.Text;
            PowerTool_WPF.Properties.Settings.Default.MultiplayerAutoMessage = tb.Text;
            // Every keystroke writes the settings file.
            PowerTool_WPF.Properties.Settings.Default.Save();
        }

        private static MultiplayerStatus MultiplayerStatusFromTag(string tag)
        {
            switch (tag)
            {
                case "invisible": return MultiplayerStatus.Invisible;
                case "away": return MultiplayerStatus.Away;
                case "available": return MultiplayerStatus.Available;
                default: return MultiplayerStatus.Offline;
            }
        }

        private string GetAutoMessageText()
        {
            string msg = this.multiplayerAutoMessage;
            if (!string.IsNullOrWhiteSpace(msg))
                return msg;
            // The fallback text is used when the stored message is empty or only whitespace.
            return "Hey! I'll be available to race later!";
        }

        /// <summary>
        /// Hard-sets the multiplayer status and brings every server connection in line:
        /// Offline = disconnect + stop pinging. Invisible/Away/Available = keep pinging every server.
        /// Available also triggers a one-time join+not-ready on every connected server.
        /// Mirrors the status onto the open server bookmark workspace.
        /// </summary>
        private void ApplyMultiplayerStatus(MultiplayerStatus status)
        {
            // The status is stored first, because handlers on ping threads read it to decide
            // whether to show pop-ups or send messages.
            this.CurrentMultiplayerStatus = status;
            if (status == MultiplayerStatus.Offline)
            {
                GoOffline();
                SyncOpenWorkspaceToMultiplayerStatus(status);
                return;
            }
            // Pinging has to start before the lobbies are entered, because entering only uses
            // connections the pinging created.
            StartPingingAll();
            switch (status)
            {
                // Invisible and Away both leave the lobbies that were joined for Available. Away
                // then joins again per server whenever a new player shows up.
                case MultiplayerStatus.Invisible:
                    LeaveAllAutoJoined();
                    break;
                case MultiplayerStatus.Away:
                    LeaveAllAutoJoined();
                    break;
                case MultiplayerStatus.Available:
                    EnterAllLobbiesAndNotReady();
                    break;
            }
            SyncOpenWorkspaceToMultiplayerStatus(status);
        }

        /// <summary>
        /// Hard-sets the workspace status for whichever server bookmark is currently
        /// open to match the global multiplayer status. Offline and Available are passed
        /// on to the workspace; Away/Invisible leave the workspace as-is.
        /// </summary>
        private void SyncOpenWorkspaceToMultiplayerStatus(MultiplayerStatus status)
        {
            ServerBookmark openBookmark = this.workspaceServerBookmark.ServerBookmark;
            if (openBookmark == null)
                return;
            if (status == MultiplayerStatus.Offline)
            {
                this.workspaceServerBookmark.OnMultiplayerWentOffline();
                return;
            }
            if (status == MultiplayerStatus.Available)
            {
                // Available needs the open bookmark's live connection. If it hasn't been pinged,
                // the workspace is left unchanged.
                ServerConnection conn = FindConnectionForBookmark(openBookmark);
                if (conn != null)
                    this.workspaceServerBookmark.OnMultiplayerWentAvailable(conn);
            }
        }

        private ServerConnection FindConnectionForBookmark(ServerBookmark bookmark)
        {
            foreach (ListViewItem itemContainer in this.lstSettingsBookmarks.Items)
            {
                if ((itemContainer.Tag as ServerBookmark) != bookmark)
                    continue;
                ServerListViewItem serverListItem = itemContainer.Content as ServerListViewItem;
                return (serverListItem == null) ? null : serverListItem.ServerConnection;
            }
            return null;
        }

        /// <summary>
        /// Tears down connections: leaves every established server connection, halts its
        /// ping thread and disposes it, then clears all auto-join and notification state.
        /// </summary>
        private void GoOffline()
        {
            foreach (object item in this.lstSettingsBookmarks.Items)
            {
                ListViewItem itemContainer = item as ListViewItem;
                ServerListViewItem serverListItem = itemContainer.Content as ServerListViewItem;
                if (serverListItem == null)
                    continue;
                ServerConnection conn = serverListItem.ServerConnection;
                if (conn != null)
                {
                    // Handlers are removed before leaving, so events raised during the teardown
                    // don't show pop-ups or send parked messages.
                    DetachStatusHandlers(conn);
                    conn.ServerLobbyReplied -= ServerConnection_ServerLobbyReplied;
                    // Each teardown step has its own try, so a failure while leaving or aborting
                    // still lets the connection be disposed and the list item reset.
                    try
                    {
                        if (conn.Established)
                            conn.Leave();
                    }
                    catch (Exception) { }
                    try
                    {
                        if (conn.PingThread != null && conn.PingThread.IsAlive)
                            conn.PingThread.Abort();
                    }
                    catch (Exception) { }
                    try { conn.Dispose(); } catch (Exception) { }
                }
                // drop the ServerConnection entirely so the item reverts to its not-pinged state;
                // the user must explicitly ping again to refresh it.
                serverListItem.ServerConnection = null;
                serverListItem.Status = "Offline";
            }
            // Each collection is cleared under its own lock because ping threads may still be
            // using it.
            lock (this.autoJoinedConnections)
                this.autoJoinedConnections.Clear();
            lock (this.pendingSendOnJoin)
                this.pendingSendOnJoin.Clear();
            lock (this.multiplayerBalloonCounts)
                this.multiplayerBalloonCounts.Clear();
        }

        private string GetPingNickname()
        {
            string profileName = Profiles.activeProfile?.PlayerName;
            if (string.IsNullOrEmpty(profileName))
                return null;
            // The ping nickname is the player name with "@_" in front, so for "Max" it is "@_Max".
            return "@_" + profileName;
        }

        /// <summary>
        /// Starts pinging every server bookmark in the list so lobby-listing replies flip
        /// status to 'Online' / 'Offline' and refresh riders on each entry.
        /// </summary>
        private void StartPingingAll()
        {
            string nickname = GetPingNickname();
            // Without an active profile player name there is no nickname, and no server is pinged
            // at all.
            if (nickname == null)
                return;
            foreach (object item in this.lstSettingsBookmarks.Items)
            {
                ListViewItem itemContainer = item as ListViewItem;
                ServerListViewItem serverListItem = itemContainer.Content as ServerListViewItem;
                ServerBookmark bookmark = itemContainer.Tag as ServerBookmark;
                if (serverListItem == null || bookmark == null)
                    continue;
                ServerConnection existing = serverListItem.ServerConnection;
                // A connection whose ping thread still runs is kept, so repeated status changes
                // don't start duplicate pingers. A stopped one is replaced by a new connection.
                bool alreadyPinging = existing != null && existing.PingThread != null && existing.PingThread.IsAlive;
                if (alreadyPinging)
                    continue;
                ServerConnection conn = new ServerConnection(bookmark.Name, bookmark.Address, bookmark.PortNumber, nickname);
                conn.ServerListViewItem = serverListItem;
                conn.ServerLobbyReplied += ServerConnection_ServerLobbyReplied;
                serverListItem.ServerConnection = conn;
                System.Threading.Thread t = new System.Threading.Thread(conn.RequestLobbyInfoLoop);
                // Background threads don't keep the process alive after the window closes.
                t.IsBackground = true;
                conn.PingThread = t;
                t.Start();
            }
        }

        private void EnterAllLobbiesAndNotReady()
        {
            // Going Available starts the per-player chat budgets from zero.
            lock (this.multiplayerBalloonCounts)
                this.multiplayerBalloonCounts.Clear();
            foreach (object item in this.lstSettingsBookmarks.Items)
            {
                ListViewItem itemContainer = item as ListViewItem;
                ServerListViewItem serverListItem = itemContainer.Content as ServerListViewItem;
                if (serverListItem == null)
                    continue;
                ServerConnection conn = serverListItem.ServerConnection;
                // Only bookmarks that are already being pinged get joined. StartPingingAll runs
                // just before this and creates a connection for every bookmark, unless there is no
                // player name.
                if (conn == null)
                    continue;
                AttachStatusHandlers(conn);
                lock (this.autoJoinedConnections)
                    this.autoJoinedConnections.Add(conn);
                EnsureJoinedThenSend(conn, MULTIPLAYER_NOTREADY_COMMAND);
            }
        }

        private void LeaveAllAutoJoined()
        {
            List<ServerConnection> snapshot;
            // The list is copied and cleared under the lock, and the lobbies are left outside it,
            // so slow network calls don't block ping threads that add to the list.
            lock (this.autoJoinedConnections)
            {
                snapshot = new List<ServerConnection>(this.autoJoinedConnections);
                this.autoJoinedConnections.Clear();
            }
            foreach (ServerConnection conn in snapshot)
            {
                // The parked message is dropped before leaving, so a join confirmed late doesn't
                // post the message after the user has switched away.
                lock (this.pendingSendOnJoin)
                    this.pendingSendOnJoin.Remove(conn);
                try { conn.LeaveLobby(); } catch (Exception) { }
            }
        }

        private void ProcessLobbyForStatus(ServerConnection conn, OnlineSession lobby)
        {
            if (conn == null || lobby == null)
                return;
            MultiplayerStatus status = this.CurrentMultiplayerStatus;
            // The status is read once, so a change made while this reply is being handled takes
            // effect from the next reply.
            if (status == MultiplayerStatus.Offline)
                return;

            List<string> newPlayers = CollectNewPlayers(conn, lobby);
            if (newPlayers.Count == 0)
                return;

            foreach (string name in newPlayers)
                ShowMultiplayerBalloon("Player joined server", name + " just joined " + conn.Name + "!");

            // Away answers each new player by joining that server and posting the away message.
            // The connection is recorded as auto-joined so a later switch to Invisible or Away
            // leaves it again.
            if (status == MultiplayerStatus.Away)
            {
                AttachStatusHandlers(conn);
                lock (this.autoJoinedConnections)
                    this.autoJoinedConnections.Add(conn);
                EnsureJoinedThenSend(conn, GetAutoMessageText());
            }
        }

        private List<string> CollectNewPlayers(ServerConnection conn, OnlineSession lobby)
        {
            List<string> result = new List<string>();
            OnlinePlayer[] players = lobby.PlayerList?.Players;
            if (players == null)
                return result;
            foreach (OnlinePlayer p in players)
            {
                if (p == null)
                    continue;
                // Only players in the lobby, active or racing count as new. Others are skipped
                // without being recorded, so they are reported once they become reachable.
                bool reachable = p.IsPlayerInLobby() || p.IsPlayerActive() || p.IsPlayerRacing();
                if (!reachable)
                    continue;
                string name = p.PlayerName;
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                // Our own name, either the connection's name or the active profile's player name,
                // in any case, never counts as a joining player.
                if (IsOwnPlayerName(conn, name))
                    continue;
                // PlayersSeen is locked because lobby replies arrive on ping threads. A name is
                // reported only once per connection, so a player who stays in the lobby raises one
                // pop-up and one Away message, not one per ping.
                lock (conn.PlayersSeen)
                {
                    if (conn.PlayersSeen.Contains(name))
                        continue;
                    conn.PlayersSeen.Add(name);
                }
                result.Add(name);
            }
            return result;
        }

        private bool IsOwnPlayerName(ServerConnection conn, string name)
        {
            if (conn != null && !string.IsNullOrEmpty(conn.pName))
            {
                if (name.EqualsNoCase(conn.pName))
                    return true;
            }
            if (LibCalvevik.Profiles.activeProfile != null && name.EqualsNoCase(LibCalvevik.Profiles.activeProfile.PlayerName))
                return true;
            return false;
        }

        private void EnsureJoinedThenSend(ServerConnection conn, string message)
        {
            if (conn == null)
                return;
            if (conn.Established)
            {
                try { conn.SendChat(message); } catch (Exception) { }
                return;
            }
            // Not yet in the lobby: the message is parked per connection and sent when a player ID
            // is assigned. A later call for the same connection replaces the parked message, so
            // only the newest one is sent.
            lock (this.pendingSendOnJoin)
                this.pendingSendOnJoin[conn] = message;
            // Unsubscribing first keeps exactly one handler attached, so repeated calls never send
            // the message twice.
            conn.PlayerIDAssigned -= MultiplayerStatus_PlayerIDAssigned;
            conn.PlayerIDAssigned += MultiplayerStatus_PlayerIDAssigned;
            try { conn.EnterLobby(); } catch (Exception) { }
        }

        private void MultiplayerStatus_PlayerIDAssigned(object sender, EventArgs e)
        {
            ServerConnection conn = sender as ServerConnection;
            if (conn == null)
                return;
            string message = null;
            lock (this.pendingSendOnJoin)
            {
                // The entry is removed under the lock, so each parked message is sent at most once
                // even if the event fires again.
                if (this.pendingSendOnJoin.TryGetValue(conn, out message))
                    this.pendingSendOnJoin.Remove(conn);
            }
            if (message == null)
                return;
            try { conn.SendChat(message); } catch (Exception) { }
        }

        private void AttachStatusHandlers(ServerConnection conn)
        {
            if (conn == null)
                return;
            // Subscribe to chats in every status; the balloon behavior diverges inside the handler.
            conn.ChatMessageReceived -= MultiplayerStatus_ChatReceived;
            conn.ChatMessageReceived += MultiplayerStatus_ChatReceived;
        }

        private void DetachStatusHandlers(ServerConnection conn)
        {
            if (conn == null)
                return;
            conn.ChatMessageReceived -= MultiplayerStatus_ChatReceived;
            conn.PlayerIDAssigned -= MultiplayerStatus_PlayerIDAssigned;
        }

        private void MultiplayerStatus_ChatReceived(object sender, EventArgs e)
        {
            ServerConnection conn = sender as ServerConnection;
            ChatMessageEventArgs chatEvent = e as ChatMessageEventArgs;
            if (conn == null || chatEvent == null)
                return;

            MultiplayerStatus status = this.CurrentMultiplayerStatus;
            // Invisible stays silent regardless; Away/Available surface incoming chats as balloons.
            if (status != MultiplayerStatus.Away && status != MultiplayerStatus.Available)
                return;

            string text = chatEvent.MessageText ?? string.Empty;
            if (string.IsNullOrWhiteSpace(text))
                return;
            // Lines that start with our own ping nickname are our own messages echoed back, so
            // they never raise a pop-up.
            if (!string.IsNullOrEmpty(conn.pName) && text.StartsWith(conn.pName))
                return;
            // Skip system noise — chat messages look like "Name: text".
            if (!text.Contains(":") || text.StartsWith("Flags") || text.StartsWith("MinReady"))
                return;

            // Available only shows the first three messages per player per server (spammers).
            // Away always shows; the user reads everything when they're back.
            if (status == MultiplayerStatus.Available)
            {
                // A null name (no colon, or nothing before it) skips the per-player budget, so
                // such lines always show in Available.
                string playerName = ParseChatPlayerName(text);
                if (playerName != null && !ShouldBalloonPlayerChat(conn, playerName))
                    return;
            }

            ShowMultiplayerBalloon("Chat message received", "Server: " + conn.Name + "\r\n" + text);
        }

        // Chat messages come in as "Name: text". Returns the leading name portion,
        // or null when the text has no name before a colon.
        private static string ParseChatPlayerName(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            int colon = text.IndexOf(':');
            // A colon at position 0 means there is no name; "Bob: hi" gives "Bob".
            if (colon <= 0)
                return null;
            string name = text.Substring(0, colon).Trim();
            return string.IsNullOrEmpty(name) ? null : name;
        }

        // Increments the per-(server,player) balloon count and returns true while the count
        // is within the allowed budget (first three messages).
        private bool ShouldBalloonPlayerChat(ServerConnection conn, string playerName)
        {
            lock (this.multiplayerBalloonCounts)
            {
                Dictionary<string, int> perServer;
                if (!this.multiplayerBalloonCounts.TryGetValue(conn, out perServer))
                {
                    // Names are counted without regard to case, so "Bob" and "bob" share one
                    // budget on a server.
                    perServer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    this.multiplayerBalloonCounts[conn] = perServer;
                }
                int current;
                perServer.TryGetValue(playerName, out current);
                // Each player gets at most 3 pop-ups per server: counts 0, 1 and 2 pass and become
                // 1, 2 and 3, and the fourth message finds 3 and is dropped. Counts reset only
                // when going Available again or going offline.
                if (current >= 3)
                    return false;
                perServer[playerName] = current + 1;
                return true;
            }
        }

        private void InitializeTrayIcon()
        {
            // Only one tray icon is ever created. Later calls do nothing until the icon is
            // disposed.
            if (this.multiplayerNotifyIcon != null)
                return;
            this.multiplayerNotifyIcon = new System.Windows.Forms.NotifyIcon();
            try
            {
                // An icon that can't be read from the program file falls back to the standard
                // application icon.
                this.multiplayerNotifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location)
                                                  ?? System.Drawing.SystemIcons.Application;
            }
            catch (Exception)
            {
                this.multiplayerNotifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            this.multiplayerNotifyIcon.Text = "Calvevik PowerTool";
            this.multiplayerNotifyIcon.Visible = true;
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Show Calvevik PowerTool", null, (s, e) => RestoreFromTray());
            // Exit goes through the Dispatcher because tray menu events are Windows Forms events.
            menu.Items.Add("Exit", null, (s, e) => this.Dispatcher.Invoke(new Action(() => this.Close())));
            this.multiplayerNotifyIcon.ContextMenuStrip = menu;
            this.multiplayerNotifyIcon.DoubleClick += (s, e) => RestoreFromTray();
            this.multiplayerNotifyIcon.MouseClick += (s, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    RestoreFromTray();
            };
            this.multiplayerNotifyIcon.BalloonTipClicked += (s, e) => RestoreFromTray();
        }

        private void RestoreFromTray()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                this.Show();
                this.ShowInTaskbar = true;
                this.WindowState = WindowState.Normal;
                this.Activate();
                // Turning Topmost on and then off brings the window to the front without leaving
                // it pinned above other windows.
                this.Topmost = true;
                this.Topmost = false;
                this.Focus();
            }));
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                // Minimizing hides the window and its taskbar button; it comes back only through
                // the tray icon.
                this.Hide();
            }
        }

        private void ShowMultiplayerBalloon(string title, string message)
        {
            try
            {
                // BeginInvoke queues the pop-up for the UI thread without blocking the ping or
                // network thread that raised it.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (this.multiplayerNotifyIcon == null)
                            InitializeTrayIcon();
                        this.multiplayerNotifyIcon.Visible = true;
                        this.multiplayerNotifyIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                        this.multiplayerNotifyIcon.BalloonTipTitle = string.IsNullOrEmpty(title) ? "Calvevik PowerTool" : title;
                        // an empty balloon text is replaced by a single space so the balloon can still be shown
                        this.multiplayerNotifyIcon.BalloonTipText = string.IsNullOrEmpty(message) ? " " : message;
                        // The pop-up asks to stay 5000 ms, and Windows may change how long it
                        // stays.
                        this.multiplayerNotifyIcon.ShowBalloonTip(5000);
                    }
                    catch (Exception) { }
                }));
            }
            catch (Exception) { }
        }

        private void DisposeMultiplayerNotifyIcon()
        {
            if (this.multiplayerNotifyIcon != null)
            {
                try
                {
                    this.multiplayerNotifyIcon.Visible = false;
                    this.multiplayerNotifyIcon.Dispose();
                }
                catch (Exception) { }
                // The field is reset even if disposing fails, so a later pop-up creates a fresh
                // icon.
                this.multiplayerNotifyIcon = null;
            }
        }

        private void LblStatusAutoRename_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The new value is saved right away so it survives a restart; the slider and the
            // status label then show the same value.
            LibCalvevik.Ghosts.AutoRename = !LibCalvevik.Ghosts.AutoRename;
            PowerTool_WPF.Properties.Settings.Default.GhostsAutoRename = LibCalvevik.Ghosts.AutoRename;
            PowerTool_WPF.Properties.Settings.Default.Save();
            this.sliGhostsAutoRename.StringValue = LibCalvevik.Ghosts.AutoRename ? "On" : "Off";
            this.lblStatusAutoRename.Background = LibCalvevik.Ghosts.AutoRename ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent);
            this.lblStatusAutoRename.Content = LibCalvevik.Ghosts.AutoRename ? "ON" : "OFF";
        }

        private void LblStatusAutoConsolidate_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            LibCalvevik.HiScores.AutoConsolidate = !LibCalvevik.HiScores.AutoConsolidate;
            PowerTool_WPF.Properties.Settings.Default.HiScoresAutoConsolidate = LibCalvevik.HiScores.AutoConsolidate;
            PowerTool_WPF.Properties.Settings.Default.Save();
            this.sliHighscoresAutoConsolidate.StringValue = LibCalvevik.HiScores.AutoConsolidate ? "On" : "Off";
            this.lblStatusAutoConsolidate.Background = LibCalvevik.HiScores.AutoConsolidate ? new SolidColorBrush(Colors.ForestGreen) : new SolidColorBrush(Colors.Transparent);
            this.lblStatusAutoConsolidate.Content = LibCalvevik.HiScores.AutoConsolidate ? "ON" : "OFF";
        }
    }
}
