/*
 * A list row for one server bookmark. It keeps the bookmark, shows its name, and shows a status
 * string set by callers. UpdateItemDisplay reads the name again after the bookmark is edited.
 */
using LibCalvevik;
using System.Windows.Controls;

namespace PowerTool_WPF
{
    public partial class ServerListViewItem : UserControl
    {
        private readonly ServerBookmark bookmark;

        public ServerListViewItem(ServerBookmark bookmark)
        {
            this.bookmark = bookmark;
            if (App.Current != null)
            {
                InitializeComponent();

                this.ServerName = bookmark.Name;
            }
        }

        /// <summary>
        /// Only stored here; this row never reads it.
        /// </summary>
        public ServerConnection ServerConnection { get; set; }

        /// <summary>
        /// Shows the bookmark's name again after the workspace changed it.
        /// </summary>
        public void UpdateItemDisplay()
        {
            this.ServerName = bookmark.Name;
        }

        private string serverName;

        public string ServerName
        {
            get
            {
                return serverName;
            }
            set
            {
                serverName = value;

                lblServerName.Text = serverName;
            }
        }

        private string status;

        public string Status
        {
            get { return status; }
            set 
            { 
                // Status is set only by callers and never read from the bookmark, so
                // UpdateItemDisplay leaves it as is.
                status = value;
                lblServerStatus.Text = status;
            }
        }
    }
}
