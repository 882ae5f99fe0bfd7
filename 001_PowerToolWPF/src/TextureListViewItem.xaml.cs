using System.Windows.Controls;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class TextureListViewItem : UserControl
    {
        /// <summary>
        /// With deferImageLoad the list shows names first and the caller loads each image later
        /// through LoadImage.
        /// </summary>
        public TextureListViewItem(IFF texture, bool deferImageLoad)
        {
            InitializeComponent();
            lblTextureName.Text = texture.Name;
            if (!deferImageLoad)
                LoadImage(texture);
        }

        public void LoadImage(IFF texture)
        {
            imgTexture.Source = App.GetImageStream(texture.Image);
        }
    }
}
