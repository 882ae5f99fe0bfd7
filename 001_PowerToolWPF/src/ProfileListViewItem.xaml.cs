/*
 * A list row for one profile: its title, file name and car picture, plus a marker whose visibility
 * is the Active flag. The properties read their values back from the labels.
 */
using System.Windows;
using System.Windows.Controls;
using LibCalvevik;

namespace PowerTool_WPF
{
    public partial class ProfileListViewItem : UserControl
    {
        public ProfileListViewItem(string title, string fileName, Car car)
        {
            InitializeComponent();
            ProfileTitle = title;
            ProfileFileName = fileName;
            // car must not be null, since its Image is read here.
            imgCar.Source = App.GetImageStream(car.Image);
        }

        public string ProfileTitle
        {
            get { return lblProfileTitle.Text; }
            set { lblProfileTitle.Text = value; }
        }

        public string ProfileFileName
        {
            get { return lblProfileFileName.Text; }
            set { lblProfileFileName.Text = value; }
        }

        /// <summary>
        /// Marks the profile the game starts with.
        /// </summary>
        public bool Active
        {
            get { return lblActive.Visibility == Visibility.Visible; }
            set { lblActive.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
    }
}
