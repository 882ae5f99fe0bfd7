/*
 * A list row for one AI opponent, filled once from the opponent's nickname, full name and menu
 * picture; the name properties read and write the row's text blocks directly and keep no copy of
 * their own.
 */
using System.Windows.Controls;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class AIOpponentListViewItem : UserControl
    {
        public AIOpponentListViewItem(AIOpponent aiOpponent)
        {
            InitializeComponent();
            AIOpponentNickname = aiOpponent.PlayerNickname;
            AIOpponentFullname = aiOpponent.PlayerName;
            MenuImage = aiOpponent.MenuImage;
        }

        public string AIOpponentNickname
        {
            get { return lblNickname.Text; }
            set { lblNickname.Text = value; }
        }

        public string AIOpponentFullname
        {
            get { return lblFullname.Text; }
            set { lblFullname.Text = value; }
        }

        /// <summary>
        /// Write-only, so a null image from App.GetImageStream simply clears the picture.
        /// </summary>
        public System.Drawing.Image MenuImage
        {
            set { imgMenuImage.Source = App.GetImageStream(value); }
        }
    }
}
