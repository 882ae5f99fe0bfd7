/*
 * Shows one loaded IFF texture. Assigning Texture stores it and fills the image, the palette
 * preview and the palette-size, resolution, masking and hotspot labels. CloseTexture blanks all of
 * these and drops the stored texture. The palette export button reads the same stored field, so it
 * does nothing until a texture has been assigned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using LibCalvevik;
using Extensions;
using System.Drawing;

namespace PowerTool_WPF
{
    public partial class ControlTextureFull : UserControl
    {
        private IFF? iff;

        public ControlTextureFull()
        {
            // The XAML tree is built only when a WPF Application is running; otherwise the named
            // controls are never created.
            if (Application.Current != null)
            {
                InitializeComponent();
            }
        }

        private void BtnModdingTracksTextureExportPalette_MouseClick(object sender, EventArgs e)
        {
            // With no texture loaded, as after CloseTexture, there is no palette to export.
            if (iff == null)
                return;
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Filter = "Color Tables (*.act)|*.act"
            };
            // ShowDialog returns a nullable bool, so a cancelled dialog (false or null) skips the
            // export.
            if (saveFileDialog.ShowDialog() == true)
            {
                iff.ExportPaletteToFile(saveFileDialog.FileName);
            }
        }

        public IFF? Texture
        {
            get { return iff; }
            set
            {
                iff = value;
                imgModdingTracksImage.Source = App.GetImageStream(iff.Image);
                lblModdingTracksPaletteSize.Text = string.Format("{0} colors", iff.Palette.Count);
                // For a 320 by 200 image this reads 320x200px.
                lblModdingTracksResolution.Text = string.Format("{0}x{1}px", iff.Width, iff.Height);
                lblModdingTracksMasking.Text = iff.Masking.Name ?? "";
                lblModdingTracksHotspot.Text = string.Format("{0},{1}", iff.Grab.X, iff.Grab.Y);
                imgModdingTracksPaletteImage.Source = App.GetImageStream(iff.PaletteToBitmap());
            }
        }

        public void CloseTexture()
        {
            imgModdingTracksPaletteImage.Source = null;
            imgModdingTracksImage.Source = null;
            lblModdingTracksHotspot.Text = "";
            lblModdingTracksMasking.Text = "";
            lblModdingTracksPaletteSize.Text = "";
            lblModdingTracksResolution.Text = "";
            // This is cleared last; the export handler checks this field and returns early once it
            // is null.
            iff = null;
        }

        private void TextureImage_Drop(object sender, DragEventArgs e)
        {
            App.ShowNotImplementedYet();
            WorkingItems.HiColorTextures.UnsavedChanges = true;
        }
    }
}
