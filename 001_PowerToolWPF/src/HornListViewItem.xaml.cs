/*
 * A list row for one horn. It shows the horn's name and, when its wav could be read, the sample
 * format, and it plays the sample when the play glyph is clicked. Refresh copies the horn's values
 * into the labels and can be called again after the horn changes.
 */
using LibCalvevik;
using System.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace PowerTool_WPF
{
    public partial class HornListViewItem : UserControl
    {
        public HornListViewItem(Horn horn)
        {
            if (App.Current != null)
            {
                InitializeComponent();
                this.horn = horn;
                Refresh();
            }
        }

        private Horn horn;

        private void glyphHornPlay_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The path is the sounds folder joined with SampleName, so SampleName carries its own
            // subfolder.
            var player = new SoundPlayer(LibCalvevik.Game.SoundsFolder + "\\" + horn.SampleName);
            // Load reads the file before Play starts, and Play returns without waiting for the
            // sound to finish. A missing or invalid file plays nothing.
            try
            {
                player.Load();
                player.Play();
            }
            catch (System.Exception) { }
        }

        public void Refresh()
        {
            HornName = horn.Name;
            // A null Wav means the sample could not be read, so the row shows a warning instead of
            // a format.
            if (horn.Wav != null)
            {
                // A 44100 Hz, 16-bit stereo file reads "PCM 44100Hz, 16bit, 2ch".
                HornSubtitle = $"PCM {horn.Wav.SampleRate}Hz, {horn.Wav.BitsPerSample}bit, {horn.Wav.Channels}ch";
            }
            else
            {
                HornSubtitle = $"Invalid/missing sound file.";
            }
        }

        private string hornName;

        public string HornName
        {
            get
            {
                return hornName;
            }
            set
            {
                hornName = value;
                lblTitle.Text = hornName;
            }
        }

        private string hornSubtitle;

        public string HornSubtitle
        {
            get { return hornSubtitle; }
            set
            {
                hornSubtitle = value;
                lblSubtitle.Text = hornSubtitle;
            }
        }
    }
}
