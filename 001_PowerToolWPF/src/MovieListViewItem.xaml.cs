/*
 * Builds one list row for an SMK clip. It shows the title, a subtitle with resolution, frame rate,
 * length and file size, and a thumbnail when one is available.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;


using Extensions;
using LibCalvevik;

namespace PowerTool_WPF
{
    /// <summary>
    /// Interaction logic for MovieListViewItem.xaml
    /// </summary>
    public partial class MovieListViewItem : UserControl
    {
        string clipTitle;
        SMK smk;

        public MovieListViewItem(SMK smk, string title)
        {
            if (Application.Current != null)
            {
                InitializeComponent();

                this.smk = smk;
                this.Title = title;

                // A zero width is treated as an unreadable or missing file. Otherwise 2,500,000
                // source bytes, for example, show as 2441 KiB, since the integer division
                // truncates.
                if (smk.Resolution.Width != 0)
                    this.lblClipSubtitle.Text = string.Format("{0}x{1}px, {2}fps", smk.Resolution.Width, smk.Resolution.Height, smk.FrameRate)
                        + string.Format(", {0}, {1:0} KiB", smk.Seconds.ToMinutes(), smk.source.Length / 1024);
                else
                    this.lblClipSubtitle.Text = "Invalid/missing movie file.";

                System.Drawing.Image thumb = smk.Thumbnail;
                // Without a thumbnail the image keeps whatever source the layout gives it.
                if (thumb != null)
                    imgThumbnail.Source = App.GetImageStream(thumb);
            }
        }

        public string Title
        {
            get
            {
                return clipTitle;
            }
            set
            {
                clipTitle = value;
                lblClipName.Text = clipTitle;
            }
        }
    }
}
