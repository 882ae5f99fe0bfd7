#pragma warning disable 1591

namespace PowerTool_WPF
{
    using System.Windows;
    using System.Windows.Controls;
    using LibCalvevik;

    public partial class TextureWorkspace : UserControl
    {
        /// <summary>
        /// Holds the texture given to the constructor. The IFF property only stores and returns it
        /// and does not update any control.
        /// </summary>
        private LibCalvevik.IFF iff;

        public TextureWorkspace()
        {
            if (Application.Current == null)
            {
                // design mode
                return;
            }

            InitializeComponent();
        }

        /// <summary>
        /// In design mode this returns before storing iff, so the designer never sees the texture.
        /// </summary>
        public TextureWorkspace(LibCalvevik.IFF iff)
        {
            if (Application.Current == null)
            {
                // design mode
                return;
            }

            InitializeComponent();

            this.IFF = iff;
        }

        public LibCalvevik.IFF IFF
        {
            get { return iff; }
            set { iff = value; }
        }

        /// <summary>
        /// As in ControlTextureFull: writes the palette as a colour table; a cancelled dialog
        /// writes nothing.
        /// </summary>
        private void BtnModdingTracksTextureExportPalette_MouseClick(object sender, System.EventArgs e)
        {
            // Built without a texture, the workspace has no palette to export.
            if (iff == null)
                return;
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Color Tables (*.act)|*.act"
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                iff.ExportPaletteToFile(saveFileDialog.FileName);
            }
        }
    }
}
